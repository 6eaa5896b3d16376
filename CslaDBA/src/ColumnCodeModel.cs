/*
 * Builds CodeDom members for one column of a described table: a public string constant holding the
 * column name, a property whose getter and setter call typed accessor methods of the generated
 * class, an optional Changed event, and IsNull and SetNull helper methods. The property, SetNull
 * and IsNull code all reach the column through the constant named after the property plus
 * "FieldName", so the generated class must also contain the field from GenerateFieldCode. In
 * non-CSLA mode with changeEventCode set, it must also contain the event from
 * GenerateFieldChangedEventCode. The project's IsCSLA flag switches the accessors between
 * permission checks with PropertyHasChanged, and a plain SetValue followed by an optional event
 * raise.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.CodeDom;

using Csla;
using Csla.Data;

namespace CslaDBA
{
    /// <summary>
    /// Provides CodeDom support to IEntity interface functionality
    /// </summary>
    public class ColumnCodeModel
    {
        /// <summary>
        /// Generate CodeDom code for a field defined in the db dictionary as a property that will be added to the class
        /// </summary>
        public static CodeMemberProperty GeneratePropertyCode(DatabaseDescriptor project, ColumnDescriptor column, string typeName, bool changeEventCode,TableDescriptor table)
        {
            CodeMemberProperty prop = new CodeMemberProperty();
            prop.Name = column.EntityPropertyName;
            prop.Attributes = MemberAttributes.Final | MemberAttributes.Public;
            prop.HasGet = true;
            // HasSet is cleared here, but CodeDom reports a setter whenever SetStatements is
            // non-empty, so the property gains a setter only if the setter block below adds
            // statements.
            prop.HasSet = false;

            // The property type is the column's CLR type, so the typed accessor chosen below has
            // to return a value assignable to it.
            prop.Type = new CodeTypeReference(column.Type);
            // EntityMember is emitted by its short name, so the generated file must have that
            // attribute type in scope.
            prop.CustomAttributes.Add(new CodeAttributeDeclaration("EntityMember"));

                CodeAttributeArgument[] arguments = null;

                // Sized columns get the four-argument DataObjectField form, with the size last;
                // for example, a nullable, non-key, non-identity column of size 50 yields
                // DataObjectField(false, false, true, 50).
                if (column.HasSize)
                {
                    arguments = new CodeAttributeArgument[]
                        {
                            new CodeAttributeArgument(new CodePrimitiveExpression(false)), 
                            new CodeAttributeArgument(new CodePrimitiveExpression(false)),
                            new CodeAttributeArgument(new CodePrimitiveExpression(false)), 
                            new CodeAttributeArgument(new CodePrimitiveExpression(false)) 
                        };

                    // Argument positions follow the DataObjectField constructor order: primary
                    // key, identity, then nullable; each starts as false and is switched to true
                    // only when the column flag is set.
                    if (column.IsPrimaryKey)
                        arguments[0] = new CodeAttributeArgument(new CodePrimitiveExpression(true));
                    if (column.IsAutoIncrement)
                        arguments[1] = new CodeAttributeArgument(new CodePrimitiveExpression(true));
                    if (column.CanBeNull)
                        arguments[2] = new CodeAttributeArgument(new CodePrimitiveExpression(true));
                
                    arguments[3] = new CodeAttributeArgument(new CodePrimitiveExpression(column.Size));
                    prop.CustomAttributes.Add(new CodeAttributeDeclaration("System.ComponentModel.DataObjectField", arguments));
                }
                else
                {
                    // Unsized columns get the three-argument DataObjectField form with the same
                    // first three positions.
                    arguments = new CodeAttributeArgument[]
                        {
                            new CodeAttributeArgument(new CodePrimitiveExpression(false)), 
                            new CodeAttributeArgument(new CodePrimitiveExpression(false)), 
                            new CodeAttributeArgument(new CodePrimitiveExpression(false)) 
                        };

                    if (column.IsPrimaryKey)
                        arguments[0] = new CodeAttributeArgument(new CodePrimitiveExpression(true));
                    if (column.IsAutoIncrement)
                        arguments[1] = new CodeAttributeArgument(new CodePrimitiveExpression(true));
                    if (column.CanBeNull)
                        arguments[2] = new CodeAttributeArgument(new CodePrimitiveExpression(true));
                
                    prop.CustomAttributes.Add(new CodeAttributeDeclaration("System.ComponentModel.DataObjectField", arguments));
                }

            // Bindable, Browsable and EditorBrowsable are emitted only when the column turns them
            // off, leaving the default of true implicit.
            if (!column.Bindable)
                prop.CustomAttributes.Add(new CodeAttributeDeclaration("System.ComponentModel.Bindable",
                                         new CodeAttributeArgument(new CodePrimitiveExpression(false))));

            if (!column.Browsable)
                prop.CustomAttributes.Add(new CodeAttributeDeclaration("System.ComponentModel.Browsable",
                                         new CodeAttributeArgument(new CodePrimitiveExpression(false))));

            // EditorBrowsableState.Never is emitted as a field reference on the enum type so the
            // generated source names the member rather than a number.
            if (!column.EditorBrowsable)
                prop.CustomAttributes.Add(new CodeAttributeDeclaration("System.ComponentModel.EditorBrowsable",
                                         new CodeAttributeArgument(new CodeFieldReferenceExpression(
                                             new CodeTypeReferenceExpression(typeof(EditorBrowsableState)), "Never"))));


            // Write getter     
            CodePrimitiveExpression[] indices = new CodePrimitiveExpression[] { new CodePrimitiveExpression(column.EntityPropertyName + "Field") };
            CodeExpression indexer = new CodeArrayIndexerExpression(new CodeThisReferenceExpression(), indices);


            // Nullable and non-nullable forms of a type share one accessor, and any type not
            // listed falls back to GetValue; for example, an int? column makes the getter return
            // this.GetInt32(T.XFieldName), where T is typeName.
            string getMethod = null;
            if (column.Type == typeof(string)) { getMethod = "GetString"; }
            else if (column.Type == typeof(int) || column.Type ==  typeof(int?)) { getMethod = "GetInt32"; }
            else if (column.Type == typeof(long) || column.Type == typeof(long?)) { getMethod = "GetInt64"; }
            else if (column.Type == typeof(short) || column.Type == typeof(short?)) { getMethod = "GetInt16"; }
            else if (column.Type == typeof(byte) || column.Type ==  typeof(byte?)) { getMethod = "GetByte"; }
            else if (column.Type == typeof(DateTime) || column.Type ==  typeof(DateTime?)) { getMethod = "GetDateTime"; }
            else if (column.Type == typeof(decimal) || column.Type == typeof(decimal?)) { getMethod = "GetDecimal"; }
            else if (column.Type == typeof(double) || column.Type == typeof(double?)) { getMethod = "GetDouble"; }
            else if (column.Type == typeof(bool) || column.Type ==    typeof(bool?)) { getMethod = "GetBoolean"; }
            else if (column.Type == typeof(char) || column.Type == typeof(char?)) { getMethod = "GetChar"; }
            else if (column.Type == typeof(byte[])) { getMethod = "GetBytes"; }
            else if (column.Type == typeof(float) || column.Type == typeof(float?)) { getMethod = "GetSingle"; }
            else if (column.Type == typeof(Guid) || column.Type == typeof(Guid?)) { getMethod = "GetGuid"; }
            else { getMethod = "GetValue"; }

            // In CSLA mode the getter first calls CanReadProperty(fieldName, true) as a standalone
            // statement, whose result is not used, before reading the value.
            if (project.IsCSLA)
            {
                CodeMethodInvokeExpression canReadProperty = new CodeMethodInvokeExpression(
                            new CodeThisReferenceExpression(), "CanReadProperty");
                canReadProperty.Parameters.Add(new CodeFieldReferenceExpression(
                    new CodeTypeReferenceExpression(typeName), column.EntityPropertyName + "FieldName"));
                canReadProperty.Parameters.Add(new CodePrimitiveExpression(true));

                prop.GetStatements.Add(canReadProperty);
            }

            // The getter passes the constant on typeName rather than the literal column name, so
            // typeName must be the type that receives the field from GenerateFieldCode.
            CodeMethodInvokeExpression getValue = new CodeMethodInvokeExpression();
            getValue.Method = new CodeMethodReferenceExpression(new CodeThisReferenceExpression(),getMethod);
            getValue.Parameters.Add(new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeName), column.EntityPropertyName + "FieldName"));

            CodeMethodReturnStatement returnValue = new CodeMethodReturnStatement(getValue);

            prop.GetStatements.Add(returnValue);

            // Write setter
            if (table.TableType == TableDescriptor.TType.Table && !column.ReadOnly)
            {
                // A setter is built only for the Table type and for columns not marked read-only;
                // otherwise SetStatements stays empty and the property is get-only. The new value
                // is passed to SetValue as the property's value keyword.
                CodeMethodInvokeExpression setValue = new CodeMethodInvokeExpression();
                setValue.Method = new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "SetValue");
                setValue.Parameters.Add(new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeName), column.EntityPropertyName + "FieldName"));
                setValue.Parameters.Add(new CodePropertySetValueReferenceExpression());

                // In CSLA mode the setter calls CanWriteProperty(fieldName, true), then SetValue,
                // and calls base.PropertyHasChanged only when SetValue returns true, so the target
                // SetValue must return bool.
                if (project.IsCSLA)
                {
                    CodeMethodInvokeExpression canWriteProperty = new CodeMethodInvokeExpression(
                            	new CodeThisReferenceExpression(), "CanWriteProperty");
                    canWriteProperty.Parameters.Add(new CodeFieldReferenceExpression(
                        new CodeTypeReferenceExpression(typeName), column.EntityPropertyName + "FieldName"));
                    canWriteProperty.Parameters.Add(new CodePrimitiveExpression(true));

                    prop.SetStatements.Add(canWriteProperty);

                    CodeConditionStatement ifStatement = new CodeConditionStatement();
                    // SetValue runs inside the if condition, so it executes once per assignment
                    // and is not also added as its own statement.
                    ifStatement.Condition = new CodeBinaryOperatorExpression(
                                            setValue,
                                            CodeBinaryOperatorType.ValueEquality,
                                            new CodePrimitiveExpression(true));

                    CodeMethodInvokeExpression propertyHasChangedInvoke = new CodeMethodInvokeExpression();
                    propertyHasChangedInvoke.Method = new CodeMethodReferenceExpression(new CodeBaseReferenceExpression(),"PropertyHasChanged");
                    propertyHasChangedInvoke.Parameters.Add(new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeName), column.EntityPropertyName + "FieldName"));

                    
                    ifStatement.TrueStatements.Add(propertyHasChangedInvoke);
                    
                    prop.SetStatements.Add(ifStatement);
                }
                else
                {
                    // Without CSLA, SetValue is a plain statement whose result is discarded, so
                    // the Changed event below fires on every assignment, changed or not.
                    prop.SetStatements.Add(setValue);

                    // The raised event is named after the property plus "Changed", matching
                    // GenerateFieldChangedEventCode; the null test skips the raise when nothing is
                    // subscribed.
                    if (changeEventCode)
                    {
                        // Write event code
                        CodeConditionStatement ifStatement = new CodeConditionStatement();
                        ifStatement.Condition = new CodeBinaryOperatorExpression(
                                                new CodeEventReferenceExpression(new CodeThisReferenceExpression(), column.EntityPropertyName + "Changed"),
                                                CodeBinaryOperatorType.IdentityInequality,
                                                new CodePrimitiveExpression(null));

                        CodeDelegateInvokeExpression raiseEvent = new CodeDelegateInvokeExpression(
                            new CodeEventReferenceExpression(new CodeThisReferenceExpression(), column.EntityPropertyName + "Changed"));
                        raiseEvent.Parameters.Add(new CodeThisReferenceExpression());
                        // Handlers receive the entity as sender and a fresh EventArgs, matching
                        // the EventHandler type given to the event.
                        raiseEvent.Parameters.Add(new CodeObjectCreateExpression(new CodeTypeReference(typeof(EventArgs))));
                        ifStatement.TrueStatements.Add(raiseEvent);

                        prop.SetStatements.Add(ifStatement);
                    }
                }
            }
            return prop;
        }

        /// <summary>
        /// Generates a public method named after the property plus SetNull; it calls SetDBNull with
        /// the static FieldName constant on the entity type of the column's table.
        /// </summary>
        public static CodeMemberMethod GenerateSetNullMembers(ColumnDescriptor column)
        {
            CodeMemberMethod method = new CodeMemberMethod();
            method.Attributes = MemberAttributes.Final | MemberAttributes.Public;
            method.Name = column.EntityPropertyName + "SetNull";

            // The constant is reached through column.Table.EntityName here, while
            // GeneratePropertyCode uses the typeName argument, so both must name the type that
            // holds the FieldName constant.
            method.Statements.Add(new CodeMethodInvokeExpression(
                new CodeThisReferenceExpression(),
                "SetDBNull",
                new CodeExpression[] { new CodePropertyReferenceExpression(
                    new CodeTypeReferenceExpression(column.Table.EntityName),
                    column.EntityPropertyName + "FieldName") }));

            return method;
        }

        /// <summary>
        /// Generates a public bool method named after the property plus IsNull; it returns IsDBNull
        /// for the same static FieldName constant.
        /// </summary>
        public static CodeMemberMethod GenerateIsNullMembers(ColumnDescriptor column)
        {
            CodeMemberMethod method = new CodeMemberMethod();
            method.Attributes = MemberAttributes.Final | MemberAttributes.Public;

            // The helper returns whatever IsDBNull reports for the column's FieldName constant.
            method.ReturnType = new CodeTypeReference(typeof(bool));
            method.Name = column.EntityPropertyName + "IsNull";

            method.Statements.Add(new CodeMethodReturnStatement(new CodeMethodInvokeExpression(
                new CodeThisReferenceExpression(),
                "IsDBNull",
                new CodeExpression[] { new CodePropertyReferenceExpression(
                    new CodeTypeReferenceExpression(column.Table.EntityName),
                    column.EntityPropertyName + "FieldName") })));

            return method;
        }
        /// <summary>
        /// Generate CodeDom code for a field defined in the db dictionary
        /// </summary>
        public static CodeMemberField GenerateFieldCode(ColumnDescriptor column)
        {
            CodeMemberField field = new CodeMemberField();

            // A property CustomerId for a column customer_id yields public const string
            // CustomerIdFieldName = "customer_id", the name the accessors and null helpers look
            // up.
            field.Name = column.EntityPropertyName + "FieldName";
            field.Type = new CodeTypeReference(typeof(string));
            field.InitExpression = new CodePrimitiveExpression(column.Name);
            // A const field is implicitly static in C#, which lets the generated code reference it
            // through the type name as the other methods do.
            field.Attributes = MemberAttributes.Const | MemberAttributes.Public;

            return field;
        }

        /// <summary>
        /// Generate CodeDom code for the changed event of a field defined in the db dictionary that will be added to the class
        /// </summary>
        public static CodeMemberEvent GenerateFieldChangedEventCode(ColumnDescriptor column)
        {
            CodeMemberEvent evnt = new CodeMemberEvent();
            evnt.Attributes = MemberAttributes.Public;

            evnt.Name = column.EntityPropertyName + "Changed";
            // EventHandler matches the raise built in GeneratePropertyCode, which passes the
            // entity and a new EventArgs.
            evnt.Type = new CodeTypeReference(typeof(EventHandler));

            return evnt;
        }
    }
}
