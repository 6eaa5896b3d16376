using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

namespace CslaDBA {
	/// <summary>
	/// Typed list of stored-procedure parameter descriptors.
	/// </summary>
	[Serializable()]
	public class StoredProcedureParameterDescriptorCollection : System.Collections.CollectionBase {
		public void Add(StoredProcedureParameterDescriptor param) {
				List.Add(param);
		}
		public StoredProcedureParameterDescriptor this[int index] {
			get { return (StoredProcedureParameterDescriptor)List[index]; }
			set { List[index] = value; }
		}
		public int NumOutputParams(){
			int numOutputParams=0;
			foreach(StoredProcedureParameterDescriptor param in InnerList){
				// Counts Output and InputOutput parameters but not ReturnValue.
				if(param.Direction == ParameterDirection.Output || param.Direction == ParameterDirection.InputOutput) {
					numOutputParams++;
				}
			}
			return numOutputParams;
		}
		public bool HasOutputParams(){
			if(NumOutputParams()!=0){
				return true;
			}
			else{
				return false;
			}
		}
		public StoredProcedureParameterDescriptor FindByName(string name){
			foreach(StoredProcedureParameterDescriptor param in InnerList){
				// Comparison ignores case. The first match wins, and null means no match.
				if(string.Compare(param.Name,name,true)==0){
					return param;
				}
			}
			return null;
		
		}
	}
	/// <summary>
	/// DatabaseSet objects represent an in memory copy of a database with data adapters for each table
	/// </summary>
	public class DatabaseSet : DataSet {
		private SortedList m_SqlAdapters;
		private string m_connectionString;
		/// <summary>
		/// accessor for the database connection string
		/// </summary>
		public string ConnectionString{
			get {return m_connectionString;}
			set {m_connectionString = value;}
		}
		/// <summary>
		/// creates a generic database set object from a connection string
		/// </summary>
		/// <param name="conString"></param>
		public DatabaseSet(string conString){
			m_connectionString = conString;
			m_SqlAdapters = new SortedList();
		}
		public DatabaseSet(){
			m_SqlAdapters = new SortedList();
		}
		/// <summary>
		/// Populates an Unloaded Database Set with data
		/// </summary>
		/// <param name="count"> If higher than 0, sets the maximum number of rows to load into each table (top n)</param>
		public virtual void FillDatabaseSet(int count) {
			BeginInit();
			// Constraints stay off while tables fill, so tables can load in any order.
			this.EnforceConstraints = false;
			LoadTables(count);
			// Primary keys go first because foreign keys look up the referenced primary key
			// constraint by name and take its columns.
			AddPrimaryAndForeignKeyConstraints();
			// Each table's TOP(n) rows are taken on their own, so child rows can arrive without
			// their parent rows. A failure when turning enforcement back on is ignored and loading
			// still completes.
			try { this.EnforceConstraints = true;}
			catch {}
			EndInit();
		}
		public void AddPrimaryAndForeignKeyConstraints() {
			//first go through and clear all the constraints and relationships from the objects
			foreach(DataTable dataTable in this.Tables) {
				// Existing constraints and relations are dropped, so a repeated call rebuilds them
				// without duplicate-name errors.
				dataTable.Constraints.Clear();
				this.Relations.Clear();
			}
			//create the constraints from the information tables.
			AddPrimaryKeyConstraints();
			AddForeignKeyConstraints();
		}
		/// <summary>
		/// Builds this table's key from a PrimaryKeyInfo table in this set and removes every row it
		/// uses.
		/// </summary>
		private void AddPrimaryKeyConstraints(DataTable table) {
			ArrayList columnArray = new ArrayList();
			for(int i=0; i<this.Tables["PrimaryKeyInfo"].Rows.Count;i++){
				DataRow  tableRow = this.Tables["PrimaryKeyInfo"].Rows[i];
				string tablename = tableRow["TABLE_SCHEMA"].ToString() + "." + tableRow["TABLE_NAME"].ToString();
				if(tablename == table.TableName){
					string constraintName = tableRow["CONSTRAINT_NAME"].ToString(); 
					//This is the start of a set of rows for this primary key table
					columnArray.Add(table.Columns[tableRow["COLUMN_NAME"].ToString()]);

					for(int j=i+1; j<this.Tables["PrimaryKeyInfo"].Rows.Count; j++){
						DataRow columnRow = this.Tables["PrimaryKeyInfo"].Rows[j];
						string compareConstraintName = columnRow["CONSTRAINT_NAME"].ToString();
						if(constraintName == compareConstraintName){
							columnArray.Add(table.Columns[columnRow["COLUMN_NAME"].ToString()]);
							this.Tables["PrimaryKeyInfo"].Rows.RemoveAt(j);
							j--;
						}
					}
					table.Constraints.Add(new UniqueConstraint(constraintName, (DataColumn[])columnArray.ToArray(typeof(DataColumn)),true));				
					this.Tables["PrimaryKeyInfo"].Rows.RemoveAt(i);
					i--;
				}
			}
		}
		private void AddPrimaryKeyConstraints() {
			string queryText = "SELECT INFORMATION_SCHEMA.KEY_COLUMN_USAGE.CONSTRAINT_NAME, INFORMATION_SCHEMA.KEY_COLUMN_USAGE.TABLE_NAME, INFORMATION_SCHEMA.KEY_COLUMN_USAGE.TABLE_SCHEMA, INFORMATION_SCHEMA.KEY_COLUMN_USAGE.COLUMN_NAME, INFORMATION_SCHEMA.KEY_COLUMN_USAGE.ORDINAL_POSITION from INFORMATION_SCHEMA.KEY_COLUMN_USAGE inner join INFORMATION_SCHEMA.TABLE_CONSTRAINTS on INFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_NAME = INFORMATION_SCHEMA.KEY_COLUMN_USAGE.CONSTRAINT_NAME where INFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_TYPE='PRIMARY KEY' order by INFORMATION_SCHEMA.KEY_COLUMN_USAGE.CONSTRAINT_NAME, INFORMATION_SCHEMA.KEY_COLUMN_USAGE.ORDINAL_POSITION";
			DataSet tempSet = new DataSet();
			using(SqlConnection sqlConnection = new SqlConnection(ConnectionString)) {
				SqlCommand infoCommand = new SqlCommand();
				infoCommand.CommandText = queryText;
				infoCommand.Connection = sqlConnection;
                infoCommand.CommandType = CommandType.Text;
				SqlDataAdapter infoTableAdapter = new SqlDataAdapter(infoCommand);
				infoTableAdapter.Fill(tempSet,"PrimaryKeyInfo");
			}
			// Each pass takes the first remaining row and removes every row with the same
			// constraint name, so one pass builds one whole key. The query orders rows by
			// constraint and ordinal, so a key PK_Order over OrderId then LineNo gives two rows
			// and one constraint on (OrderId, LineNo).
			while (tempSet.Tables["PrimaryKeyInfo"].Rows.Count>0){
				ArrayList columnArray = new ArrayList();
				DataRow tableRow = tempSet.Tables["PrimaryKeyInfo"].Rows[0];
				string sqlTableName = tableRow["TABLE_SCHEMA"].ToString() + "." + tableRow["TABLE_NAME"].ToString();
				string constraintName = tableRow["CONSTRAINT_NAME"].ToString(); 
				// A key of a table that is not in the set is skipped one row at a time.
				DataTable dataTable = this.Tables[sqlTableName]; 
				if(dataTable == null) {
					tempSet.Tables["PrimaryKeyInfo"].Rows.RemoveAt(0);
					continue;
				}
				//This is the start of a set of rows for this primary key table
				columnArray.Add(dataTable.Columns[tableRow["COLUMN_NAME"].ToString()]);

				for(int j=1; j<tempSet.Tables["PrimaryKeyInfo"].Rows.Count; j++){
					DataRow columnRow = tempSet.Tables["PrimaryKeyInfo"].Rows[j];
					string compareConstraintName = columnRow["CONSTRAINT_NAME"].ToString();
					if(constraintName == compareConstraintName){
						columnArray.Add(dataTable.Columns[columnRow["COLUMN_NAME"].ToString()]);
						tempSet.Tables["PrimaryKeyInfo"].Rows.RemoveAt(j);
						j--;
					}
				}
				// The true flag makes this constraint the table's PrimaryKey.
				dataTable.Constraints.Add(new UniqueConstraint(constraintName, (DataColumn[])columnArray.ToArray(typeof(DataColumn)),true));				
				tempSet.Tables["PrimaryKeyInfo"].Rows.RemoveAt(0);
			}
		}

		/// <summary>
		/// gets an array of names of tables that are children of the given data table
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public string[] GetChildReleationNames(string tableName){
			ArrayList names = new ArrayList();
			DataTable table = this.Tables[tableName];
			foreach(DataRelation relation in table.ChildRelations){
				names.Add(relation.ChildTable.TableName);
			}
			return (string[])names.ToArray(typeof(string));
		}
		/// <summary>
		///  gets a array of names of tables that are parents of the given data table
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public string[] GetParentReleationNames(string tableName){
			ArrayList names = new ArrayList();
			DataTable table = this.Tables[tableName];
			foreach(DataRelation relation in table.ParentRelations){
				names.Add(relation.ParentTable.TableName);
			}
			return (string[])names.ToArray(typeof(string));
		}
		/// <summary>
		/// gets a list of all the column names of the objects in the table collection
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public string[] GetTableColumnNames(string tableName){
			ArrayList names = new ArrayList();
			DataTable table = this.Tables[tableName];
			foreach(DataColumn dataColumn in table.Columns){
				names.Add(dataColumn.ColumnName);
			}
			return (string[])names.ToArray(typeof(string));
		}
		/// <summary>
		/// gets a dataview of a specified table
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public DataView GetDataView(string tableName){
			DataView view = new DataView(this.Tables[tableName]);
			return view;
		}
		/// <summary>
		/// gets all the names of the tables in the dataset
		/// </summary>
		/// <returns></returns>
		public string[] GetTableNames(){
			ArrayList names = new ArrayList();
			foreach(DataTable table in this.Tables){
				names.Add(table.TableName);
			}
			return (string[])names.ToArray(typeof(string));
		}
		/// <summary>
		/// Addes foreign key constraints to the tables, kind of a convoluted query.
		/// Although this will add the table constraints, this method runs separately from the
		/// primary key constraints method (done in fillDataSet), due to the way that 
		/// adding foreign key constraints has to be done after adding primary key constraints
		/// when recreating an entire database from this generic collection object
		/// </summary>
		private void AddForeignKeyConstraints() {
			string foreignKeyQuery="SELECT KCU1.CONSTRAINT_NAME AS 'FK_NAME', KCU1.TABLE_NAME AS 'FKTABLE_NAME', KCU1.TABLE_SCHEMA AS 'FKTABLE_SCHEMA', KCU1.COLUMN_NAME AS 'FKCOLUMN_NAME', KCU1.ORDINAL_POSITION AS 'FK_ORDINAL_POSITION', KCU2.TABLE_NAME AS 'PKTABLE_NAME', KCU2.TABLE_SCHEMA AS 'PKTABLE_SCHEMA', KCU2.CONSTRAINT_NAME AS 'PK_NAME', KCU2.COLUMN_NAME AS 'PKCOLUMN_NAME', KCU2.ORDINAL_POSITION AS 'PK_ORDINAL_POSITION' FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS RC JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU1 ON KCU1.CONSTRAINT_CATALOG = RC.CONSTRAINT_CATALOG AND KCU1.CONSTRAINT_SCHEMA = RC.CONSTRAINT_SCHEMA AND KCU1.CONSTRAINT_NAME = RC.CONSTRAINT_NAME JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU2 ON KCU2.CONSTRAINT_CATALOG = RC.UNIQUE_CONSTRAINT_CATALOG AND KCU2.CONSTRAINT_SCHEMA = RC.UNIQUE_CONSTRAINT_SCHEMA AND KCU2.CONSTRAINT_NAME = RC.UNIQUE_CONSTRAINT_NAME AND KCU2.ORDINAL_POSITION = KCU1.ORDINAL_POSITION ORDER BY KCU1.CONSTRAINT_NAME, KCU1.ORDINAL_POSITION";
			using(SqlConnection sqlConnection = new SqlConnection(ConnectionString)) {
				SqlCommand sqlCommand = new SqlCommand();
				sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.Text;
				sqlCommand.CommandText = foreignKeyQuery;
				DataSet foreignKeyTableSet = new DataSet();
				SqlDataAdapter sqlAdapter = new SqlDataAdapter();
				sqlAdapter.SelectCommand = sqlCommand;
				sqlAdapter.Fill(foreignKeyTableSet,"ForeignKeyInfo");
				//loop through all the rows in the table set, add constraints as necessary.
				for(int i=0; i<foreignKeyTableSet.Tables["ForeignKeyInfo"].Rows.Count; i++) {
					ArrayList primaryColumnArrayList = new ArrayList();
					ArrayList primaryTableColumnArrayList = new ArrayList();
					ArrayList foreignColumnArrayList = new ArrayList();
					ArrayList foreignTableColumnArrayList = new ArrayList();
					//grab the first row and create the foregin key relationship
					DataRow foreignKeyRow = foreignKeyTableSet.Tables["ForeignKeyInfo"].Rows[i];
					string foreignKeyName = foreignKeyRow["FK_NAME"].ToString();
					string foreignKeyTableName = foreignKeyRow["FKTABLE_SCHEMA"].ToString() + "." + foreignKeyRow["FKTABLE_NAME"].ToString();
					string foreignKeyColumnName = foreignKeyRow["FKCOLUMN_NAME"].ToString();
					DataTable dataTable = this.Tables[foreignKeyTableName];
					string primaryKeyTableName = foreignKeyRow["PKTABLE_SCHEMA"].ToString() + "." + foreignKeyRow["PKTABLE_NAME"].ToString();
					// A key between tables that are not both in the set is skipped one row at a time.
					if(dataTable == null || this.Tables[primaryKeyTableName] == null) {
						foreignKeyTableSet.Tables["ForeignKeyInfo"].Rows.RemoveAt(i);
						i--;
						continue;
					}
					foreignColumnArrayList.Add(dataTable.Columns[foreignKeyColumnName]);
					foreignTableColumnArrayList.Add(dataTable.Columns[foreignKeyColumnName]);

					string primaryKeyColumnName = foreignKeyRow["PKCOLUMN_NAME"].ToString();
					string primaryKeyTableContraintName = foreignKeyRow["PK_NAME"].ToString();
					DataTable foreignKeyDataTable = this.Tables[primaryKeyTableName];
					// Parent columns come from the primary key constraint of this name, so their
					// order follows its key order. The query pairs child columns with it by equal
					// ordinal position. A key that references a unique constraint takes its
					// parent columns from the query's rows.
					UniqueConstraint primaryKeyTableConstraint = (UniqueConstraint)this.Tables[primaryKeyTableName].Constraints[primaryKeyTableContraintName];
					DataColumn[] parentColumns = primaryKeyTableConstraint != null ? primaryKeyTableConstraint.Columns : new DataColumn[] { foreignKeyDataTable.Columns[primaryKeyColumnName] };
					primaryColumnArrayList.AddRange(parentColumns);
					primaryTableColumnArrayList.AddRange(parentColumns);
					// Later rows of the same foreign key are consumed here, so each relation is
					// added once with all its child columns.
					for(int j=i+1; j<foreignKeyTableSet.Tables["ForeignKeyInfo"].Rows.Count; j++) {
						DataRow fKeyRow = foreignKeyTableSet.Tables["ForeignKeyInfo"].Rows[j];
						string fKeyName = fKeyRow["FK_NAME"].ToString();
						if(foreignKeyName == fKeyName) {
							string fromColumnName = fKeyRow["FKCOLUMN_NAME"].ToString();
							foreignColumnArrayList.Add(dataTable.Columns[fromColumnName]);
							foreignTableColumnArrayList.Add(dataTable.Columns[fromColumnName]);
							if(primaryKeyTableConstraint == null)
								primaryTableColumnArrayList.Add(foreignKeyDataTable.Columns[fKeyRow["PKCOLUMN_NAME"].ToString()]);

							foreignKeyTableSet.Tables["ForeignKeyInfo"].Rows.RemoveAt(j);
							j--;
						}
					}
					try{
					// This DataRelation constructor also adds a ForeignKeyConstraint on the child
					// table.
					Relations.Add(
						new DataRelation(
							foreignKeyName,
							(DataColumn[])primaryTableColumnArrayList.ToArray(typeof(DataColumn)),
							(DataColumn[])foreignTableColumnArrayList.ToArray(typeof(DataColumn))
						)
					);
					}
					catch(Exception ex)
					{
						throw new ApplicationException(ex.ToString() + ": Exception while generating table constraints '" +foreignKeyName+ "' on '" + dataTable.TableName + "'");
					}
					// Removing row i and stepping back puts the next unprocessed foreign key at
					// index i.
					foreignKeyTableSet.Tables["ForeignKeyInfo"].Rows.RemoveAt(i);
					i--;
				}
			}
		}

		/// <summary>
		/// Populate the dataset with dataTables by iterating through them, 
		/// required to comply w/ ADO.NET dataset object model.
		/// </summary>
		private void LoadTables(int count) {
			SqlConnection sqlConnection;
			SqlCommand sqlCommand;
			SqlDataAdapter sqlDataAdapter;
			string tableName;
			// If the set already holds tables, only those are refilled, and each name must be
			// "schema.table". Otherwise every entry in INFORMATION_SCHEMA.TABLES is loaded, views
			// included, since TABLE_TYPE is not filtered.
			if(this.Tables.Count>0){
				sqlConnection = new SqlConnection(ConnectionString);
				try	{
					
					sqlConnection.Open();
					foreach(DataTable dataTable in this.Tables) {
						// Load mode suspends notifications and index upkeep while rows are filled.
						dataTable.BeginInit();
						dataTable.BeginLoadData();
						sqlCommand = new SqlCommand();
						sqlDataAdapter = new SqlDataAdapter();
						sqlCommand.Connection = sqlConnection;
						sqlCommand.CommandType = CommandType.Text;
						tableName = dataTable.TableName;
						// Brackets are escaped by doubling and the dot splits schema from name.
						// For example, "dbo.Order]s" becomes "dbo].[Order]]s", which is then
						// wrapped as "[dbo].[Order]]s]".
						tableName = tableName.Replace("]","]]").Replace(".","].[");
						if(count>0)
							sqlCommand.CommandText="select TOP("+count+") * from [" + tableName +"]";
						else
							sqlCommand.CommandText = "select * from [" + tableName + "]";
						sqlDataAdapter.SelectCommand = sqlCommand;
						sqlDataAdapter.FillSchema(dataTable,SchemaType.Source);
						// With count zero or less only the schema is loaded and the tables stay
						// empty.
						if(count>0)
							sqlDataAdapter.Fill(dataTable);
						// Adapters are cached only in this branch, on a connection of their own
						// and with a command builder that derives their insert, update and delete
						// commands. Tables found from the server get their adapter on the first update.
						sqlCommand.Connection = new SqlConnection(ConnectionString);
						new SqlCommandBuilder(sqlDataAdapter);
						m_SqlAdapters[dataTable.TableName]=sqlDataAdapter;
						dataTable.EndLoadData();
						dataTable.EndInit();
					}
				}
				finally {
					if(sqlConnection!=null)
						((IDisposable)sqlConnection).Dispose();
				}
			}
			else
			{
				const string QueryText = @"SELECT TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME";
				sqlConnection = new SqlConnection(ConnectionString);
				try	{
					sqlConnection.Open();
					DataSet temp = new DataSet();
					sqlCommand = new SqlCommand();
					sqlCommand.CommandText=QueryText;
					sqlCommand.Connection = sqlConnection;
                    sqlCommand.CommandType = CommandType.Text;
					SqlDataAdapter tableInfoAdapter = new SqlDataAdapter(sqlCommand);
					tableInfoAdapter.Fill(temp,"Tables");
					foreach(DataRow infoRow in temp.Tables["Tables"].Rows ){
						sqlCommand = new SqlCommand();
						sqlCommand.Connection = sqlConnection;
                        sqlCommand.CommandType = CommandType.Text;
						sqlDataAdapter = new SqlDataAdapter(sqlCommand);
						tableName = infoRow["TABLE_SCHEMA"].ToString() + "." + infoRow["TABLE_NAME"].ToString();
						if(count>0)
							sqlCommand.CommandText="SELECT TOP("+count+") * FROM [" + tableName.Replace("]","]]").Replace(".","].[") + "]";
						else
							sqlCommand.CommandText = "SELECT * FROM [" + tableName.Replace("]","]]").Replace(".","].[") +"]";
						try	{
							DataTable dataTable = new DataTable(tableName);
							dataTable.BeginInit();
							dataTable.BeginLoadData();
							sqlDataAdapter.FillSchema(dataTable,SchemaType.Source);
							if(count>0)
								sqlDataAdapter.Fill(dataTable);
							Tables.Add(dataTable);
							dataTable.EndLoadData();
							dataTable.EndInit();
						}
						catch(Exception e)
						{
							// Encapsulate in this method to handle all exception in this run time
							HandleException(e,"Database Query Policy");
							// If the policy does not rethrow, loading stops here and the remaining
							// tables are not added.
							return;
						}
					}
				}
				finally {
					if(sqlConnection!=null)
						((IDisposable)sqlConnection).Dispose();
				}
			}
		}
		/// <summary>
		/// Handles the exception for this run time 
		/// </summary>
		private static void HandleException(Exception ex,string policy) {
			Exception exceptionToThrow;
			bool rethrow = false;
			try {
				rethrow = ExceptionPolicy.HandleException(ex,policy,out exceptionToThrow);
			} catch {throw ex;}
			if(rethrow) {
				// The original exception is thrown when the policy gives no replacement or fails
				// with its own handling exception.
				if(exceptionToThrow == null || exceptionToThrow is ExceptionHandlingException) {
					throw ex;
				} else {
					throw exceptionToThrow;
				}
			}
		}
		
		public void GenericTableUpdate(DataTable datatable) {
			SqlDataAdapter adapter = (SqlDataAdapter)m_SqlAdapters[datatable.TableName];
			if(adapter!=null){
				adapter.Update(datatable);
			}
			else{
				using(SqlConnection sqlConnection = new SqlConnection(ConnectionString)) {
					SqlCommand sqlCommand = new SqlCommand();
					sqlCommand.Connection = sqlConnection;
                    sqlCommand.CommandType = CommandType.Text;
					string tableName = datatable.TableName;
					// "where 0=1" returns no rows, only the columns, so the command builder can
					// derive its insert, update and delete commands. Update and delete need a key
					// on the server table.
					sqlCommand.CommandText = "select * from [" + tableName.Replace("]","]]").Replace(".","].[") + "] where 0=1";
					DataSet tempSet = new DataSet();
					adapter = new SqlDataAdapter(sqlCommand);
					adapter.Fill(tempSet);
					SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
					// The key can only be present here with a null value. It is removed so that
					// Add does not fail on a duplicate key.
					if(m_SqlAdapters.ContainsKey(datatable.TableName)){
						m_SqlAdapters[datatable.TableName]=null;
						m_SqlAdapters.Remove(datatable.TableName);
					}
					m_SqlAdapters.Add(datatable.TableName,adapter);
					adapter.Update(datatable);
				}
			}
		}

		public virtual void Update(DataTable table){
			GenericTableUpdate(table);
		}

		/// <summary>
		/// This hides DataSet.Clear. It also drops the cached adapters, so later updates build
		/// fresh ones.
		/// </summary>
		public void Clear(){
			m_SqlAdapters.Clear();
			base.Clear();
		}
	}
}
