/*
 * Turns a table descriptor and its project settings into CodeDom trees for three generated
 * classes: an entity with a property per column, an entity set, and an xunit test class. Each
 * Generate method makes an EntityCode, sets its file path and adds members to its type
 * declaration. Most factory methods it emits have the form return Csla.DataPortal.Fetch<T>(new
 * SomeCriteria<...>(args)), built with Factory, Parameter and ReturnFetch. Parameter both declares
 * a method parameter and returns the reference passed to the criteria, so the order of those calls
 * fixes both the signature and the argument order. Which members appear depends on the descriptor
 * kind, the read-only flag, the keys, the timestamp and the foreign keys.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;

namespace CslaDBA
{
    /// <summary>
    /// Provides CodeDom support for the entity, entity set and test classes of a table, view, SQL command or stored procedure
    /// </summary>
    public class TableCodeModel
    {
        /// <summary>
        /// Generate the entity class: field name constants, properties, constructors, factory methods and foreign key rules
        /// </summary>
        public static EntityCode GenerateEntityCode(TableDescriptor table, DatabaseDescriptor project)
        {
            string entity = table.EntityName;
            // True for any descriptor that is not a plain table, and for a table flagged read only
            // (see IsReadOnly). It picks the base class, strips the property setters and turns off
            // the foreign key rules.
            bool readOnly = IsReadOnly(table);
            EntityCode code = new EntityCode(entity, project.Provider, GeneratedNamespace(project), project.ImportedNamespaceCollection);
            // The file name is the entity name plus the project's file type, e.g. Customer + ".cs"
            // inside the project folder.
            code.FilePath = Path.Combine(project.FolderPath, entity + project.FileType);
            CodeTypeDeclaration type = code._type;
            type.CustomAttributes.Add(new CodeAttributeDeclaration(new CodeTypeReference(typeof(SerializableAttribute))));
            // For entity Customer this emits BusinessEntity<Customer>, or
            // ReadOnlyBusinessEntity<Customer> when read only.
            type.BaseTypes.Add(GenericType(readOnly ? "ReadOnlyBusinessEntity" : "BusinessEntity", entity));

            // The data portal and the read-only and editable root sets create entities with no argument,
            // BusinessEntitySet with Activator and true (child).
            CodeConstructor constructor = new CodeConstructor();
            constructor.Attributes = MemberAttributes.Public;
            type.Members.Add(constructor);
            // Only editable entities get the createAsChild overload, which passes the flag on to
            // the base constructor; read-only ones keep just the parameterless constructor.
            if (!readOnly)
            {
                constructor = new CodeConstructor();
                constructor.Attributes = MemberAttributes.Public;
                constructor.Parameters.Add(new CodeParameterDeclarationExpression(typeof(bool), "createAsChild"));
                constructor.BaseConstructorArgs.Add(new CodeArgumentReferenceExpression("createAsChild"));
                type.Members.Add(constructor);
            }

            // Per-field change events are emitted only when the project asks for them and is not a
            // CSLA project.
            bool changeEvents = project.HasPropertyChangeEvents && !project.IsCSLA;
            foreach (ColumnDescriptor column in table.ColumnDescriptors)
            {
                type.Members.Add(ColumnCodeModel.GenerateFieldCode(column));
                CodeMemberProperty prop = ColumnCodeModel.GeneratePropertyCode(project, column, entity, changeEvents, table);
                // ReadOnlyBusinessEntity has no write support, also not for tables marked read only
                if (readOnly)
                    prop.SetStatements.Clear();
                type.Members.Add(prop);
                // Only columns that can be null get the extra members for setting and testing
                // null.
                if (column.CanBeNull)
                {
                    type.Members.Add(ColumnCodeModel.GenerateSetNullMembers(column));
                    type.Members.Add(ColumnCodeModel.GenerateIsNullMembers(column));
                }
                if (changeEvents)
                    type.Members.Add(ColumnCodeModel.GenerateFieldChangedEventCode(column));
            }

            // Stored procedures get only Execute. The key, timestamp and instance fetches are
            // emitted for tables and views; other kinds get none of them.
            if (table is StoredProcedureDescriptor)
            {
                // Runs the procedure; the output parameters become the entity's values
                CodeMemberMethod execute = Factory("Execute", entity);
                // The criteria receives the procedure's input values as name/value pairs built by
                // SprocParameters.
                execute.Statements.Add(ReturnFetch(entity, GenericType("EntityByExecuteSprocCriteria", entity),
                    SprocParameters((StoredProcedureDescriptor)table, execute)));
                type.Members.Add(execute);
            }
            else if (table.TableType == TableDescriptor.TType.Table || table.TableType == TableDescriptor.TType.View)
            {
                if (table.HasPrimaryKey)
                {
                    CodeMemberMethod getById = Factory("GetById", entity);
                    List<CodeExpression> args = new List<CodeExpression>();
                    // Assumes IdParamNames has one entry per primary key column, in the same
                    // order. For a two-column key A, B the criteria gets (Entity.AFieldName, a,
                    // Entity.BFieldName, b), which alternates each column's field name with its
                    // method parameter.
                    for (int i = 0; i < table.PrimaryKeyColumnDescriptors.Count; i++)
                    {
                        ColumnDescriptor column = table.PrimaryKeyColumnDescriptors[i];
                        args.Add(FieldName(entity, column));
                        // Nullable key types are unwrapped, so an int? key column gives an int
                        // parameter.
                        args.Add(Parameter(getById, ValueType(column.Type), table.IdParamNames[i]));
                    }
                    getById.Statements.Add(ReturnFetch(entity, GenericType("EntityByIdCriteria", entity), args.ToArray()));
                    type.Members.Add(getById);
                }

                if (table.HasTimestamp)
                {
                    CodeMemberMethod getByTimestamp = Factory("GetByTimestamp", entity);
                    // The single byte[] timestamp argument follows the timestamp field name
                    // reference.
                    getByTimestamp.Statements.Add(ReturnFetch(entity, GenericType("EntityByTimestampCriteria", entity),
                        FieldName(entity, table.TimestampColumnDescriptors),
                        Parameter(getByTimestamp, typeof(byte[]), "timestamp")));
                    type.Members.Add(getByTimestamp);
                }

                // Loads the row matching the instance's values (EntityValidationRoles.CheckForeignKeyValue invokes it)
                CodeMemberMethod fetch = new CodeMemberMethod();
                fetch.Name = "Fetch";
                // Final | Public makes this a non-virtual instance method, unlike the static
                // factories above.
                fetch.Attributes = MemberAttributes.Final | MemberAttributes.Public;
                CodePropertyReferenceExpression entityData = new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), "EntityData");
                // Emits this.EntityData = DataPortal.Fetch<Entity>(new
                // EntityByInstanceValuesCriteria<Entity>(this)).EntityData. Only the fetched
                // object's data is copied into this instance, and the object itself is dropped.
                fetch.Statements.Add(new CodeAssignStatement(entityData, new CodePropertyReferenceExpression(
                    Fetch(entity, GenericType("EntityByInstanceValuesCriteria", entity), new CodeThisReferenceExpression()), "EntityData")));
                type.Members.Add(fetch);
            }

            // A foreign key value with no row in the parent table makes the entity invalid
            CodeMemberMethod rules = new CodeMemberMethod();
            rules.Name = "AddBusinessRules";
            rules.Attributes = MemberAttributes.Family | MemberAttributes.Override;
            // These serve as the type arguments of both AddRule and the RuleHandler delegate,
            // giving AddRule<object, CheckForeignKeyRulesArg>.
            CodeTypeReference[] ruleTypes = new CodeTypeReference[] { new CodeTypeReference(typeof(object)), new CodeTypeReference("CheckForeignKeyRulesArg") };
            foreach (ColumnDescriptor column in table.ColumnDescriptors)
            {
                TableDescriptor parent = column.RelatedPrimaryKeyTable;
                // A column is skipped when this entity is read only, when it has no parent key
                // table, or when the parent is left out of the model or is itself read only. A
                // read-only entity therefore never gets a rule.
                if (readOnly || parent == null || !parent.IncludeInModel || IsReadOnly(parent))
                    continue;
                // Each rule names the column's property, the parent entity type and the parent's
                // key property, e.g. new CheckForeignKeyRulesArg("CustomerId", typeof(Customer),
                // "Id").
                rules.Statements.Add(new CodeMethodInvokeExpression(
                    new CodeMethodReferenceExpression(new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), "ValidationRules"), "AddRule", ruleTypes),
                    new CodeDelegateCreateExpression(new CodeTypeReference("Csla.Validation.RuleHandler", ruleTypes),
                        new CodeTypeReferenceExpression("EntityValidationRoles"), "CheckForeignKeyValue"),
                    new CodeObjectCreateExpression("CheckForeignKeyRulesArg",
                        new CodePrimitiveExpression(column.EntityPropertyName),
                        new CodeTypeOfExpression(parent.EntityName),
                        new CodePrimitiveExpression(column.RelatedPrimaryKeyColumn.EntityPropertyName))));
            }
            // The override is added only when at least one rule exists. Entities without a
            // qualifying foreign key keep the base AddBusinessRules.
            if (rules.Statements.Count > 0)
                type.Members.Add(rules);

            return code;
        }

        /// <summary>
        /// Generate the entity set class with its static factory methods
        /// </summary>
        public static EntityCode GenerateEntitySetCode(TableDescriptor table, DatabaseDescriptor project)
        {
            string entity = table.EntityName;
            string set = table.EntitySetName;
            EntityCode code = new EntityCode(set, project.Provider, GeneratedNamespace(project), project.ImportedNamespaceCollection);
            code.FilePath = Path.Combine(project.FolderPath, set + project.FileType);
            CodeTypeDeclaration type = code._type;
            type.CustomAttributes.Add(new CodeAttributeDeclaration(new CodeTypeReference(typeof(SerializableAttribute))));
            // A read-only table overrides the chosen base class setting.
            // EditableRootBusinessEntitySet takes only the entity type argument; the other two
            // take the set and then the entity.
            if (IsReadOnly(table))
                type.BaseTypes.Add(GenericType("ReadOnlyBusinessEntitySet", set, entity));
            else if (table.EntitySetBaseClass == TableDescriptor.EntitySetBaseClassType.EditableRootBusinessEntitySet)
                type.BaseTypes.Add(GenericType("EditableRootBusinessEntitySet", entity));
            else
                type.BaseTypes.Add(GenericType("BusinessEntitySet", set, entity));

            // A procedure's set has just GetBy, taking the procedure's input parameters, and
            // returns before any GetAll is added.
            if (table is StoredProcedureDescriptor)
            {
                CodeMemberMethod execute = Factory("GetBy", set);
                execute.Statements.Add(ReturnFetch(set, GenericType("EntitySetByExecuteSprocCriteria", set),
                    SprocParameters((StoredProcedureDescriptor)table, execute)));
                type.Members.Add(execute);
                return code;
            }

            // SQL commands use the ExecuteSql criteria for both GetAll variants and return right
            // after them.
            bool sqlCommand = table.TableType == TableDescriptor.TType.Cmd;
            CodeMemberMethod getAll = Factory("GetAll", set);
            getAll.Statements.Add(ReturnFetch(set, GenericType(sqlCommand ? "EntitySetByExecuteSqlCriteria" : "EntitySetByAllCriteria", set)));
            type.Members.Add(getAll);

            // It has the same name as getAll; the three paging parameters make it an overload.
            CodeMemberMethod getAllPaging = Factory("GetAll", set);
            getAllPaging.Statements.Add(ReturnFetch(set, GenericType(sqlCommand ? "EntitySetByExecuteSqlWithPagingCriteria" : "EntitySetByAllWithPagingCriteria", set),
                Paging(getAllPaging)));
            type.Members.Add(getAllPaging);

            if (sqlCommand)
                return code;

            // Alternating column names and values, e.g. GetBy("Name", "Bob")
            CodeMemberMethod getBy = Factory("GetBy", set);
            CodeExpression values = Parameter(getBy, typeof(object[]), "columnNamesAndValues");
            // Parameters[0] is the parameter just declared. ParamArray makes it a params array in
            // the emitted code, so callers pass the pairs inline.
            getBy.Parameters[0].CustomAttributes.Add(new CodeAttributeDeclaration(new CodeTypeReference(typeof(ParamArrayAttribute))));
            getBy.Statements.Add(ReturnFetch(set, GenericType("EntitySetByCriteria", set), values));
            type.Members.Add(getBy);

            // By the values of an entity instance, without and with paging
            CodeMemberMethod getByInstance = Factory("GetBy", set);
            getByInstance.Statements.Add(ReturnFetch(set, GenericType("EntitySetByInstanceValuesCriteria", set),
                Parameter(getByInstance, new CodeTypeReference(entity), "entity")));
            type.Members.Add(getByInstance);

            // This overload takes the entity first, then the paging parameters, in the same order
            // as the criteria's arguments.
            CodeMemberMethod getByInstancePaging = Factory("GetBy", set);
            List<CodeExpression> args = new List<CodeExpression>();
            args.Add(Parameter(getByInstancePaging, new CodeTypeReference(entity), "entity"));
            args.AddRange(Paging(getByInstancePaging));
            getByInstancePaging.Statements.Add(ReturnFetch(set, GenericType("EntitySetByInstanceValuesWithPagingCriteria", set), args.ToArray()));
            type.Members.Add(getByInstancePaging);

            // The rows referenced by the rows of a related table through its foreign keys
            List<string> related = new List<string>();
            foreach (KeyValuePair<string, Collection<ForeignKeyDescriptor>> pair in table.ReferencedByForeignKeyDescriptors)
            {
                // The referencing table is read from the first foreign key of each group.
                TableDescriptor from = pair.Value[0].ForeignKeyColumn.Table;
                // A table is skipped when it is not in the model, when the project's lookup by its
                // name returns a different descriptor object, or when its entity name already has
                // a method. The last check stops a table that references this one through several
                // foreign keys from producing duplicate GetFrom methods.
                if (!from.IncludeInModel || project.TableDescriptors.FindByName(from.Name) != from || related.Contains(from.EntityName))
                    continue;
                related.Add(from.EntityName);
                // For example, a Customer set referenced by Order gets GetFromOrder() with no
                // parameters; its criteria is typed by the set and the referencing entity.
                CodeMemberMethod getFrom = Factory("GetFrom" + from.EntityName, set);
                getFrom.Statements.Add(ReturnFetch(set, GenericType("EntitySetFromCriteria", set, from.EntityName)));
                type.Members.Add(getFrom);
            }
            return code;
        }

        /// <summary>
        /// Generate an xunit test class that calls the generated factory methods
        /// </summary>
        public static EntityCode GenerateEntityTestCode(TableDescriptor table, DatabaseDescriptor project, string projectFolder)
        {
            string name = table.EntityName + "Test";
            EntityCode code = new EntityCode(name, project.Provider, GeneratedNamespace(project), project.ImportedNamespaceCollection, false);
            // The test file goes to the given projectFolder, not to the model's folder.
            code.FilePath = Path.Combine(projectFolder, name + project.FileType);
            // The library's metadata caches are shared, so the generated test classes run one after another
            code._type.CustomAttributes.Add(new CodeAttributeDeclaration("Xunit.Collection", new CodeAttributeArgument(new CodePrimitiveExpression("CslaDBA"))));
            CodeTypeReferenceExpression set = new CodeTypeReferenceExpression(table.EntitySetName);
            CodeTypeReferenceExpression assert = new CodeTypeReferenceExpression("Xunit.Assert");
            CodeVariableReferenceExpression entitySet = new CodeVariableReferenceExpression("entitySet");

            // Fact attaches each test method to the test class as it creates it, so only
            // statements are added here.
            CodeMemberMethod getAll = Fact(code, "GetAll");
            getAll.Statements.Add(new CodeVariableDeclarationStatement(table.EntitySetName, "entitySet", new CodeMethodInvokeExpression(set, "GetAll")));
            getAll.Statements.Add(new CodeMethodInvokeExpression(assert, "NotNull", entitySet));

            // The paging test orders by the first column, so it needs at least one column.
            if (table.ColumnDescriptors.Count > 0)
            {
                CodeMemberMethod paging = Fact(code, "GetAllWithPaging");
                // Emits Set.GetAll(Entity.FirstColumnFieldName, 0, 10), then asserts that at most
                // 10 rows came back.
                paging.Statements.Add(new CodeVariableDeclarationStatement(table.EntitySetName, "entitySet", new CodeMethodInvokeExpression(set, "GetAll",
                    FieldName(table.EntityName, table.ColumnDescriptors[0]), new CodePrimitiveExpression(0), new CodePrimitiveExpression(10))));
                paging.Statements.Add(new CodeMethodInvokeExpression(assert, "True", new CodeBinaryOperatorExpression(
                    new CodePropertyReferenceExpression(entitySet, "Count"), CodeBinaryOperatorType.LessThanOrEqual, new CodePrimitiveExpression(10))));
            }

            // This is limited to writable tables with a primary key. That is narrower than the
            // entities given GetById, which also include views with a key.
            if (table.TableType == TableDescriptor.TType.Table && !table.ReadOnly && table.HasPrimaryKey)
            {
                // Fetches the first row of the table again by its primary key
                CodeMemberMethod getById = Fact(code, "GetById");
                getById.Statements.Add(new CodeVariableDeclarationStatement(table.EntitySetName, "entitySet", new CodeMethodInvokeExpression(set, "GetAll")));
                CodeIndexerExpression first = new CodeIndexerExpression(entitySet, new CodePrimitiveExpression(0));
                CodeMethodInvokeExpression fetch = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(table.EntityName), "GetById");
                foreach (ColumnDescriptor column in table.PrimaryKeyColumnDescriptors)
                {
                    CodeExpression key = new CodePropertyReferenceExpression(first, column.EntityPropertyName);
                    // GetById takes non-nullable key types (see ValueType), so a nullable key
                    // property is passed as its .Value.
                    fetch.Parameters.Add(Nullable.GetUnderlyingType(column.Type) != null ? new CodePropertyReferenceExpression(key, "Value") : key);
                }
                // The Count > 0 guard lets an empty table pass without attempting the fetch.
                CodeConditionStatement any = new CodeConditionStatement(new CodeBinaryOperatorExpression(
                    new CodePropertyReferenceExpression(entitySet, "Count"), CodeBinaryOperatorType.GreaterThan, new CodePrimitiveExpression(0)));
                any.TrueStatements.Add(new CodeVariableDeclarationStatement(table.EntityName, "entity", fetch));
                // Only the first key column is compared between the listed row and the fetched
                // one.
                string keyName = table.PrimaryKeyColumnDescriptors[0].EntityPropertyName;
                any.TrueStatements.Add(new CodeMethodInvokeExpression(assert, "Equal", new CodePropertyReferenceExpression(first, keyName),
                    new CodePropertyReferenceExpression(new CodeVariableReferenceExpression("entity"), keyName)));
                getById.Statements.Add(any);
            }
            return code;
        }

        // Visual Basic puts every namespace of a project under the project's root namespace, so its code gets no namespace block of its own
        static string GeneratedNamespace(DatabaseDescriptor project)
        {
            return project.IsVb ? null : project.RootNamespace;
        }

        static bool IsReadOnly(TableDescriptor table)
        {
            // Views, SQL commands and any other non-table kind always count as read only, and so
            // does a table flagged ReadOnly.
            return table.ReadOnly || table.TableType != TableDescriptor.TType.Table;
        }

        static CodeTypeReference GenericType(string name, params string[] typeArguments)
        {
            // GenericType("BusinessEntitySet", "Customers", "Customer") yields
            // BusinessEntitySet<Customers, Customer>; with no arguments the type is left
            // non-generic.
            CodeTypeReference type = new CodeTypeReference(name);
            foreach (string typeArgument in typeArguments)
                type.TypeArguments.Add(new CodeTypeReference(typeArgument));
            return type;
        }

        static Type ValueType(Type type)
        {
            // A column or parameter with no known type maps to object.
            if (type == null)
                return typeof(object);
            return Nullable.GetUnderlyingType(type) ?? type;
        }

        static CodeExpression FieldName(string entity, ColumnDescriptor column)
        {
            // Entity Customer and property Name give Customer.NameFieldName, the per-column name
            // field emitted on the entity.
            return new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(entity), column.EntityPropertyName + "FieldName");
        }

        static CodeMemberMethod Factory(string name, string returnType)
        {
            CodeMemberMethod method = new CodeMemberMethod();
            method.Name = name;
            // The method starts public, static and without parameters; callers add parameters
            // through Parameter as they build the body.
            method.Attributes = MemberAttributes.Public | MemberAttributes.Static;
            method.ReturnType = new CodeTypeReference(returnType);
            return method;
        }

        static CodeMemberMethod Fact(EntityCode code, string name)
        {
            CodeMemberMethod method = new CodeMemberMethod();
            method.Name = name;
            method.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            method.CustomAttributes.Add(new CodeAttributeDeclaration("Xunit.Fact"));
            code._type.Members.Add(method);
            return method;
        }

        static CodeExpression Parameter(CodeMemberMethod method, Type type, string name)
        {
            return Parameter(method, new CodeTypeReference(type), name);
        }

        static CodeExpression Parameter(CodeMemberMethod method, CodeTypeReference type, string name)
        {
            // Declaring and referencing happen in one call, so the criteria's argument order
            // follows the declaration order.
            method.Parameters.Add(new CodeParameterDeclarationExpression(type, name));
            return new CodeArgumentReferenceExpression(name);
        }

        static CodeExpression[] Paging(CodeMemberMethod method)
        {
            // The order matters: the paging criteria receive the column name, then the page
            // number, then the page size.
            return new CodeExpression[] {
                Parameter(method, typeof(string), "orderByColumnName"),
                Parameter(method, typeof(int), "pageNumber"),
                Parameter(method, typeof(int), "pageSize") };
        }

        /// <summary>
        /// Adds the input parameters of the procedure to the method; returns their names and values
        /// </summary>
        static CodeExpression[] SprocParameters(StoredProcedureDescriptor sproc, CodeMemberMethod method)
        {
            List<CodeExpression> args = new List<CodeExpression>();
            foreach (StoredProcedureParameterDescriptor param in sproc.ParameterDescriptors)
            {
                // Output parameters and those kept out of the method header are skipped; every
                // other direction becomes a method parameter. Each one adds its property name as a
                // string, followed by the reference to the new parameter.
                if (param.Direction == ParameterDirection.Output || !param.IncludeInMethodHeader)
                    continue;
                args.Add(new CodePrimitiveExpression(param.EntityPropertyName));
                args.Add(Parameter(method, ValueType(param.Type), param.CamelName));
            }
            return args.ToArray();
        }

        static CodeExpression Fetch(string type, CodeTypeReference criteria, params CodeExpression[] args)
        {
            // Emits Csla.DataPortal.Fetch<type>(new criteria(args)); the criteria reference
            // carries its own generic arguments.
            return new CodeMethodInvokeExpression(
                new CodeMethodReferenceExpression(new CodeTypeReferenceExpression("Csla.DataPortal"), "Fetch", new CodeTypeReference(type)),
                new CodeObjectCreateExpression(criteria, args));
        }

        static CodeStatement ReturnFetch(string type, CodeTypeReference criteria, params CodeExpression[] args)
        {
            return new CodeMethodReturnStatement(Fetch(type, criteria, args));
        }
    }
}
