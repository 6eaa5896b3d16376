/*
 * Integration tests for schema loading, DatabaseSet and EntitySqlAdapter, run against the live
 * example database reached through ConnectionString. The entity classes read and write their
 * values by column name through the base getters and SetValue, so their property names must match
 * the columns the model loads. Model loads the schema once, adds two ad hoc SQL commands, and
 * places the result in the adapter's private metadata cache under the entity's assembly and
 * namespace, which is why every adapter test calls Model first. Several tests create and drop
 * their own tables or procedures around the checks, and some leave changed rows in the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using CslaDBA;
using Xunit;

// Run against the example database behind the SQL Server stand-in: stubs/SqlServer/start.sh first.
namespace CslaDBA.Tests.Database
{
	/// <summary>
	/// Each property passes its column name to the base getters; the setters call
	/// PropertyHasChanged only when SetValue returns true.
	/// </summary>
	[Serializable]
	public class Customer : BusinessEntity<Customer>
	{
		public Customer() { }
		public Customer(bool asChild) : base(asChild) { }
		/// <summary>
		/// Read-only because the key is an auto-increment column filled in by the database on
		/// insert, which the insert test checks.
		/// </summary>
		public int? CustomerId { get { return GetInt32("CustomerId"); } }
		public string Name
		{
			get { return GetString("Name"); }
			set { if (SetValue("Name", value)) PropertyHasChanged("Name"); }
		}
		public string Email
		{
			get { return GetString("Email"); }
			set { if (SetValue("Email", value)) PropertyHasChanged("Email"); }
		}
		[EntityMember]
		public bool? IsActive
		{
			get { return GetBoolean("IsActive"); }
			set { if (SetValue("IsActive", value)) PropertyHasChanged("IsActive"); }
		}
		/// <summary>
		/// The descriptor test expects DbType.Byte for Rating and DbType.Currency for Balance,
		/// matching the getters used here.
		/// </summary>
		public byte? Rating { get { return GetByte("Rating"); } }
		public decimal? Balance { get { return GetDecimal("Balance"); } }
		public string Notes { get { return GetString("Notes"); } }
	}

	/// <summary>
	/// The collection type the adapter fills for set queries; it needs no members of its own.
	/// </summary>
	[Serializable]
	public class CustomerSet : BusinessEntitySet<CustomerSet, Customer> { }

	/// <summary>
	/// The key spans CustomerId and OrderNo, so fetches pass both; RowVersion is the timestamp
	/// column the save test compares after each save.
	/// </summary>
	[Serializable]
	public class SalesOrder : BusinessEntity<SalesOrder>
	{
		public int? CustomerId { get { return GetInt32("CustomerId"); } }
		public short? OrderNo { get { return GetInt16("OrderNo"); } }
		public DateTime? OrderDate
		{
			get { return GetDateTime("OrderDate"); }
			set { if (SetValue("OrderDate", value)) PropertyHasChanged("OrderDate"); }
		}
		public string Comment
		{
			get { return GetString("Comment"); }
			set { if (SetValue("Comment", value)) PropertyHasChanged("Comment"); }
		}
		public byte[] RowVersion { get { return GetBytes("RowVersion"); } }
	}

	/// <summary>
	/// Empty read-only entities named after the stored procedures; their values are read by name
	/// through EntityData rather than through typed properties.
	/// </summary>
	[Serializable]
	public class GetOrderCount : ReadOnlyBusinessEntity<GetOrderCount> { }

	[Serializable]
	public class GetOrdersByCustomer : ReadOnlyBusinessEntity<GetOrdersByCustomer> { }

	[Serializable]
	public class GetOrdersByCustomerSet : ReadOnlyBusinessEntitySet<GetOrdersByCustomerSet, GetOrdersByCustomer> { }

	public class DatabaseTests
	{
		/// <summary>
		/// HostTests.ConnectionString holds the same value.
		/// </summary>
		const string ConnectionString = "Data Source=127.0.0.1,14330;Initial Catalog=Example;User ID=sa;Password=example;Encrypt=false";
		/// <summary>
		/// Static, so the schema is loaded from the database once per process and then shared by
		/// every test that calls Model.
		/// </summary>
		static DatabaseDescriptor _model;

		// The model as the guidance package builds it, handed to EntitySqlAdapter as the generated
		// resource would be.
		static DatabaseDescriptor Model()
		{
			if (_model != null)
				return _model;
			// The namespace passed is Customer's, the same one Register builds the cache key from.
			DatabaseDescriptor db = new DatabaseDescriptor(ConnectionString, "Example", System.IO.Path.GetTempPath(), ".cs", typeof(Customer).Namespace, 0);
			DatabaseDescriptorProvider.LoadTableDescriptors(db, null);
			DatabaseDescriptorProvider.LoadStoredProcedureDescriptors(db, null);
			// Both ad hoc commands are added before LoadSqlCommandDescriptors so that it can work
			// out their result columns, including the base column behind each one.
			SqlCommandDescriptor cmd = new SqlCommandDescriptor("CustomerOrders", db);
			cmd.Sql = "SELECT c.[CustomerId], c.[Name], o.[OrderNo], o.[OrderDate] FROM [dbo].[Customer] c JOIN [dbo].[SalesOrder] o ON o.[CustomerId] = c.[CustomerId]";
			db.SqlCommandDescriptors.Add(cmd);
			SqlCommandDescriptor computed = new SqlCommandDescriptor("ComputedColumns", db);
			computed.Sql = "SELECT [CustomerId] + 1 AS [NextId], upper([Notes]) AS [UpperNotes] FROM [dbo].[Customer]";
			db.SqlCommandDescriptors.Add(computed);
			DatabaseDescriptorProvider.LoadSqlCommandDescriptors(db, null);
			// Registered under Customer's assembly and namespace, which SalesOrder and the
			// procedure types here share, so one registration serves them all.
			Register(db, typeof(Customer));
			// Assigned only at the end, so a load that throws leaves _model null and the next call
			// tries again.
			return _model = db;
		}

		/// <summary>
		/// Runs a batch on its own connection, which is closed when the using block ends;
		/// TransferTests uses it too.
		/// </summary>
		internal static void Execute(string sql)
		{
			using (SqlConnection connection = new SqlConnection(ConnectionString))
			{
				connection.Open();
				new SqlCommand(sql, connection).ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Writes directly into EntitySqlAdapter's private static _metaDataCache by reflection and
		/// creates the dictionary if it is still null; the key is the assembly name, a dot, and the
		/// namespace, so assembly A with namespace N gives "A.N", and a second call with the same
		/// key replaces the earlier model.
		/// </summary>
		internal static void Register(DatabaseDescriptor db, Type entity)
		{
			// Depends on the field name; if the adapter's field were named differently, GetField
			// would return null and the next line would throw.
			FieldInfo cache = typeof(EntitySqlAdapter).GetField("_metaDataCache", BindingFlags.NonPublic | BindingFlags.Static);
			if (cache.GetValue(null) == null)
				cache.SetValue(null, new Dictionary<string, DatabaseDescriptor>());
			((Dictionary<string, DatabaseDescriptor>)cache.GetValue(null))[entity.Assembly.GetName().Name + "." + entity.Namespace] = db;
		}

		[Fact]
		public void DescriptorProviderLoadsTablesKeysViewsProceduresAndCommands()
		{
			DatabaseDescriptor db = Model();
			TableDescriptor customer = db.TableDescriptors.FindByName("Customer");
			Assert.Equal(new[] { "CustomerId", "Name", "Email", "IsActive", "Rating", "Balance", "Notes" }, customer.ColumnDescriptors.Cast<ColumnDescriptor>().Select(c => c.Name));
			Assert.True(customer.ColumnDescriptors.FindByName("CustomerId").IsPrimaryKey && customer.ColumnDescriptors.FindByName("CustomerId").IsAutoIncrement);
			Assert.Equal("nvarchar(50)", customer.ColumnDescriptors.FindByName("Name").SqlTypeDeclaration);
			Assert.Equal("nvarchar(max)", customer.ColumnDescriptors.FindByName("Notes").SqlTypeDeclaration);
			Assert.True(customer.ColumnDescriptors.FindByName("Rating").CanBeNull);
			Assert.Equal(DbType.Byte, customer.ColumnDescriptors.FindByName("Rating").DBType);
			Assert.Equal(DbType.Currency, customer.ColumnDescriptors.FindByName("Balance").DBType);

			TableDescriptor order = db.TableDescriptors.FindByName("SalesOrder");
			Assert.Equal(2, order.PrimaryKeyColumnDescriptors.Count);
			Assert.True(order.ColumnDescriptors.FindByName("RowVersion").IsTimestamp);
			Assert.Equal(2, db.TableDescriptors.FindByName("OrderLine").ForeignKeyDescriptors["FK_OrderLine_SalesOrder"].Count);
			// Same instance, not an equal copy: the foreign key column must link to the very
			// descriptor of Customer's key column.
			Assert.Same(customer.ColumnDescriptors.FindByName("CustomerId"), order.ColumnDescriptors.FindByName("CustomerId").RelatedPrimaryKeyColumn);

			TableDescriptor view = db.TableDescriptors.FindByName("OrderView");
			Assert.Equal(TableDescriptor.TType.View, view.TableType);
			// The view's relation to SalesOrder has a generated name and spans both columns of
			// SalesOrder's key.
			Assert.Equal(2, view.ForeignKeyDescriptors["_VFK_ORDERVIEW->SALESORDER"].Count);

			StoredProcedureDescriptor rows = db.StoredProcedureDescriptors.FindByName("GetOrdersByCustomer");
			Assert.Equal("CustomerId", rows.ParameterDescriptors[0].Name);
			Assert.True(rows.ReturnEntitySet);
			// FindByName takes the bare name, while FullName carries the schema prefix.
			Assert.Equal("dbo.GetOrdersByCustomer", rows.FullName);
			Assert.Equal(new[] { "OrderNo", "OrderDate", "Comment" }, rows.ColumnDescriptors.Cast<ColumnDescriptor>().Select(c => c.Name));
			StoredProcedureDescriptor count = db.StoredProcedureDescriptors.FindByName("GetOrderCount");
			Assert.Equal(ParameterDirection.Output, count.ParameterDescriptors.FindByName("OrderCount").Direction);

			// Ad hoc commands are typed as TableDescriptor, so their result columns are read like
			// a table's.
			TableDescriptor cmd = db.SqlCommandDescriptors.FindByName("CustomerOrders");
			Assert.Equal(new[] { "CustomerId", "Name", "OrderNo", "OrderDate" }, cmd.ColumnDescriptors.Cast<ColumnDescriptor>().Select(c => c.Name));
			Assert.Same(customer.ColumnDescriptors.FindByName("Name"), cmd.ColumnDescriptors.FindByName("Name").BaseColumn);
			TableDescriptor computed = db.SqlCommandDescriptors.FindByName("ComputedColumns");
			// CustomerId + 1 comes out as int and upper([Notes]) keeps the nvarchar(max) of Notes.
			Assert.Equal(new[] { "int", "nvarchar(max)" }, computed.ColumnDescriptors.Cast<ColumnDescriptor>().Select(c => c.SqlTypeDeclaration));
		}

		/// <summary>
		/// Loading twice into one descriptor must neither duplicate nor lose keys and relations;
		/// the counts stay at 2, as after a single load.
		/// </summary>
		[Fact]
		public void ReloadingTheTablesKeepsKeysAndRelations()
		{
			DatabaseDescriptor db = new DatabaseDescriptor(ConnectionString, "Example", System.IO.Path.GetTempPath(), ".cs", "Reload", 0);
			DatabaseDescriptorProvider.LoadTableDescriptors(db, null);
			DatabaseDescriptorProvider.LoadTableDescriptors(db, null);
			Assert.Equal(2, db.TableDescriptors.FindByName("SalesOrder").PrimaryKeyColumnDescriptors.Count);
			Assert.Equal(2, db.TableDescriptors.FindByName("OrderLine").ForeignKeyDescriptors["FK_OrderLine_SalesOrder"].Count);
			Assert.Equal(2, db.TableDescriptors.FindByName("OrderView").ForeignKeyDescriptors["_VFK_ORDERVIEW->SALESORDER"].Count);
		}

		/// <summary>
		/// Fills the whole database into a DataSet with keys and relations, raises one price by 1
		/// and reads it back through a second set; the raised price stays in the database, so it
		/// grows on every run.
		/// </summary>
		[Fact]
		public void DatabaseSetFillsKeysAndRelationsAndWritesBack()
		{
			DatabaseSet set = new DatabaseSet(ConnectionString);
			set.FillDatabaseSet(10);
			Assert.Equal(2, set.Tables["dbo.SalesOrder"].PrimaryKey.Length);
			Assert.Equal(2, set.Relations["FK_OrderLine_SalesOrder"].ChildColumns.Length);
			DataTable products = set.Tables["dbo.Product"];
			// Rows.Find works only because the fill set the table's PrimaryKey; 2 is a key value.
			DataRow gadget = products.Rows.Find(2);
			decimal price = (decimal)gadget["Price"] + 1;
			gadget["Price"] = price;
			set.Update(products);

			DatabaseSet again = new DatabaseSet(ConnectionString);
			again.FillDatabaseSet(10);
			Assert.Equal(price, again.Tables["dbo.Product"].Rows.Find(2)["Price"]);
		}

		[Fact]
		public void SetRelatesAForeignKeyToAUniqueConstraint()
		{
			// The foreign key points at a UNIQUE column instead of the primary key, so the
			// relation's parent column must come out as Code.
			Execute("CREATE TABLE [dbo].[Region] ([RegionId] int PRIMARY KEY, [Code] varchar(10) CONSTRAINT [UQ_Region_Code] UNIQUE); CREATE TABLE [dbo].[Office] ([OfficeId] int PRIMARY KEY, [RegionCode] varchar(10) CONSTRAINT [FK_Office_Region] REFERENCES [dbo].[Region] ([Code]))");
			try
			{
				DatabaseSet set = new DatabaseSet(ConnectionString);
				set.FillDatabaseSet(10);
				Assert.Equal("Code", set.Relations["FK_Office_Region"].ParentColumns.Single().ColumnName);
			}
			finally
			{
				// Office is dropped first because it references Region.
				Execute("DROP TABLE [dbo].[Office]; DROP TABLE [dbo].[Region]");
			}
		}

		/// <summary>
		/// A table added to the set by name beforehand must end up filled, with its key set so that
		/// Find works, and must write back like a loaded one.
		/// </summary>
		[Fact]
		public void SetPreloadedWithOneTableFillsItAndWritesBack()
		{
			DatabaseSet set = new DatabaseSet(ConnectionString);
			set.Tables.Add(new DataTable("dbo.Product"));
			set.FillDatabaseSet(10);
			DataRow widget = set.Tables["dbo.Product"].Rows.Find(1);
			widget["Stock"] = (short)widget["Stock"] + 1;
			set.Update(set.Tables["dbo.Product"]);

			DatabaseSet again = new DatabaseSet(ConnectionString);
			again.FillDatabaseSet(10);
			Assert.Equal(widget["Stock"], again.Tables["dbo.Product"].Rows.Find(1)["Stock"]);
		}

		[Fact]
		public void AdapterInsertsUpdatesFetchesAndDeletes()
		{
			Model();
			Customer c = new Customer();
			c.Name = "Delta";
			c.IsActive = true;
			EntitySqlAdapter.InsertEntity(c);
			// Assumes the example data holds customers with keys up to 3, so the generated key of
			// a new row is above them.
			Assert.True(c.CustomerId > 3);
			Assert.Equal("Delta", c.Name);

			c.Name = "Delta AG";
			EntitySqlAdapter.UpdateEntity(c);
			Assert.Equal("Delta AG", EntitySqlAdapter.GetEntityBy<Customer>("CustomerId", c.CustomerId).Name);

			EntitySqlAdapter.DeleteEntity(c);
			// Checked with the set query, which can come back empty after the delete.
			Assert.Empty(EntitySqlAdapter.GetEntitySetBy<CustomerSet>("CustomerId", c.CustomerId));
		}

		/// <summary>
		/// Save returns the saved object, so c is reassigned after each call; the second save
		/// changes only Email to null, and the fetch must then show NULL in the column.
		/// </summary>
		[Fact]
		public void SaveWritesAColumnSetToNull()
		{
			Model();
			Customer c = new Customer();
			c.Name = "Epsilon";
			c.IsActive = true;
			c.Email = "info@epsilon.example";
			c = c.Save();
			c.Email = null;
			c = c.Save();
			Assert.Null(EntitySqlAdapter.GetEntityBy<Customer>("CustomerId", c.CustomerId).Email);
			EntitySqlAdapter.DeleteEntity(c);
		}

		[Fact]
		public void SavingATimestampedEntityTwiceKeepsBothChangesAndTheNewTimestamp()
		{
			Model();
			// Fetched by both key columns, with OrderNo passed as short to match the column type.
			SalesOrder order = EntitySqlAdapter.GetEntityBy<SalesOrder>("CustomerId", 2, "OrderNo", (short)1);
			order.Comment = "Rush, by air";
			order = order.Save();
			// After the first save the entity must hold the stored RowVersion, so the second save,
			// which changes another column, goes through and both changes end up stored.
			Assert.Equal(EntitySqlAdapter.GetEntityBy<SalesOrder>("CustomerId", 2, "OrderNo", (short)1).RowVersion, order.RowVersion);
			order.OrderDate = new DateTime(2024, 3, 11);
			order = order.Save();
			SalesOrder fetched = EntitySqlAdapter.GetEntityBy<SalesOrder>("CustomerId", 2, "OrderNo", (short)1);
			Assert.Equal("Rush, by air", fetched.Comment);
			Assert.Equal(new DateTime(2024, 3, 11), fetched.OrderDate);
			Assert.Equal(fetched.RowVersion, order.RowVersion);
		}

		[Fact]
		public void AdapterFetchesByValuesPagesAndFollowsRelations()
		{
			Model();
			// Same filter three ways: by one column value, by the values of an instance, and by an
			// instance with paging.
			Assert.Equal(new[] { "Gamma SA" }, EntitySqlAdapter.GetEntitySetBy<CustomerSet>("IsActive", false).Select(c => c.Name));

			Customer inactive = new Customer();
			// Only IsActive is set on the instance, and the result must equal the plain fetch by
			// IsActive = false.
			inactive.IsActive = false;
			Assert.Equal(new[] { "Gamma SA" }, ((CustomerSet)Csla.DataPortal.Fetch(new EntitySetByInstanceValuesCriteria<CustomerSet>(inactive))).Select(c => c.Name));
			Assert.Equal(new[] { "Gamma SA" }, ((CustomerSet)Csla.DataPortal.Fetch(new EntitySetByInstanceValuesWithPagingCriteria<CustomerSet>(inactive, "Name", 0, 2))).Select(c => c.Name));

			// With Name, 0 and 2, the page holds the first two customers by name, while
			// TotalRowCount counts every row.
			CustomerSet page = EntitySqlAdapter.GetEntitySetBy<CustomerSet>("Name", 0, 2);
			Assert.True(page.TotalRowCount >= 3);
			Assert.Equal(new[] { "Alpha Ltd", "Beta GmbH" }, page.Select(c => c.Name));

			CustomerSet ordering = new CustomerSet();
			// Fills the set with the customers that SalesOrder rows refer to; the names are sorted
			// because the fill order is not checked.
			EntitySqlAdapter.GetFrom<SalesOrder>(ordering);
			Assert.Equal(new[] { "Alpha Ltd", "Beta GmbH" }, ordering.Select(c => c.Name).OrderBy(n => n));
		}

		[Fact]
		public void AdapterCallsProceduresWithRowsAndOutputParameters()
		{
			Model();
			GetOrderCount count = new GetOrderCount();
			// The output parameter OrderCount ends up in EntityData under its own name.
			new EntityByExecuteSprocCriteria<GetOrderCount>("CustomerId", 1).Fetch(count);
			Assert.Equal(2, count.EntityData.GetValue("OrderCount"));

			GetOrdersByCustomerSet orders = Csla.DataPortal.Fetch<GetOrdersByCustomerSet>(new EntitySetByExecuteSprocCriteria<GetOrdersByCustomerSet>("CustomerId", 1));
			Assert.Equal(2, orders.Count);
		}

		[Fact]
		public void WrongSqlComesBackAsError()
		{
			Model();
			// Assert.Throws expects the exact type, so the SqlException must come out of the
			// adapter unwrapped.
			Assert.Throws<SqlException>(() => EntitySqlAdapter.ExecuteEntitySetBySqlString(new CustomerSet(), "select * from [dbo].[NoSuchTable]", "Example"));
		}

		[Fact]
		public void StoredProcedureDescriptorCreatesAndDropsItsProcedure()
		{
			// The stand-in hands the body to PostgreSQL as it is; "drop procedure" is translated.
			StoredProcedureDescriptor sproc = new StoredProcedureDescriptor("customercount", Model());
			// Add holds the body text, Create runs it and Drop removes the procedure; each step is
			// checked through a fresh load.
			sproc.Add("CREATE FUNCTION dbo.customercount(OUT \"Total\" int) LANGUAGE sql AS $$ SELECT count(*)::int FROM dbo.\"Customer\" $$");
			sproc.Create(ConnectionString);
			Assert.NotNull(Procedures().FindByName("customercount"));
			sproc.Drop(ConnectionString);
			Assert.Null(Procedures().FindByName("customercount"));
		}

		/// <summary>
		/// The function renames every customer if it is ever called; loading descriptors, which
		/// does find that it returns rows, must not call it, so no active customer comes back named
		/// Renamed.
		/// </summary>
		[Fact]
		public void LoadingProceduresRunsNoneOfThem()
		{
			StoredProcedureDescriptor sproc = new StoredProcedureDescriptor("renamecustomers", Model());
			sproc.Add("CREATE FUNCTION dbo.renamecustomers() RETURNS TABLE(\"Name\" varchar) LANGUAGE sql AS $$ UPDATE dbo.\"Customer\" SET \"Name\" = 'Renamed' RETURNING \"Name\" $$");
			sproc.Create(ConnectionString);
			try
			{
				Assert.True(Procedures().FindByName("renamecustomers").ReturnEntitySet);
				Assert.DoesNotContain("Renamed", EntitySqlAdapter.GetEntitySetBy<CustomerSet>("IsActive", true).Select(c => c.Name));
			}
			finally
			{
				sproc.Drop(ConnectionString);
			}
		}

		/// <summary>
		/// Loads into a new descriptor under its own namespace that is never registered, so the
		/// cached model is neither read nor changed.
		/// </summary>
		static StoredProcedureDescriptorCollection Procedures()
		{
			DatabaseDescriptor db = new DatabaseDescriptor(ConnectionString, "Example", System.IO.Path.GetTempPath(), ".cs", "Procedures", 0);
			DatabaseDescriptorProvider.LoadStoredProcedureDescriptors(db, null);
			return db.StoredProcedureDescriptors;
		}
	}
}

// A table with two foreign keys to Customer, created for the test in a model of its own.
namespace CslaDBA.Tests.Database.Transfers
{
	/// <summary>
	/// A namespace of its own gives a cache key of its own, so registering the Transfer model does
	/// not replace the main one.
	/// </summary>
	[Serializable]
	public class Customer : BusinessEntity<Customer>
	{
		public Customer() { }
		public Customer(bool asChild) : base(asChild) { }
		public string Name { get { return GetString("Name"); } }
	}

	[Serializable]
	public class CustomerSet : BusinessEntitySet<CustomerSet, Customer> { }

	[Serializable]
	public class Transfer : BusinessEntity<Transfer> { }

	public class TransferTests
	{
		[Fact]
		public void GetFromFollowsEachForeignKeyToTheTable()
		{
			DatabaseTests.Execute("CREATE TABLE [dbo].[Transfer] ([TransferId] int PRIMARY KEY, [FromId] int REFERENCES [dbo].[Customer], [ToId] int REFERENCES [dbo].[Customer]); INSERT INTO [dbo].[Transfer] VALUES (1, 1, 2)");
			try
			{
				DatabaseDescriptor db = new DatabaseDescriptor(CslaDBA.Tests.Host.HostTests.ConnectionString, "Example", System.IO.Path.GetTempPath(), ".cs", typeof(Transfer).Namespace, 0);
				DatabaseDescriptorProvider.LoadTableDescriptors(db, null);
				// Only tables are loaded; the registration under Transfer's namespace also covers
				// this Customer and CustomerSet.
				DatabaseTests.Register(db, typeof(Transfer));
				CustomerSet customers = new CustomerSet();
				EntitySqlAdapter.GetFrom<Transfer>(customers);
				Assert.Equal(new[] { "Alpha Ltd", "Beta GmbH" }, customers.Select(c => c.Name).OrderBy(n => n));
			}
			finally
			{
				// Dropped in finally so that a failed check does not leave the table behind for
				// later runs.
				DatabaseTests.Execute("DROP TABLE [dbo].[Transfer]");
			}
		}
	}
}
