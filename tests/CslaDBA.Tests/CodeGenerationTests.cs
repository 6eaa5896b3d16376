/*
 * Builds an in-memory database model, runs the CslaDBA generator over it and checks that the
 * output compiles and behaves. Generated C# is compiled in-process with CSharpCodeProvider, and
 * Visual Basic by the dotnet SDK's vbc in a child process; the resulting assemblies are loaded and
 * driven through reflection. Model supplies the descriptors, Sources turns each table, command and
 * procedure into entity and set source text, and the Compile methods write assemblies into Dir.
 * Dir is one fresh temp folder per run and holds every generated file, resource and assembly. The
 * C# model's assembly is compiled once through Shop and shared by the tests that need it.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using CslaDBA;
using Microsoft.CSharp;
using Microsoft.VisualBasic;
using Xunit;

namespace CslaDBA.Tests.CodeGeneration
{
	public class CodeGenerationTests
	{
		/// <summary>
		/// A GUID in the folder name keeps files and assemblies from earlier or parallel runs from
		/// colliding; Model sets it as FolderPath, so generated file paths point here too.
		/// </summary>
		static string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "codegen-" + Guid.NewGuid().ToString("N"))).FullName;
		/// <summary>
		/// Compiled on the first Value access and then reused. LoadFrom keeps the assembly loaded
		/// for the rest of the process, so each test sees the same types.
		/// </summary>
		static Lazy<Assembly> Shop = new Lazy<Assembly>(() => Assembly.LoadFrom(CompileCSharp("Shop.dll", Sources(Model(".cs")))));

		/// <summary>
		/// Adds the column to the table as well as returning it, so the call order sets column
		/// order and callers can go on setting properties on the result.
		/// </summary>
		static ColumnDescriptor Column(TableDescriptor table, string name, Type type, DbType dbType, bool canBeNull)
		{
			ColumnDescriptor column = new ColumnDescriptor(table);
			column.Name = name;
			column.Type = type;
			column.DBType = dbType;
			column.CanBeNull = canBeNull;
			table.ColumnDescriptors.Add(column);
			return column;
		}

		/// <summary>
		/// The key is registered in three places: on the column flags, in
		/// PrimaryKeyColumnDescriptors, and as the table's AutoIncrementColumnDescriptors.
		/// </summary>
		static ColumnDescriptor Key(TableDescriptor table)
		{
			ColumnDescriptor id = Column(table, "Id", typeof(int?), DbType.Int32, false);
			id.IsPrimaryKey = id.IsAutoIncrement = true;
			table.PrimaryKeyColumnDescriptors.Add(id);
			table.AutoIncrementColumnDescriptors = id;
			return id;
		}

		// The shapes DatabaseDescriptorProvider gives: a table with an identity key, nullable and
		// non-null columns, a timestamp and a foreign key; its parent; a view; a SQL command; a procedure.
		static DatabaseDescriptor Model(string fileType)
		{
			DatabaseDescriptor db = new DatabaseDescriptor();
			// Any file type other than ".cs" gets the VB provider.
			db.Provider = fileType == ".cs" ? (CodeDomProvider)new CSharpCodeProvider() : new VBCodeProvider();
			db.FileType = fileType;
			db.FolderPath = Dir;
			db.RootNamespace = "Shop";

			TableDescriptor customer = new TableDescriptor("Customer", db);
			customer.TableType = TableDescriptor.TType.Table;
			customer.EntitySetBaseClass = TableDescriptor.EntitySetBaseClassType.EditableRootBusinessEntitySet;
			ColumnDescriptor customerId = Key(customer);
			Column(customer, "Name", typeof(string), DbType.String, false).Size = 50;
			db.TableDescriptors.Add(customer);

			TableDescriptor order = new TableDescriptor("Order", db);
			order.TableType = TableDescriptor.TType.Table;
			Key(order);
			ColumnDescriptor fk = Column(order, "CustomerId", typeof(int?), DbType.Int32, false);
			fk.IsForeignKey = true;
			fk.RelatedPrimaryKeyColumn = customerId;
			Collection<ForeignKeyDescriptor> relation = new Collection<ForeignKeyDescriptor>();
			// The same relation collection is registered under the same name on both sides: among
			// the order's foreign keys and among the keys that reference the customer.
			relation.Add(new ForeignKeyDescriptor(fk, 1, customerId));
			order.ForeignKeyDescriptors.Add("FK_Order_Customer", relation);
			customer.ReferencedByForeignKeyDescriptors.Add("FK_Order_Customer", relation);
			Column(order, "Note", typeof(string), DbType.String, true);
			Column(order, "Amount", typeof(decimal?), DbType.Decimal, true);
			// The type comes through TypeMapper from the SQL name "float"; hiding it from the
			// editor lets the first test check that the generated property carries an
			// EditorBrowsable attribute.
			Column(order, "Weight", TypeMapper.MapSqlTypeStringToCLRNullableType("float"), TypeMapper.MapSqlTypeStringToDbType("float"), true).EditorBrowsable = false;
			// A timestamp is flagged both on the column and as the table's
			// TimestampColumnDescriptors.
			ColumnDescriptor version = Column(order, "Version", typeof(byte[]), DbType.Binary, false);
			version.IsTimestamp = true;
			order.TimestampColumnDescriptors = version;
			db.TableDescriptors.Add(order);

			TableDescriptor view = new TableDescriptor("CustomerNames", db);
			view.TableType = TableDescriptor.TType.View;
			view.ReadOnly = true;
			Column(view, "Name", typeof(string), DbType.String, false);
			db.TableDescriptors.Add(view);

			SqlCommandDescriptor command = new SqlCommandDescriptor("BigOrders", db);
			// Nothing runs this SQL here; the columns below are declared by hand to match its
			// select list.
			command.Sql = "select Id, Amount, Weight from [Order] where Amount > 100";
			Column(command, "Id", typeof(int?), DbType.Int32, false);
			Column(command, "Amount", typeof(decimal?), DbType.Decimal, true);
			Column(command, "Weight", TypeMapper.MapCLRToCLRNullableType(typeof(double)), DbType.Double, true);
			db.SqlCommandDescriptors.Add(command);

			StoredProcedureDescriptor sproc = new StoredProcedureDescriptor("OrdersOfCustomer", db);
			// Gives one input int parameter, CustomerId, and one decimal output parameter, Total.
			foreach (string name in new string[] { "CustomerId", "Total" })
			{
				StoredProcedureParameterDescriptor param = new StoredProcedureParameterDescriptor(sproc);
				param.Name = name;
				param.DBType = name == "Total" ? DbType.Decimal : DbType.Int32;
				param.Type = name == "Total" ? typeof(decimal) : typeof(int);
				param.Direction = name == "Total" ? ParameterDirection.Output : ParameterDirection.Input;
				sproc.ParameterDescriptors.Add(param);
			}
			Column(sproc, "Id", typeof(int?), DbType.Int32, false);
			Column(sproc, "Note", typeof(string), DbType.String, true);
			sproc.ReturnEntitySet = true;
			db.StoredProcedureDescriptors.Add(sproc);
			return db;
		}

		/// <summary>
		/// Commands and procedures are walked as TableDescriptor, after the tables, and each yields
		/// two sources: the entity, then its set. The asserts fix each generated file path as Dir
		/// plus the entity or set name plus the model's FileType. Only the generated text is
		/// returned; the compile methods receive that text.
		/// </summary>
		static List<string> Sources(DatabaseDescriptor db)
		{
			List<TableDescriptor> tables = new List<TableDescriptor>();
			foreach (TableDescriptor table in db.TableDescriptors) tables.Add(table);
			foreach (TableDescriptor table in db.SqlCommandDescriptors) tables.Add(table);
			foreach (TableDescriptor table in db.StoredProcedureDescriptors) tables.Add(table);
			List<string> sources = new List<string>();
			foreach (TableDescriptor table in tables)
			{
				EntityCode entity = TableCodeModel.GenerateEntityCode(table, db);
				EntityCode set = TableCodeModel.GenerateEntitySetCode(table, db);
				Assert.Equal(Path.Combine(Dir, table.EntityName + db.FileType), entity.FilePath);
				Assert.Equal(Path.Combine(Dir, table.EntitySetName + db.FileType), set.FilePath);
				sources.Add(entity.Generate());
				sources.Add(set.Generate());
			}
			return sources;
		}

		/// <summary>
		/// Base references for both compilers: framework assemblies by name, plus the generator's
		/// and CSLA's assemblies by location, since the generated code uses both.
		/// </summary>
		static string[] Libraries = { "System.dll", "System.Data.dll", "System.Xml.dll", typeof(TableCodeModel).Assembly.Location, typeof(Csla.DataPortal).Assembly.Location };

		/// <summary>
		/// Only errors fail the build; warnings are ignored. The failure message lists the errors
		/// and then every source. Returns the path of the written assembly.
		/// </summary>
		static string CompileCSharp(string output, List<string> sources, params string[] references)
		{
			CompilerParameters parameters = new CompilerParameters(Libraries);
			parameters.ReferencedAssemblies.AddRange(references);
			parameters.OutputAssembly = Path.Combine(Dir, output);
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, sources.ToArray());
			List<string> errors = new List<string>();
			foreach (CompilerError error in results.Errors)
				if (!error.IsWarning) errors.Add(error.ToString());
			Assert.True(errors.Count == 0, string.Join("\n", errors.ToArray()) + "\n" + string.Join("\n", sources.ToArray()));
			return parameters.OutputAssembly;
		}

		// Mono has no VB compiler; the dotnet SDK's vbc compiles against Mono's framework assemblies,
		// as a VB project does: the output's name is its root namespace, and it embeds the resources given.
		static string CompileVB(string rootNamespace, List<string> sources, string resources, params string[] references)
		{
			// The first line of "dotnet --list-sdks" has the form "V [D]". Group 1 is V and group
			// 2 is D, so the compiler path becomes D/V/Roslyn/bincore/vbc.dll.
			Match sdk = Regex.Match(Run("dotnet", "--list-sdks").Trim().Split('\n')[0], @"^(\S+) \[(.*)\]");
			string vbc = Path.Combine(Path.Combine(sdk.Groups[2].Value, sdk.Groups[1].Value), "Roslyn/bincore/vbc.dll");
			string output = Path.Combine(Dir, rootNamespace + ".dll");
			List<string> args = new List<string>();
			args.Add("\"" + vbc + "\" -nologo -noconfig -target:library -rootnamespace:" + rootNamespace + " -out:\"" + output + "\"");
			// Points vbc at the folder holding the running mscorlib, so framework references given
			// by bare name resolve to the framework these tests run on.
			args.Add("-sdkpath:\"" + Path.GetDirectoryName(typeof(object).Assembly.Location) + "\"");
			if (resources != null)
				args.Add("-resource:\"" + resources + "\"");
			List<string> all = new List<string>(references);
			all.AddRange(Libraries);
			foreach (string reference in all)
				args.Add("-r:\"" + reference + "\"");
			// vbc reads files, so each source is written out first; the index keeps the names
			// distinct within one root namespace.
			for (int i = 0; i < sources.Count; i++)
			{
				File.WriteAllText(Path.Combine(Dir, rootNamespace + i + ".vb"), sources[i]);
				args.Add("\"" + Path.Combine(Dir, rootNamespace + i + ".vb") + "\"");
			}
			// Run asserts the exit code, so a VB compile error fails the test with vbc's output.
			Run("dotnet", string.Join(" ", args.ToArray()));
			return output;
		}

		/// <summary>
		/// Only standard output is captured, and it is read to the end before waiting, so a full
		/// pipe cannot block the child. A nonzero exit code fails the test with that output.
		/// </summary>
		static string Run(string file, string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo(file, arguments);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (Process process = Process.Start(start))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, output);
				return output;
			}
		}

		/// <summary>
		/// Generated test code refers to xunit, so it needs the assemblies that define
		/// FactAttribute and Assert, plus the framework's System.Runtime facade.
		/// </summary>
		static string[] XunitReferences()
		{
			return new string[] { typeof(FactAttribute).Assembly.Location, typeof(Assert).Assembly.Location,
				Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "Facades/System.Runtime.dll") };
		}

		[Fact]
		public void GeneratedCSharpPropertiesWorkThroughTheLibrary()
		{
			Type orderType = Shop.Value.GetType("Shop.Order");
			IBusinessEntity order = (IBusinessEntity)Activator.CreateInstance(orderType);
			Hashtable row = new Hashtable();
			row["Id"] = 1;
			row["Note"] = "old";
			row["Weight"] = 0.1;
			// Assigning EntityData loads the row without marking the entity dirty.
			order.EntityData = new EntityDTO(row);
			Assert.False(order.IsDirty);
			// Boxed equality with the double 0.1 passes only if the generated Weight property
			// returns a double.
			Assert.Equal((object)0.1, orderType.GetProperty("Weight").GetValue(order, null));
			Assert.Single(orderType.GetProperty("Weight").GetCustomAttributes(typeof(EditorBrowsableAttribute), false));

			// A property setter writes through to EntityData and marks the entity dirty.
			orderType.GetProperty("Note").SetValue(order, "new", null);
			Assert.True(order.IsDirty, "dirty");
			Assert.Equal("new", order.EntityData.GetValue("Note"));
			Assert.Equal(1, orderType.GetProperty("Id").GetValue(order, null));

			// Note is nullable, so the generated class has NoteIsNull and NoteSetNull; setting
			// null turns IsNull true.
			Assert.False((bool)orderType.GetMethod("NoteIsNull").Invoke(order, null));
			orderType.GetMethod("NoteSetNull").Invoke(order, null);
			Assert.True((bool)orderType.GetMethod("NoteIsNull").Invoke(order, null), "isnull");

			// BusinessEntitySet creates its items through the generated (bool) constructor as children
			IBindingList set = (IBindingList)Activator.CreateInstance(Shop.Value.GetType("Shop.OrderSet"));
			Assert.True(((Csla.Core.BusinessBase)set.AddNew()).IsChild);
		}

		[Fact]
		public void FloatAndRealMapToDoubleAndSingle()
		{
			// Pins float to double and real to float/Single across the string, SqlDbType and
			// DbType mappings.
			Assert.Equal(typeof(double), TypeMapper.MapSqlTypeStringToCLRType("float"));
			Assert.Equal(typeof(float?), TypeMapper.MapSqlTypeStringToCLRNullableType("real"));
			Assert.Equal(typeof(double), TypeMapper.MapSqlTypeToCLRType(SqlDbType.Float));
			Assert.Equal(DbType.Double, TypeMapper.MapSqlTypeToDbType(SqlDbType.Float));
			Assert.Equal(DbType.Single, TypeMapper.MapSqlTypeToDbType(SqlDbType.Real));
			Assert.Equal(typeof(double), TypeMapper.MapDbTypeToCLRType(DbType.Double));
		}

		[Fact]
		public void ForeignKeyRuleFetchesTheParentThroughTheGeneratedFetch()
		{
			Type orderType = Shop.Value.GetType("Shop.Order");
			object order = Activator.CreateInstance(orderType);
			// No database here: the rule gets as far as the adapter looking up the model of Shop.Customer.
			Exception error = Assert.ThrowsAny<Exception>(() => orderType.GetProperty("CustomerId").SetValue(order, 7, null));
			// Reflection wraps the thrown exception, and ToString includes the inner exceptions'
			// stack traces. The three frames only have to appear somewhere in that text, in any
			// order.
			string trace = error.ToString();
			Assert.Contains("EntityValidationRoles.CheckForeignKeyValue", trace);
			Assert.Contains("Shop.Customer.Fetch", trace);
			Assert.Contains("EntitySqlAdapter.GetDatabaseDescriptor", trace);
		}

		[Fact]
		public void GeneratedVisualBasicBuildsUnderTheRootNamespaceAndFindsItsModel()
		{
			DatabaseDescriptor db = Model(".vb");
			// Set before Sources so that every generated name and namespace uses ShopVB.
			db.RootNamespace = "ShopVB";
			List<string> sources = Sources(db);
			// Test code is added for Order (TableDescriptors[1]) and for the BigOrders command.
			sources.Add(TableCodeModel.GenerateEntityTestCode(db.TableDescriptors[1], db, Dir).Generate());
			sources.Add(TableCodeModel.GenerateEntityTestCode(db.SqlCommandDescriptors[0], db, Dir).Generate());
			// ShopVB.resx, embedded by the VB project under its root namespace
			string resources = Path.Combine(Dir, "ShopVB.ShopVB.resources");
			MemoryStream bytes = new MemoryStream();
			// The whole descriptor is serialized as one resource entry; GetDatabaseDescriptor
			// below finds the model through it.
			new BinaryFormatter().Serialize(bytes, db);
			using (ResourceWriter writer = new ResourceWriter(resources))
				writer.AddResource("DatabaseDescriptor", bytes.ToArray());
			// The type is found by simple name because the VB root namespace prefixes every
			// generated namespace; the check below then ties that full name to FullEntityName.
			Type order = Array.Find(Assembly.LoadFrom(CompileVB("ShopVB", sources, resources, XunitReferences())).GetTypes(), t => t.Name == "Order");
			Assert.Equal(db.TableDescriptors[1].FullEntityName, order.FullName);
			// Proves the embedded model is found from the compiled type and maps it back to the
			// Order table.
			Assert.Equal("Order", EntitySqlAdapter.GetDatabaseDescriptor(order).TableDescriptors.FindByEntityType(order).Name);

			// Without CSLA, with Changed events
			DatabaseDescriptor events = Model(".vb");
			events.RootNamespace = "ShopEvents";
			events.IsCSLA = false;
			events.HasPropertyChangeEvents = true;
			// Only a successful compile is required for this variant.
			CompileVB("ShopEvents", Sources(events), null);
		}

		[Fact]
		public void GeneratedCSharpTestCodeCompilesAgainstXunit()
		{
			DatabaseDescriptor db = Model(".cs");
			List<string> sources = new List<string>();
			// Test code is generated for the Order table, the CustomerNames view and the BigOrders
			// command; each file is named after the entity plus "Test.cs".
			foreach (TableDescriptor table in new TableDescriptor[] { db.TableDescriptors[1], db.TableDescriptors[2], db.SqlCommandDescriptors[0] })
			{
				EntityCode test = TableCodeModel.GenerateEntityTestCode(table, db, Dir);
				Assert.Equal(Path.Combine(Dir, table.EntityName + "Test.cs"), test.FilePath);
				sources.Add(test.Generate());
			}
			List<string> references = new List<string>(XunitReferences());
			// Reading Location forces the shared Shop assembly to compile first, since the tests
			// refer to its types.
			references.Add(Shop.Value.Location);
			CompileCSharp("ShopTests.dll", sources, references.ToArray());
		}
	}
}
