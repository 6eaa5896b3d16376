/*
 * Maps entity objects and entity sets to SQL Server tables and stored procedures through
 * Enterprise Library Data, using per-namespace metadata read from an embedded resource. Read
 * methods look up a table, SQL-command or stored-procedure descriptor for the entity type and
 * build parameterised T-SQL. They pass the command to a private executor that runs it, may cache
 * the DataSet under a key built from the SQL, and copies rows into EntityDTO hashtables through
 * the Fill overloads. Write methods build INSERT, UPDATE or DELETE text from column descriptors
 * and property values read by reflection, then re-read the row into the entity. The executors send
 * database failures through the exception policy; when the policy asks for no rethrow, the caller
 * returns without touching the entity.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

namespace CslaDBA
{
	public static class EntitySqlAdapter
	{

		/// <summary>
		/// Enterprise Library cache manager holding DataSets and DataTables keyed by SQL-derived
		/// strings. It stays null when the static constructor cannot create it; GetFromCache and
		/// AddToCache then do nothing, so every query goes to the database.
		/// </summary>
		private static ICacheManager _cache;
        /// <summary>
        /// One Database per configuration name, filled on first use by GetDatabase. When the named
        /// database cannot be created, the default database is stored under the _id string instead
        /// of under the requested name.
        /// </summary>
        private static Dictionary<string, Database> _databaseCollection = new Dictionary<string, Database>();
        /// <summary>
        /// Loaded descriptors keyed by assembly name plus namespace; created on the first call to
        /// GetDatabaseDescriptor rather than here.
        /// </summary>
        private static Dictionary<string, DatabaseDescriptor> _metaDataCache;
        /// <summary>
        /// A fresh GUID per process, used only as the dictionary key for the default-database
        /// fallback.
        /// </summary>
        private static Guid _id = Guid.NewGuid();
        /// <summary>
        /// A failure to create the cache manager is swallowed so the class still works without a
        /// caching configuration, with _cache left null.
        /// </summary>
        static EntitySqlAdapter()
		{
            try
            {
                _cache = CacheFactory.GetCacheManager();
            }
            catch
            {
            }
		}
		/// <summary>
		/// Returns the metadata shared by all entity types in one assembly and namespace, loading
		/// it from a resource only on the first request for that pair. Later calls return the same
		/// instance from _metaDataCache.
		/// </summary>
		public static DatabaseDescriptor GetDatabaseDescriptor( System.Type type )
		{
            if ( _metaDataCache == null )
				_metaDataCache = new Dictionary<string, DatabaseDescriptor>();

            DatabaseDescriptor value = null;
            // For a type in namespace Shop.Entities inside assembly Shop.Data the key is
            // Shop.Data.Shop.Entities; the same string is also the resource base name below.
            string fullName = type.Assembly.GetName().Name + "." + type.Namespace;
            _metaDataCache.TryGetValue( fullName, out value);
			if ( value == null )
			{
				// The assembly must embed a resources file with this base name that holds a byte
				// array named DatabaseDescriptor; the cast throws InvalidCastException if that
				// object is not a byte array.
				System.Resources.ResourceManager rm = new System.Resources.ResourceManager( fullName, type.Assembly );
				byte[] buffer = ( byte[] ) rm.GetObject("DatabaseDescriptor" );
				value = DatabaseDescriptor.Load( buffer );
				// Stored only after a successful load, so a failing load is retried on the next
				// call.
				_metaDataCache.Add( fullName, value );
			}
			return value;
		}
        /// <summary>
        /// Returns the cached Database for a configuration name, creating it through
        /// DatabaseFactory on first use. If creating the named database throws, the default
        /// database from configuration is created instead and stored under the _id key. Because the
        /// requested name is then still absent, a later call with that name tries the named
        /// creation again and then replaces the _id entry with a new default database.
        /// </summary>
        private static Database GetDatabase(string databaseConfigurationString)
        {
            Database db;
            if (!_databaseCollection.ContainsKey(databaseConfigurationString))
            {
                try
                {
                    _databaseCollection[databaseConfigurationString] = DatabaseFactory.CreateDatabase(databaseConfigurationString);
                    db = _databaseCollection[databaseConfigurationString];
                    return db;
                }
                catch { }
                // No try here: if the default database cannot be created either, the exception
                // reaches the caller.
                _databaseCollection[_id.ToString()] = DatabaseFactory.CreateDatabase();
                db = _databaseCollection[_id.ToString()];
                return db;
            }
            else
                return _databaseCollection[databaseConfigurationString];
        }
        /// <summary>
        /// Reads a public instance property by name through InvokeMember, so the property must
        /// exist and be readable on the runtime type of the instance; the value comes back boxed
        /// and may be null.
        /// </summary>
        private static object GetPropertyValueFromObjectInstance(object instance, string propertyName)
        {
            return instance.GetType().InvokeMember(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, instance, null);
        }
        /// <summary>
        /// Quotes a name as a bracketed SQL Server identifier with any closing bracket doubled:
        /// Order]Items becomes [Order]]Items]. A dotted name such as dbo.Orders becomes the single
        /// identifier [dbo.Orders], not a schema-qualified pair.
        /// </summary>
        private static string DelimitIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Returns null both on a cache miss and when no cache manager exists; callers use the
        /// as-cast to DataSet or DataTable to treat a wrongly typed entry as a miss.
        /// </summary>
        private static object GetFromCache(string statement)
        {
            if (_cache == null)
                return null;
            return _cache.GetData(statement);
        }
        private static void AddToCache(string statement, object value)
        {
            if (_cache != null)
              _cache.Add(statement, value);
        }
        /// <summary>
        /// Runs the exception through the named Enterprise Library policy. If the policy machinery
        /// itself throws, for example because the policy is not configured, the original exception
        /// is thrown. If the policy returns false, this method returns normally and the calling
        /// executor returns without a result.
        /// </summary>
        private static void HandleException(Exception ex, string policy)
        {
            Exception newEx;
            bool rethrow = false;
            try
            {
                rethrow = ExceptionPolicy.HandleException(ex, policy, out newEx);
            }
            catch
            {
                throw ex;
            }
            if (rethrow)
            {
                // A policy that supplies no replacement, or whose replacement is the library's own
                // ExceptionHandlingException, causes the original exception to be thrown;
                // otherwise the replacement is thrown.
                if (newEx == null || newEx is ExceptionHandlingException)
                    throw ex;
                else
                    throw newEx;
            }
        }
        /// <summary>
        /// Accepts only two result shapes. The paging queries return a one-row count table whose
        /// first column is CslaDBA_RowCount followed by the page rows, and that count goes to
        /// TotalRowCount. Plain queries return a single table. Any other table count adds nothing
        /// to the set.
        /// </summary>
        private static void Fill(IEntitySet es, DataSet dataSet)
		{
            if (dataSet.Tables.Count == 2 && dataSet.Tables[0].Columns[0].ColumnName == "CslaDBA_RowCount")
            {
                // Parsed from the string form of the cell, so the count must fit in an int.
                es.TotalRowCount = int.Parse(dataSet.Tables[0].Rows[0]["CslaDBA_RowCount"].ToString());
                Fill(es, dataSet.Tables[1]);
            }
            else if (dataSet.Tables.Count == 1)
            {
                Fill(es, dataSet.Tables[0]);
            }
		}
		/// <summary>
		/// Builds one entity per row through the set's own CreateEntity, gives each a new EntityDTO
		/// sized to the column count, and copies the set's SqlCommand into it before adding it. An
		/// empty table adds nothing but still logs its timing.
		/// </summary>
		private static void Fill(IEntitySet es, DataTable table)
		{
			int start = System.Environment.TickCount;
			foreach ( DataRow row in table.Rows )
			{
				IEntity entity = es.CreateEntity();
				entity.EntityData = new EntityDTO(new Hashtable( row.Table.Columns.Count) );
				entity.SqlCommand = es.SqlCommand;
				Fill( entity.EntityData, row );
				es.Add( entity );
			}

			// Masking with int.MaxValue clears the sign bit, so the logged time is never negative
			// when TickCount wraps between the two reads.
			int opTime = ( System.Environment.TickCount - start ) & int.MaxValue;
			System.Diagnostics.Debug.WriteLine( "EntitySet initialization time for " + table.Rows.Count + " items: " + opTime + " msec" );
		}
		/// <summary>
		/// Copies each column of the row into the original-data dictionary, keyed by column name. A
		/// null row or a row with no columns adds nothing.
		/// </summary>
		private static void Fill( IEntityDTO ed, DataRow row )
		{
			if ( row != null && row.Table.Columns.Count > 0 )
			{
				for ( int i = 0; i < row.Table.Columns.Count; i++ )
				{
					ed.OriginalDataDictionary.Add( row.Table.Columns[i].ColumnName, row[i] );
				}
			}
		}
        /// <summary>
        /// Runs a command that returns no rows, used by DeleteEntity. When the exception policy
        /// asks for no rethrow, the method returns before logging, and the caller carries on as if
        /// the command had run.
        /// </summary>
        private static void ExecuteNonQuery(DbCommand cmd, string configurationConnectionString)
        {
            System.Diagnostics.Debug.WriteLine("ExecuteNonQuery----->");
            int start = System.Environment.TickCount;
            Database db;
            try
            {
                db = GetDatabase(configurationConnectionString);
                db.ExecuteNonQuery(cmd);
            }
            catch (Exception ex)
            {
                HandleException(ex, "CslaDBA Exeption Policy");
                return;
            }
            int opTime = (System.Environment.TickCount - start) & int.MaxValue;

            System.Diagnostics.Debug.WriteLine("ExecuteNonQuery operation time: " + opTime + " msec (" + cmd.CommandText + ")");
            System.Diagnostics.Debug.WriteLine("<-----ExecuteNonQuery");
        }

		/// <summary>
		/// Fills an entity set from the stored procedure described for its entity type. The
		/// arguments alternate property name and value. Results are cached per procedure name and
		/// argument list, and the set is filled from a copy of the DataSet, so the cached instance
		/// is never handed to Fill.
		/// </summary>
		internal static void ExecuteSprocEntitySet( IEntitySet entitySet, params object[] columnNamesAndValues )
		{
			// The descriptor lookup runs twice; both calls return the same cached
			// DatabaseDescriptor, and FindByEntityType must find a procedure or the property
			// access throws.
			string configurationConnectionString = GetDatabaseDescriptor( entitySet.EntityType ).StoredProcedureDescriptors.FindByEntityType( entitySet.EntityType ).ConfigurationConnectionStringName;
			StoredProcedureDescriptor sd = GetDatabaseDescriptor( entitySet.EntityType ).StoredProcedureDescriptors.FindByEntityType( entitySet.EntityType );

			int start = System.Environment.TickCount;

			int opTime = 0;

			DataSet dataSet = null;

			// The cache key is the procedure name with the argument names and values.
			string cacheKey = sd.Name + "(" + string.Join( ",", columnNamesAndValues ) + ")";
			// For procedure GetOrders called with CustomerId and 5 the key is
			// GetOrders(CustomerId,5). On a hit no command is built and the set's SqlCommand is
			// not updated.
			DataSet ds_MemoryCached = GetFromCache( cacheKey ) as DataSet; 
			if ( ds_MemoryCached != null )
			{
				System.Diagnostics.Debug.WriteLine( "----->ExecuteStoredProcedure" );

				dataSet = ds_MemoryCached.Copy();

				opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

				System.Diagnostics.Debug.WriteLine( "DataSet copy operation time: " + opTime + " msec" );
			}
			else
			{
				System.Diagnostics.Debug.WriteLine( "----->ExecuteStoredProcedure" );

                Database db;
				DbCommand cmd;
				try
				{
                    db = GetDatabase(configurationConnectionString);
					cmd = db.GetStoredProcCommand( sd.Name );

					foreach ( StoredProcedureParameterDescriptor pd in sd.ParameterDescriptors )
					{
						// Only input and input-output parameters are bound. A descriptor parameter
						// whose EntityPropertyName matches no even-indexed name in the arguments
						// is not added to the command, so the procedure sees its own default for
						// it.
						if ( pd.Direction == ParameterDirection.Input || pd.Direction == ParameterDirection.InputOutput )
						{
							// The loop steps by two and reads index i + 1, so the arguments must
							// come in complete name-value pairs; the first matching name wins.
							for ( int i = 0; i < columnNamesAndValues.Length; i += 2 )
							{
								if ( columnNamesAndValues[i].ToString() == pd.EntityPropertyName )
								{
									db.AddInParameter( cmd, pd.Name, pd.DBType, columnNamesAndValues[ i + 1 ] );
									break;
								}
							}
						}
					}
					ds_MemoryCached = db.ExecuteDataSet( cmd );
					// SqlCommand is set only after the procedure runs successfully, so a swallowed
					// failure leaves the set's previous value.
					entitySet.SqlCommand = cmd.CommandText;
				}
				catch ( Exception ex )
				{
                    HandleException(ex, "CslaDBA Exeption Policy");
					return;
				}
				opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

				System.Diagnostics.Debug.WriteLine( "ExecuteDataSet operation time: " + opTime + " msec (" + sd.Name.ToUpper() + ")" );

				// The uncopied DataSet goes into the cache and a copy is used below, so filling
				// entities cannot alter what the next caller gets.
				AddToCache( cacheKey, ds_MemoryCached );

				int start2 = System.Environment.TickCount;
				dataSet = ds_MemoryCached.Copy();

				opTime = ( System.Environment.TickCount - start2 ) & int.MaxValue;

				System.Diagnostics.Debug.WriteLine( "DataSet copy operation time: " + opTime + " msec" );
			}

			Fill( entitySet, dataSet );

			opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

			System.Diagnostics.Debug.WriteLine( "Total ExecuteStoredProcedure operation time: " + opTime + " msec" );

			System.Diagnostics.Debug.WriteLine( "<-----ExecuteStoredProcedure" );
		}
		/// <summary>
		/// Runs the stored procedure described for the entity's type as a non-query and replaces
		/// the entity's data with the procedure's output parameters. The arguments alternate
		/// property name and value and bind input parameters exactly as in ExecuteSprocEntitySet.
		/// Nothing is cached.
		/// </summary>
		internal static void ExecuteSprocEntity( IEntity entity, params object[] columnNamesAndValues )
		{
			string configurationConnectionString = GetDatabaseDescriptor( entity.GetType() ).StoredProcedureDescriptors.FindByEntityType( entity.GetType() ).ConfigurationConnectionStringName;
			StoredProcedureDescriptor sd = GetDatabaseDescriptor( entity.GetType() ).StoredProcedureDescriptors.FindByEntityType( entity.GetType() );

			int start = System.Environment.TickCount;
			int opTime = 0;

			System.Diagnostics.Debug.WriteLine( "----->ExecuteStoredProcedure" );

            Database db = GetDatabase(configurationConnectionString);
			DbCommand cmd = db.GetStoredProcCommand( sd.Name );

			StoredProcedureParameterDescriptor pd;
			foreach ( object p in sd.ParameterDescriptors )
			{
				pd = (StoredProcedureParameterDescriptor)p;

				if ( pd.Direction == ParameterDirection.Input || pd.Direction == ParameterDirection.InputOutput )
				{
					for ( int i = 0; i < columnNamesAndValues.Length; i += 2 )
					{
						if ( columnNamesAndValues[i].ToString() == pd.EntityPropertyName )
						{
							db.AddInParameter( cmd, pd.Name, pd.DBType, columnNamesAndValues[ i + 1 ] );
							break;
						}
					}
				}
			}
			// Output parameters are added in a second pass, after all inputs, sized from the
			// descriptor.
			foreach ( object p in sd.ParameterDescriptors )
			{
				pd = (StoredProcedureParameterDescriptor)p;
				if ( pd.Direction == ParameterDirection.Output || pd.Direction == ParameterDirection.InputOutput )
					db.AddOutParameter( cmd, pd.Name, pd.DBType, pd.Size );
			}
			try
			{
				db.ExecuteNonQuery( cmd );
			}
			catch ( Exception ex )
			{
                HandleException(ex, "CslaDBA Exeption Policy");
				return;
			}
			// Keys are entity property names, not parameter names, so the resulting EntityDTO
			// lines up with the entity's properties. Input-only parameters are left out.
			Hashtable hashTable = new Hashtable();
			foreach ( object p in sd.ParameterDescriptors )
			{
				pd = (StoredProcedureParameterDescriptor)p;
				if ( pd.Direction == ParameterDirection.Output || pd.Direction == ParameterDirection.InputOutput )
					hashTable.Add( pd.EntityPropertyName, db.GetParameterValue( cmd, pd.Name ) );
			}
			entity.EntityData = new EntityDTO( hashTable );
			entity.SqlCommand = cmd.CommandText;

			opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

			System.Diagnostics.Debug.WriteLine( "ExecuteNonQuery operation time: " + opTime + " msec (" + sd.Name.ToUpper() + ")" );

			System.Diagnostics.Debug.WriteLine( "<-----ExecuteStoredProcedure" );
		}
        /// <summary>
        /// Runs a command, with no caching, and loads the first row of the first result table into
        /// a new EntityDTO on the entity. Any further rows are ignored. With no rows the entity
        /// keeps its previous data, and when the exception policy swallows a failure the entity is
        /// left untouched as well.
        /// </summary>
        private static void ExecuteEntityByDbCommand(IEntity entity, Database db, DbCommand cmd)
        {
            DataSet dataSet = null;
            IEntityDTO ed = null;

            int start = System.Environment.TickCount;

            int opTime = 0;

            System.Diagnostics.Debug.WriteLine("----->ExecuteStatement");
            
            try
            {
                dataSet = db.ExecuteDataSet(cmd);
            }
            catch (Exception ex)
            {
                HandleException(ex, "CslaDBA Exeption Policy");
                return;
            }
            // Reads Tables[0], so the command must produce at least one result set; the INSERT and
            // UPDATE builders end with a SELECT for this reason.
            if (dataSet.Tables[0].Rows.Count > 0)
            {
                ed = new EntityDTO(new Hashtable(dataSet.Tables[0].Columns.Count));
                Fill(ed, dataSet.Tables[0].Rows[0]);
                entity.EntityData = ed;
            }

            opTime = (System.Environment.TickCount - start) & int.MaxValue;

            System.Diagnostics.Debug.WriteLine("ExecuteDataSet operation time: " + opTime + " msec (" + cmd.CommandText + ")");

            System.Diagnostics.Debug.WriteLine("<-----ExecuteStatement");
        }
        /// <summary>
        /// Runs a prepared command for an entity set, caching the DataSet under the command text
        /// plus every parameter name and value, and fills the set from a copy. Both read paths of
        /// GetEntitySetBy come through here.
        /// </summary>
        private static void ExecuteEntitySetByDbCommand(IEntitySet entitySet, Database db, DbCommand cmd)
        {
            int start = System.Environment.TickCount;

            int opTime = 0;

            DataSet dataSet = null;

            // The cache key is the command text with the names and values of its parameters.
            string cacheKey = cmd.CommandText;
            // Each parameter appends ;name=value in collection order. For one parameter named Id
            // with value 5 the key is the text followed by ;Id=5, so the same text with other
            // values gets its own entry.
            foreach (DbParameter parameter in cmd.Parameters)
                cacheKey += ";" + parameter.ParameterName + "=" + parameter.Value;
            DataSet ds_MemoryCached = GetFromCache(cacheKey) as DataSet;
            if (ds_MemoryCached != null)
            {
                System.Diagnostics.Debug.WriteLine("----->ExecuteEntitySet");

                dataSet = ds_MemoryCached.Copy();

                opTime = (System.Environment.TickCount - start) & int.MaxValue;

                System.Diagnostics.Debug.WriteLine("DataSet copy operation time: " + opTime + " msec");
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("----->ExecuteEntitySet");

                try
                {
                    ds_MemoryCached = db.ExecuteDataSet(cmd);
                    // Set only on a database hit; a cache hit leaves the set's SqlCommand as it
                    // was.
                    entitySet.SqlCommand = cmd.CommandText;
                }
                catch (Exception ex)
                {
                    HandleException(ex, "CslaDBA Exeption Policy");
                    return;
                }

                opTime = (System.Environment.TickCount - start) & int.MaxValue;

                System.Diagnostics.Debug.WriteLine("ExecuteDataSet operation time: " + opTime + " msec (" + cmd.CommandText.ToUpper() + ")");

                AddToCache(cacheKey, ds_MemoryCached);

                int start2 = System.Environment.TickCount;
                dataSet = ds_MemoryCached.Copy();

                opTime = (System.Environment.TickCount - start2) & int.MaxValue;

                System.Diagnostics.Debug.WriteLine("DataSet copy operation time: " + opTime + " msec");
            }

            Fill(entitySet, dataSet);

            opTime = (System.Environment.TickCount - start) & int.MaxValue;

            System.Diagnostics.Debug.WriteLine("Total ExecuteEntitySet operation time: " + opTime + " msec");

            System.Diagnostics.Debug.WriteLine("<-----ExecuteEntitySet");
        }
		/// <summary>
		/// Fills the set from the fixed SQL stored for its entity type. Throws
		/// InvalidEntityTypeException when no SQL-command descriptor exists.
		/// </summary>
		public static void ExecuteEntitySetBySqlCommand(IEntitySet entitySet)
		{
            SqlCommandDescriptor sd = GetDatabaseDescriptor(entitySet.EntityType).SqlCommandDescriptors.FindByEntityType(entitySet.EntityType) as SqlCommandDescriptor;
			if ( sd == null )
				throw new InvalidEntityTypeException("Type '" + entitySet.EntityType.FullName + "' not found in Meta data store!");
			ExecuteEntitySetBySqlString( entitySet, sd.Sql, sd.ConfigurationConnectionStringName );
		}
		/// <summary>
		/// Paged form of the descriptor SQL: the statement is wrapped by the paging builder below,
		/// which also records the page number and size on the set.
		/// </summary>
		public static void ExecuteEntitySetBySqlCommand( IEntitySet entitySet, string orderByColumn, int pageNumber, int pageSize )
		{
            SqlCommandDescriptor sd = GetDatabaseDescriptor(entitySet.EntityType).SqlCommandDescriptors.FindByEntityType(entitySet.EntityType) as SqlCommandDescriptor;
			if ( sd == null )
				throw new InvalidEntityTypeException("Type '" + entitySet.EntityType.FullName + "' not found in Meta data store!");
            ExecuteEntitySetBySqlString(entitySet, sd.Sql, orderByColumn, pageNumber, pageSize, sd.ConfigurationConnectionStringName);
		}

		/// <summary>
		/// Runs a text query, caching its DataSet under the exact SQL string and filling the set
		/// from a copy. Two strings that differ only in spacing or case are cached separately.
		/// </summary>
		public static void ExecuteEntitySetBySqlString( IEntitySet entitySet, string sqlSelectString, string configurationConnectionString )
		{
			int start = System.Environment.TickCount;

			int opTime = 0;

			DataSet dataSet = null;

			DataSet ds_MemoryCached = GetFromCache( sqlSelectString ) as DataSet; 
			if ( ds_MemoryCached != null )
			{
				System.Diagnostics.Debug.WriteLine( "----->ExecuteEntitySet" );

				dataSet = ds_MemoryCached.Copy();

				opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

				System.Diagnostics.Debug.WriteLine( "DataSet copy operation time: " + opTime + " msec" );
			}
			else
			{
				System.Diagnostics.Debug.WriteLine( "----->ExecuteEntitySet" );
			    
                Database db;
				DbCommand cmd;
				try
				{
					db = GetDatabase( configurationConnectionString );
					// This command is only used to read back CommandText for the set; the query
					// itself runs through the CommandType.Text overload on the next line.
					cmd = db.GetSqlStringCommand( sqlSelectString );
					ds_MemoryCached = db.ExecuteDataSet( CommandType.Text, sqlSelectString );
					entitySet.SqlCommand = cmd.CommandText;
				}
				catch ( Exception ex )
				{
                    HandleException(ex, "CslaDBA Exeption Policy");
					return;
				}
				opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

				System.Diagnostics.Debug.WriteLine( "ExecuteDataSet operation time: " + opTime + " msec (" + sqlSelectString.ToUpper() + ")" );

				// The whole SQL text is the cache key, so every page and sort order of a paged
				// query has its own entry.
				AddToCache( sqlSelectString, ds_MemoryCached );

				int start2 = System.Environment.TickCount;
				dataSet = ds_MemoryCached.Copy();

				opTime = ( System.Environment.TickCount - start2 ) & int.MaxValue;

				System.Diagnostics.Debug.WriteLine( "DataSet copy operation time: " + opTime + " msec" );
			}

			Fill( entitySet, dataSet );

			opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

			System.Diagnostics.Debug.WriteLine( "Total ExecuteEntitySet operation time: " + opTime + " msec" );

			System.Diagnostics.Debug.WriteLine( "<-----ExecuteEntitySet" );
		}

		/// <summary>
		/// Pages an arbitrary SELECT with a SQL Server table variable that numbers the rows. The
		/// script declares the variable, inserts the query's rows in order, selects the total row
		/// count, then selects the rows of the requested page. Fill recognises that two-table
		/// result by the CslaDBA_RowCount column.
		/// </summary>
		public static void ExecuteEntitySetBySqlString( IEntitySet entitySet, string sqlCommand, string orderByColumn, int pageNumber, int pageSize, string configurationConnectionString )
		{
			// The column list and temp-table name come from the SQL-command descriptor's table
			// shape. The INSERT has no column list, so the query's columns must line up by
			// position with these columns while SQL Server fills the identity RowNumber itself.
			TableDescriptor tableDescriptor = GetDatabaseDescriptor( entitySet.EntityType ).SqlCommandDescriptors.FindByEntityType( entitySet.EntityType );

			Database db = GetDatabase( configurationConnectionString );
			DbCommand cmd = db.CreateConnection().CreateCommand();
			
			// Spaces are removed because the name becomes a T-SQL variable: table name Order Lines
			// gives @TempOrderLines.
			string tempTableName = "@Temp" + tableDescriptor.Name.Replace( " ", "" );
			string cmdTemp = "DECLARE " + tempTableName + " TABLE (RowNumber INT IDENTITY(1,1) NOT NULL, ";
			string cmdInsert = "INSERT INTO " + tempTableName + " " + sqlCommand;
			string cmdSelectNoRowNumber = string.Empty;

			for ( int i = 0; i < tableDescriptor.ColumnDescriptors.Count; i++ )
			{
				ColumnDescriptor cd = tableDescriptor.ColumnDescriptors[ i ];
				if ( i != 0 )
				{
					cmdSelectNoRowNumber += ", ";
					cmdTemp += ", ";
				}
				cmdSelectNoRowNumber += cd.DelimitedName;
				cmdTemp += cd.DelimitedName + " " + cd.SqlTypeDeclaration;
			}
			cmdTemp += ")";

            // The regex needs a literal space on each side. On a lowercased copy of the SQL,
            // SELECT * FROM T ORDER BY Name matches and no ORDER BY is appended. An ORDER BY that
            // starts a new line does not match, and a second one is appended.
            Regex regexObj = new Regex(" order\\s+by ");
            Match matchResult = regexObj.Match(sqlCommand.ToLower());
            if (!matchResult.Success)
			    cmdInsert += " ORDER BY " + DelimitIdentifier(orderByColumn);

			string cmdFinal = cmdTemp + ";" + cmdInsert + ";SELECT COUNT(RowNumber) AS CslaDBA_RowCount FROM " + tempTableName + ";";

			// Page numbers count from zero. With pageSize 10 and pageNumber 2 the bounds are 20
			// and 31, so rows numbered 21 to 30 are returned.
			int intLowerBound = ( pageSize * pageNumber);
			int intUpperBound = ( pageSize * ( pageNumber + 1 ) + 1);
			cmdFinal = cmdFinal + "SELECT " + cmdSelectNoRowNumber + " FROM " + tempTableName + " WHERE RowNumber > " + intLowerBound + " AND RowNumber < " + intUpperBound + " ORDER BY RowNumber";

			// Paging info is set only after the fill, so the set holds these values even when the
			// query failed and the policy swallowed the error.
			ExecuteEntitySetBySqlString( entitySet, cmdFinal, configurationConnectionString );
			entitySet.PageNumber = pageNumber;
			entitySet.PageSize = pageSize;
		}
		/// <summary>
		/// Loads the first row of a text query into the entity's existing EntityData, caching only
		/// the first result table under the SQL string. The entity must already have an EntityData
		/// object, since both branches below use it.
		/// </summary>
		private static void ExecuteEntityBySqlString( IEntity entity, string sqlSelectString, string configurationConnectionString )
		{
			int start = System.Environment.TickCount;

			int opTime = 0;

			DataTable dataTable = null;

			// A DataSet cached under the same string by ExecuteEntitySetBySqlString fails this
			// cast and counts as a miss; the DataTable then stored replaces it in the cache.
			DataTable dataTable_MemoryCached = GetFromCache( sqlSelectString ) as DataTable;
			if ( dataTable_MemoryCached != null )
			{
				System.Diagnostics.Debug.WriteLine( "----->ExecuteEntity" );

				dataTable = dataTable_MemoryCached.Copy();

				opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

				System.Diagnostics.Debug.WriteLine( "DataSet copy operation time: " + opTime + " msec" );
			}
			else
			{
				System.Diagnostics.Debug.WriteLine( "----->ExecuteEntity" );

                Database db;
				try
				{
					db = GetDatabase( configurationConnectionString );

					dataTable_MemoryCached = db.ExecuteDataSet( CommandType.Text, sqlSelectString ).Tables[0];
				}
				catch ( Exception ex )
				{
                    HandleException(ex, "CslaDBA Exeption Policy");
					return;
				}
				opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

				System.Diagnostics.Debug.WriteLine( "ExecuteDataSet operation time: " + opTime + " msec (" + sqlSelectString.ToUpper() + ")" );

				AddToCache( sqlSelectString, dataTable_MemoryCached );

				int start2 = System.Environment.TickCount;
				dataTable = dataTable_MemoryCached.Copy();

				opTime = ( System.Environment.TickCount - start2 ) & int.MaxValue;

				System.Diagnostics.Debug.WriteLine( "DataSet copy operation time: " + opTime + " msec" );
			}

			if ( dataTable.Rows.Count > 0 )
			{
				Fill( entity.EntityData, dataTable.Rows[0] );
			}
			else
			{
				// With no matching row, the current data dictionary is emptied so the entity no
				// longer shows values from an earlier load.
				entity.EntityData.DataDictionary.Clear();
			}
			entity.SqlCommand = sqlSelectString;
			opTime = ( System.Environment.TickCount - start ) & int.MaxValue;

			System.Diagnostics.Debug.WriteLine( "Total ExecuteEntity operation time: " + opTime + " msec" );

			System.Diagnostics.Debug.WriteLine( "<-----ExecuteEntity" );
		}

		/// <summary>
		/// Selects every described column of the entity type's table, filtered by equality on the
		/// given column-value pairs joined with AND, and hands the command to
		/// ExecuteEntitySetByDbCommand. Pairs whose value is null are dropped, so
		/// GetEntitySetBy(set, "CustomerId", 5, "Status", null) filters on CustomerId only, and
		/// all-null values return the whole table.
		/// </summary>
		public static void GetEntitySetBy( IEntitySet entitySet, params object[] idColumnNamesAndValues )
		{
			TableDescriptor tableDescriptor = GetDatabaseDescriptor( entitySet.EntityType ).TableDescriptors.FindByEntityType( entitySet.EntityType );
			if ( tableDescriptor == null )
				throw new InvalidEntityTypeException( "Type ' + testType.FullName + ' not found in DatabaseDescriptor!" );

			string configurationConnectionString = tableDescriptor.ConfigurationConnectionStringName;

			Database db = GetDatabase( configurationConnectionString );
            DbCommand cmd = db.CreateConnection().CreateCommand();

			string cmdSelect = "SELECT ";
			bool firstTime = true;
			foreach ( object cd in tableDescriptor.ColumnDescriptors )
			{
				if ( !firstTime )
					cmdSelect += ", ";
				cmdSelect += ( (ColumnDescriptor)cd ).DelimitedName;
				firstTime = false;
			}
			cmdSelect = cmdSelect + " FROM " + tableDescriptor.DelimitedFullName;

			// Values are bound as parameters named after each column's Name and typed with its
			// DbType; the names must match column names known to FindByName or the following
			// dereference throws.
			if ( idColumnNamesAndValues != null && idColumnNamesAndValues.Length > 0 )
			{
				string cmdWhere = " WHERE ";
				firstTime = true;
				for( int i = 0; i < idColumnNamesAndValues.Length; i += 2 )
				{
					if ( idColumnNamesAndValues[i+1] == null )
						continue;
					ColumnDescriptor cd = tableDescriptor.ColumnDescriptors.FindByName( idColumnNamesAndValues[i].ToString() );

					if ( !firstTime )
						cmdWhere += " AND ";

					cmdWhere = cmdWhere + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
					firstTime = false;

					db.AddInParameter( cmd, cd.Name, cd.DBType, idColumnNamesAndValues[ i + 1 ] );
				}
				// firstTime is still true only when every value was null, and then the WHERE
				// clause is left off.
				if ( !firstTime )
					cmdSelect += cmdWhere;
			}
			cmd.CommandText = cmdSelect; 
			ExecuteEntitySetByDbCommand( entitySet, db, cmd );
		}
		/// <summary>
		/// Paged form of GetEntitySetBy. The filtered table rows are copied, sorted by the given
		/// column, into a table variable with an identity RowNumber; then the total count and the
		/// rows of the page are selected. The bounds work as in the paged
		/// ExecuteEntitySetBySqlString: page 0 of size 10 gives rows 1 to 10.
		/// </summary>
		public static void GetEntitySetBy( IEntitySet entitySet, string orderByColumn, int pageNumber, int pageSize, params object[] idColumnNamesAndValues )
		{
			TableDescriptor tableDescriptor = GetDatabaseDescriptor( entitySet.EntityType ).TableDescriptors.FindByEntityType( entitySet.EntityType );
			if ( tableDescriptor == null )
				throw new InvalidEntityTypeException( "Type ' + testType.FullName + ' not found in DatabaseDescriptor!" );

			string configurationConnectionString = tableDescriptor.ConfigurationConnectionStringName;

			Database db = GetDatabase( configurationConnectionString );
			DbCommand cmd = db.CreateConnection().CreateCommand();

			string tempTableName = "@Temp" + tableDescriptor.Name.Replace( " ", "" );
			string cmdTemp = "DECLARE " + tempTableName + " TABLE (RowNumber INT IDENTITY(1,1) NOT NULL, ";
			string cmdInsert = "INSERT INTO " + tempTableName + " SELECT ";
			string cmdSelectNoRowNumber = string.Empty;
			bool firstTime = true;
			foreach ( object cd in tableDescriptor.ColumnDescriptors )
			{
				if ( !firstTime )
				{
					cmdSelectNoRowNumber += ", ";
					cmdInsert += ", ";
					cmdTemp += ", ";
				}
				cmdSelectNoRowNumber += ( (ColumnDescriptor)cd ).DelimitedName;
				cmdTemp = cmdTemp + ( (ColumnDescriptor)cd ).DelimitedName + " " + ( (ColumnDescriptor)cd ).SqlTypeDeclaration;
				cmdInsert += ( (ColumnDescriptor)cd ).DelimitedName;
				firstTime = false;
			}
			cmdTemp += ")";
			cmdInsert = cmdInsert + " FROM " + tableDescriptor.DelimitedFullName;

			if ( idColumnNamesAndValues != null && idColumnNamesAndValues.Length > 0 )
			{
				string cmdWhere = " WHERE ";
				firstTime = true;
				for( int i = 0; i < idColumnNamesAndValues.Length; i += 2 )
				{
					if ( idColumnNamesAndValues[i+1] == null )
						continue;
					ColumnDescriptor cd = tableDescriptor.ColumnDescriptors.FindByName( idColumnNamesAndValues[i].ToString() );

					if ( !firstTime )
						cmdWhere += " AND ";

					cmdWhere = cmdWhere + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
					firstTime = false;

					db.AddInParameter( cmd, cd.Name, cd.DBType, idColumnNamesAndValues[ i + 1 ] );
				}
				if ( !firstTime )
					cmdInsert += cmdWhere;
			}
			// The ORDER BY is always appended here, since this method writes the inner SELECT
			// itself; the sort column goes through DelimitIdentifier, so it must be a single
			// unqualified column name.
			cmdInsert = cmdInsert + " ORDER BY " + DelimitIdentifier( orderByColumn );

			string cmdFinal = cmdTemp + ";" + cmdInsert + ";SELECT COUNT(RowNumber) as CslaDBA_RowCount FROM " + tempTableName + ";";

			int intLowerBound = ( pageSize * pageNumber);
			int intUpperBound = ( pageSize * ( pageNumber + 1 ) + 1);
			cmdFinal = cmdFinal + "SELECT " + cmdSelectNoRowNumber + " FROM " + tempTableName + " WHERE RowNumber > " + intLowerBound + " AND RowNumber < " + intUpperBound + " ORDER BY RowNumber";

			cmd.CommandText = cmdFinal;
			ExecuteEntitySetByDbCommand( entitySet, db, cmd );
			entitySet.PageNumber = pageNumber;
			entitySet.PageSize = pageSize;
		}

		/// <summary>
		/// Loads one entity by equality on the given column-value pairs, built like GetEntitySetBy.
		/// If several rows match, only the first returned is loaded; if none match, the entity
		/// keeps its previous data.
		/// </summary>
		public static void GetEntityBy( IEntity entity, params object[] idColumnNamesAndValues )
		{
			TableDescriptor tableDescriptor = GetDatabaseDescriptor( entity.GetType() ).TableDescriptors.FindByEntityType( entity.GetType() );
			if ( tableDescriptor == null )
				throw new InvalidEntityTypeException( "Type ' + testType.FullName + ' not found in Meta data store!" );

			string configurationConnectionString = tableDescriptor.ConfigurationConnectionStringName;

			Database db = GetDatabase( configurationConnectionString );
			DbCommand cmd = db.CreateConnection().CreateCommand();

			string cmdSelect = "SELECT ";
			bool firstTime = true;
			foreach ( object cd in tableDescriptor.ColumnDescriptors )
			{
				if ( !firstTime )
					cmdSelect += ", ";
				cmdSelect += ( (ColumnDescriptor)cd ).DelimitedName;
				firstTime = false;
			}
			cmdSelect = cmdSelect + " FROM " + tableDescriptor.DelimitedFullName;

			if ( idColumnNamesAndValues != null && idColumnNamesAndValues.Length > 0 )
			{
				string cmdWhere = " WHERE ";
				firstTime = true;
				for( int i = 0; i < idColumnNamesAndValues.Length; i += 2 )
				{
					if ( idColumnNamesAndValues[i+1] == null )
						continue;
					ColumnDescriptor cd = tableDescriptor.ColumnDescriptors.FindByName( idColumnNamesAndValues[i].ToString() );

					if ( !firstTime )
						cmdWhere += " AND ";

					cmdWhere = cmdWhere + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
					firstTime = false;

					db.AddInParameter( cmd, cd.Name, cd.DBType, idColumnNamesAndValues[ i + 1 ] );
				}
				if ( !firstTime )
					cmdSelect += cmdWhere;
			}
			cmd.CommandText = cmdSelect; 
			ExecuteEntityByDbCommand( entity, db, cmd );
			// Records the command text even when no row was found or a failure was swallowed by
			// the exception policy.
			entity.SqlCommand = cmd.CommandText;
		}

		/// <summary>
		/// Activator.CreateInstance needs a public parameterless constructor on EntitySetType; the
		/// new set is then filled through the non-generic overload.
		/// </summary>
		public static EntitySetType GetEntitySetBy<EntitySetType>(params object[] idColumnNamesAndValues) where EntitySetType : IEntitySet
		{
			EntitySetType entitySet = Activator.CreateInstance<EntitySetType>();
			GetEntitySetBy( entitySet, idColumnNamesAndValues );
			return entitySet;
		}

		/// <summary>
		/// Creates the set as above and fills one zero-based page of it.
		/// </summary>
		public static EntitySetType GetEntitySetBy<EntitySetType>( string orderByColumn, int pageNumber, int pageSize, params object[] idColumnNamesAndValues ) where EntitySetType : IEntitySet
		{
			EntitySetType entitySet = Activator.CreateInstance<EntitySetType>();
			GetEntitySetBy( entitySet, orderByColumn, pageNumber, pageSize, idColumnNamesAndValues );
			return entitySet;
		}

		/// <summary>
		/// Creates the entity through its parameterless constructor; if no row matches, it is
		/// returned with whatever data that constructor gave it.
		/// </summary>
		public static EntityType GetEntityBy<EntityType>( params object[] idColumnNamesAndValues) where EntityType : IEntity
		{
			EntityType entity = Activator.CreateInstance<EntityType>();
			GetEntityBy( entity, idColumnNamesAndValues );
			return entity;
		}

		/// <summary>
		/// Fills the set with rows of its table that are referenced by at least one row of
		/// EntityTypeFrom's table through any foreign key from that table to it. It returns every
		/// referenced row, not those of one particular EntityTypeFrom instance. The SQL is run and
		/// cached as text by ExecuteEntitySetBySqlString.
		/// </summary>
		public static void GetFrom<EntityTypeFrom>( IEntitySet entitySet ) where EntityTypeFrom : IEntity
		{
			TableDescriptor tableDescriptorTo = GetDatabaseDescriptor( entitySet.EntityType ).TableDescriptors.FindByEntityType( entitySet.EntityType );
			if ( tableDescriptorTo == null )
				throw new InvalidEntityTypeException( "Type ' + entityBaseTypeTo.FullName + ' not found in Meta data store!" );

			TableDescriptor tableDescriptorFrom = GetDatabaseDescriptor( typeof( EntityTypeFrom ) ).TableDescriptors.FindByEntityType( typeof( EntityTypeFrom ) );
			if ( tableDescriptorFrom == null )
				throw new InvalidEntityTypeException( "Type ' + entityBaseTypeFrom.FullName + ' not found in Meta data store!" );

			//Build SQL
			string cmdSelect = "SELECT ";
			bool firstTime = true;
			foreach ( object cd in tableDescriptorTo.ColumnDescriptors )
			{
				if ( !firstTime )
					cmdSelect += ", ";
				cmdSelect += ( (ColumnDescriptor)cd ).DelimitedName;
				firstTime = false;
			}
			cmdSelect = cmdSelect + " FROM " + tableDescriptorTo.DelimitedFullName + " AS A WHERE EXISTS (SELECT ";

			string colNames = string.Empty;
			string cmdWhere = " WHERE ";
			firstTime = true;

			// Each entry groups the column pairs of one foreign key that points at the target
			// table. Columns of one key are joined with AND inside parentheses, and separate keys
			// are joined with OR.
			ForeignKeyDescriptorCollection fkdc = tableDescriptorFrom.ForeignKeyDescriptors.FilterByPimaryKeyTableName( tableDescriptorTo.Name );
			foreach ( KeyValuePair<string, Collection<ForeignKeyDescriptor>> pair in fkdc )
			{
				if ( !firstTime )
				{
					colNames += ",";
					cmdWhere += " OR (";
				}
				else
					cmdWhere += "(";

				bool firstTime2 = true;
				foreach ( ForeignKeyDescriptor fkd in pair.Value )
				{
					if ( !firstTime2 )
					{
						colNames += ",";
						cmdWhere += " AND ";
					}
					colNames = colNames + "B.[" + fkd.ForeignKeyColumn.Name + "]";
					cmdWhere = cmdWhere + "B.[" + fkd.ForeignKeyColumn.Name + "]=A.[" + fkd.RelatedPrimaryKeyColumn.Name + "]";
					firstTime2 = false;
				}
				firstTime = false;
                cmdWhere += ")";
			}
			// With Orders.CustomerId referencing Customers.Id the result reads SELECT columns FROM
			// [Customers] AS A WHERE EXISTS (SELECT B.[CustomerId] FROM [Orders] AS B WHERE
			// (B.[CustomerId]=A.[Id])).
			cmdSelect = cmdSelect + colNames + " FROM " + tableDescriptorFrom.DelimitedFullName + " AS B" + cmdWhere + ")";
			string configurationConnectionString = GetDatabaseDescriptor( entitySet.EntityType ).TableDescriptors.FindByEntityType( entitySet.EntityType ).ConfigurationConnectionStringName;

			ExecuteEntitySetBySqlString( entitySet, cmdSelect, configurationConnectionString );
		}
		/// <summary>
		/// Inserts the entity as a row and re-reads it in the same batch so database-filled values
		/// reach the entity through ExecuteEntityByDbCommand. Only columns with a non-null property
		/// value are inserted. If no column qualifies, nothing is executed and the entity is left
		/// unchanged.
		/// </summary>
		public static void InsertEntity( IEntity entity )
		{
			TableDescriptor tableDescriptor = GetDatabaseDescriptor( entity.GetType() ).TableDescriptors.FindByEntityType( entity.GetType() );
			if ( tableDescriptor == null )
				throw new InvalidEntityTypeException( "Type ' + testType.FullName + ' not found in Meta data store!" );

			string configurationConnectionString = tableDescriptor.ConfigurationConnectionStringName;

			string cmdInsert = "INSERT INTO " + tableDescriptor.DelimitedFullName + " ";
			string cmdColumns = "(";
			string cmdValues = ") VALUES(";
			string cmdSelect = "); SELECT * FROM " + tableDescriptor.DelimitedFullName;
			string cmdWhere = " WHERE ";
			bool firstPKColumn = true;
			bool firstColumn = true;

			Database db = GetDatabase( configurationConnectionString );
			DbCommand cmd = db.CreateConnection().CreateCommand();

			foreach ( ColumnDescriptor cd in tableDescriptor.ColumnDescriptors )
			{
				// Identity and timestamp columns are generated by SQL Server, so they are never
				// written.
				if ( cd.IsAutoIncrement || cd.IsTimestamp )
					continue;

				object value = GetPropertyValueFromObjectInstance( entity, cd.EntityPropertyName );
				if ( value == null )
					continue;

				if ( !firstColumn )
				{
					cmdColumns += ", ";
					cmdValues += ", ";
				}
				cmdColumns = cmdColumns + "[" + cd.Name + "]";
				cmdValues += db.BuildParameterName( cd.Name );

				// Primary key columns that were written also form the WHERE clause of the re-read
				// SELECT.
				if ( cd.IsPrimaryKey )
				{
					if ( !firstPKColumn )
						cmdWhere += " AND ";
					cmdWhere = cmdWhere + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
					firstPKColumn = false;
				}
				firstColumn = false;
				db.AddInParameter( cmd, cd.Name, cd.DBType, value );
			}
			if ( firstColumn )
				return;
			string cmdFinal = cmdInsert + cmdColumns + cmdValues + cmdSelect;
			if ( !firstPKColumn )
				cmdFinal += cmdWhere;

			// With an identity column, the re-read adds the new identity value. For table T with
			// identity Id and column Name the batch is INSERT INTO [T] ([Name]) VALUES(p); SELECT
			// * FROM [T] WHERE [Id]=SCOPE_IDENTITY(), where p is the provider's marker for Name.
			// An identity key is skipped above, so firstPKColumn stays true and WHERE is used.
			if ( tableDescriptor.HasAutoIncrement )
			{
				if ( firstPKColumn )
					cmdFinal = cmdFinal + " WHERE [" + tableDescriptor.AutoIncrementColumnDescriptors.Name + "]=SCOPE_IDENTITY()";
				else
					cmdFinal = cmdFinal + " AND [" + tableDescriptor.AutoIncrementColumnDescriptors.Name + "]=SCOPE_IDENTITY()";
			}

			cmd.CommandText = cmdFinal;
			ExecuteEntityByDbCommand( entity, db, cmd );
			entity.SqlCommand = cmd.CommandText;
		}
		/// <summary>
		/// Inserts a row holding only the columns the database cannot fill itself: not identity or
		/// timestamp, not nullable, and without a default. Missing values get a type default. The
		/// row is then re-read like InsertEntity. If every column is excluded, nothing runs.
		/// </summary>
		public static void CreateEntity( IEntity entity )
		{
			TableDescriptor tableDescriptor = GetDatabaseDescriptor( entity.GetType() ).TableDescriptors.FindByEntityType( entity.GetType() );
			if ( tableDescriptor == null )
				throw new InvalidEntityTypeException( "Type ' + testType.FullName + ' not found in Meta data store!" );

			string configurationConnectionString = tableDescriptor.ConfigurationConnectionStringName;

			string cmdInsert = "INSERT INTO " + tableDescriptor.DelimitedFullName + " ";
			string cmdColumns = "(";
			string cmdValues = ") VALUES(";
			string cmdSelect = "); SELECT * FROM " + tableDescriptor.DelimitedFullName;
			string cmdWhere = " WHERE ";

			Database db = GetDatabase( configurationConnectionString );
			DbCommand cmd = db.CreateConnection().CreateCommand();

			bool firstColumn = true;
			bool firstPKColumn = true;
			foreach ( ColumnDescriptor cd in tableDescriptor.ColumnDescriptors )
			{
				if ( cd.IsAutoIncrement || cd.IsTimestamp || cd.CanBeNull || cd.HasDefaultValue )
					continue;

				object value = GetPropertyValueFromObjectInstance( entity, cd.EntityPropertyName );
				// A null property value is replaced with TypeMapper.DefaultValue for the column's
				// DbType, so a required column always receives a value.
				if ( value == null )
                    value = TypeMapper.DefaultValue( cd.DBType );

				if ( !firstColumn )
				{
					cmdColumns += ", ";
					cmdValues += ", ";
				}
				cmdColumns = cmdColumns + "[" + cd.Name + "]";
				cmdValues += db.BuildParameterName( cd.Name );

				if ( cd.IsPrimaryKey )
				{
					if ( !firstPKColumn )
						cmdWhere += " AND ";
					cmdWhere = cmdWhere + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
					firstPKColumn = false;
				}
				firstColumn = false;
				db.AddInParameter( cmd, cd.Name, cd.DBType, value );
			}
			if ( firstColumn )
				return;
			string cmdFinal = cmdInsert + cmdColumns + cmdValues + cmdSelect;
			if ( !firstPKColumn )
				cmdFinal += cmdWhere;

			if ( tableDescriptor.HasAutoIncrement )
			{
				if ( firstPKColumn )
					cmdFinal = cmdFinal + " WHERE [" + tableDescriptor.AutoIncrementColumnDescriptors.Name + "]=SCOPE_IDENTITY()";
				else
					cmdFinal = cmdFinal + " AND [" + tableDescriptor.AutoIncrementColumnDescriptors.Name + "]=SCOPE_IDENTITY()";
			}

			cmd.CommandText = cmdFinal;
			ExecuteEntityByDbCommand( entity, db, cmd );
			entity.SqlCommand = cmd.CommandText;
		}
		/// <summary>
		/// Updates only the non-key columns whose value changed, matching the row on its key,
		/// timestamp and identity values, then re-reads the row by key into the entity. A changed
		/// primary key value turns the call into InsertEntity. Nothing runs when no column changed
		/// or no matching column has a value.
		/// </summary>
		public static void UpdateEntity( IEntity entity )
		{
			TableDescriptor tableDescriptor = GetDatabaseDescriptor( entity.GetType() ).TableDescriptors.FindByEntityType( entity.GetType() );
			if ( tableDescriptor == null )
				throw new InvalidEntityTypeException( "Type ' + testType.FullName + ' not found in Meta data store!" );

			string configurationConnectionString = tableDescriptor.ConfigurationConnectionStringName;

			string cmdUpdate = "UPDATE " + tableDescriptor.DelimitedFullName;
			string cmdSet = " SET ";
			string cmdWhere = " WHERE ";
			string cmdKeyWhere = " WHERE ";
			string cmdSelect = "; SELECT * FROM " + tableDescriptor.DelimitedFullName;

			Database db = GetDatabase( configurationConnectionString );
            DbCommand cmd = db.CreateConnection().CreateCommand();

			bool firstSetColumn = true;
			bool firstWHERE = true;
			bool firstKeyWHERE = true;
			foreach ( ColumnDescriptor cd in tableDescriptor.ColumnDescriptors )
			{
				// A null key value is skipped; a changed non-key column that is null is set to NULL.
				object value = GetPropertyValueFromObjectInstance( entity, cd.EntityPropertyName );
				// This check runs before the change check below, so an unchanged non-key column
				// that is null is still bound as DBNull, though it does not appear in SET.
				if ( value == null )
				{
					if ( cd.IsPrimaryKey || cd.IsTimestamp || cd.IsAutoIncrement )
						continue;
					value = DBNull.Value;
				}

				// The first changed primary key column met in descriptor order triggers
				// InsertEntity at once, discarding the parameters built so far for this update.
				if ( cd.IsPrimaryKey && entity.EntityData.HasValueChanged( cd.EntityPropertyName ) )
				{
					InsertEntity( entity );
					return;
				}

				// Including the timestamp in the WHERE clause means a row changed since it was
				// read matches nothing, so the update affects no row.
				if ( cd.IsPrimaryKey || cd.IsTimestamp || cd.IsAutoIncrement )
				{
					if ( !firstWHERE )
						cmdWhere += " AND ";
					cmdWhere = cmdWhere + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
					firstWHERE = false;
					if ( !cd.IsTimestamp )
					{
						if ( !firstKeyWHERE )
							cmdKeyWhere += " AND ";
						cmdKeyWhere = cmdKeyWhere + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
						firstKeyWHERE = false;
					}
				}
				else
				{
					// Unchanged columns are left out of SET and get no parameter.
					if ( !entity.EntityData.HasValueChanged( cd.EntityPropertyName ) )
					{
						continue;
					}
					if ( !firstSetColumn )
						cmdSet += ", ";
					cmdSet = cmdSet + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
					firstSetColumn = false;
				}
				// Every column in WHERE or SET gets one parameter named after the column, and the
				// re-read SELECT reuses those same parameters.
				db.AddInParameter( cmd, cd.Name, cd.DBType, value );
			}
			if ( firstSetColumn || firstWHERE )
				return;
			// The re-read returns the updated row by its key columns alone, since the update has
			// changed its timestamp.
			string cmdFinal = cmdUpdate + cmdSet + cmdWhere + cmdSelect + ( firstKeyWHERE ? cmdWhere : cmdKeyWhere );

			cmd.CommandText = cmdFinal;
			ExecuteEntityByDbCommand( entity, db, cmd );
			entity.SqlCommand = cmd.CommandText;
		}
		/// <summary>
		/// Deletes the entity's row by its non-null primary key values. If none of them has a
		/// value, every non-null property of the entity becomes an equality condition instead. If
		/// still nothing has a value, no command runs. The delete goes through ExecuteNonQuery and
		/// does not re-read or change the entity's data.
		/// </summary>
		public static void DeleteEntity( IEntity entity )
		{
			TableDescriptor tableDescriptor = GetDatabaseDescriptor( entity.GetType() ).TableDescriptors.FindByEntityType( entity.GetType() );
			if ( tableDescriptor == null )
				throw new InvalidEntityTypeException( "Type ' + testType.FullName + ' not found in Meta data store!" );

			string configurationConnectionString = tableDescriptor.ConfigurationConnectionStringName;

			string cmdDelete = "DELETE FROM " + tableDescriptor.DelimitedFullName;
			string cmdWhere = " WHERE";

			Database db = GetDatabase( configurationConnectionString );
            DbCommand cmd = db.CreateConnection().CreateCommand();

			bool firstWHERE = true;
			foreach ( object column in tableDescriptor.PrimaryKeyColumnDescriptors )
			{
				ColumnDescriptor cd = (ColumnDescriptor)column;
				object value = GetPropertyValueFromObjectInstance( entity, cd.EntityPropertyName );
				if ( value != null )
				{
					if ( !firstWHERE )
						cmdWhere += " AND ";
					cmdWhere = cmdWhere + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
					db.AddInParameter( cmd, cd.Name, cd.DBType, value );
					firstWHERE = false;
				}
			}
			if ( firstWHERE )
			{
				foreach ( object column in tableDescriptor.ColumnDescriptors )
				{
					ColumnDescriptor cd = (ColumnDescriptor)column;
					object value = GetPropertyValueFromObjectInstance( entity, cd.EntityPropertyName );
					if ( value != null )
					{
						if ( !firstWHERE )
							cmdWhere += " AND ";
						cmdWhere = cmdWhere + cd.DelimitedName + "=" + db.BuildParameterName( cd.Name );
						db.AddInParameter( cmd, cd.Name, cd.DBType, value );
						firstWHERE = false;
					}
				}
			}
			// Returning here avoids running a DELETE whose WHERE has no condition.
			if ( firstWHERE )
				return;

			string cmdFinal = cmdDelete + cmdWhere;
			cmd.CommandText = cmdFinal;
			ExecuteNonQuery( cmd, configurationConnectionString );
			entity.SqlCommand = cmd.CommandText;
		}
		/// <summary>
		/// Each entity is inserted by its own command. When the exception policy swallows a
		/// failure, the loop moves on to the next entity.
		/// </summary>
		public static void InsertEntitySet( IEntitySet entitySet )
		{
			foreach ( IEntity entity in entitySet )
				InsertEntity( entity );
		}
		/// <summary>
		/// Runs CreateEntity once per entity, with the same per-entity command and failure handling
		/// as InsertEntitySet.
		/// </summary>
		public static void CreateEntitySet( IEntitySet entitySet )
		{
			foreach ( IEntity entity in entitySet )
				CreateEntity( entity );
		}
		/// <summary>
		/// Runs UpdateEntity per entity; an entity whose key changed is inserted instead, as
		/// UpdateEntity decides.
		/// </summary>
		public static void UpdateEntitySet( IEntitySet entitySet )
		{
			foreach ( IEntity entity in entitySet )
				UpdateEntity( entity );
		}
		/// <summary>
		/// Runs DeleteEntity per entity; entities with no usable values are skipped by that method.
		/// </summary>
		public static void DeleteEntitySet( IEntitySet entitySet )
		{
			foreach ( IEntity entity in entitySet )
				DeleteEntity( entity );
		}

		/// <summary>
		/// Runs raw SQL and hands back the open reader; the caller owns it and should dispose it to
		/// release the connection. No caching or exception policy applies.
		/// </summary>
		public static IDataReader ExecuteReader( string commandText, string configurationConnectionString )
		{
			return GetDatabase( configurationConnectionString ).ExecuteReader( CommandType.Text, commandText );
		}

		/// <summary>
		/// Reads every column and row of one table; the name is quoted as a single identifier, so a
		/// schema-qualified name must not be passed.
		/// </summary>
		public static IDataReader GetAll( string tableName, string configurationConnectionString )
		{
			return GetDatabase( configurationConnectionString ).ExecuteReader( CommandType.Text, "select * from " + DelimitIdentifier( tableName ) );
		}

		/// <summary>
		/// Deletes rows of the named table matching every column-value pair, with parameters named
		/// p0, p2 and so on by pair index. Each value must be non-null, since its runtime type
		/// chooses the DbType, and at least one pair is needed to form the WHERE clause. No
		/// exception policy applies.
		/// </summary>
		public static object Delete( string tableName, string configurationConnectionString, params object[] idColumnNamesAndValues )
		{
			Database db = GetDatabase( configurationConnectionString );
			DbCommand cmd = db.CreateConnection().CreateCommand();

			string whereCondition = null;

			for ( int i = 0; i < idColumnNamesAndValues.Length; i += 2 )
			{
				// A second GetDatabase call returns the same cached Database as db, because the
				// name was stored on the first call.
				GetDatabase( configurationConnectionString ).AddInParameter( cmd, "p" + i, TypeMapper.MapCLRToDbType( idColumnNamesAndValues[i + 1].GetType() ), idColumnNamesAndValues[i + 1] );
				if ( i == 0 )
				{
					whereCondition = DelimitIdentifier( idColumnNamesAndValues[i].ToString() ) + "=" + db.BuildParameterName( "p" + i );
				}
				else
				{
					whereCondition = whereCondition + " AND " + DelimitIdentifier( idColumnNamesAndValues[i].ToString() ) + "=" + db.BuildParameterName( "p" + i );
				}
			}

			string strCommand = "delete " + DelimitIdentifier( tableName ) + " where " + whereCondition;
			cmd.CommandText = strCommand;
			// ExecuteScalar returns the first column of the first row of any result set, and a
			// plain DELETE produces none.
			object obReturn = db.ExecuteScalar(cmd );

			return obReturn;
		}
		/// <summary>
		/// Deletes the rows whose timestamp column equals the given bytes, bound as a Binary
		/// parameter; the ExecuteScalar result is ignored.
		/// </summary>
		public static void DeleteByTimestamp( string tableName, string configurationConnectionString, string timestampColumnName, byte[] timestampValue )
		{
			Database db = GetDatabase( configurationConnectionString );
			DbCommand cmd = db.GetSqlStringCommand( "delete " + DelimitIdentifier( tableName ) + " where " + DelimitIdentifier( timestampColumnName ) + " =" + db.BuildParameterName( "timestampValue" ) );
			db.AddInParameter( cmd, "timestampValue", DbType.Binary, timestampValue );
            db.ExecuteScalar( cmd );
		}

		/// <summary>
		/// Reads the column literally named timestamp from the first row matching all column-value
		/// pairs, returning null when no row matches. The pairs are bound like Delete's, so each
		/// value must be non-null and at least one pair is needed.
		/// </summary>
		public static byte[] GetLatestTimestamp( string tableName, string configurationConnectionString, params object[] idColumnNamesAndValues )
		{
			byte[] obReturn = null;

			string whereCondition = null;
			Database db = GetDatabase( configurationConnectionString );
			DbCommand cmd = db.CreateConnection().CreateCommand();
			for ( int i = 0; i < idColumnNamesAndValues.Length; i += 2 )
			{
				db.AddInParameter( cmd, "p" + i, TypeMapper.MapCLRToDbType( idColumnNamesAndValues[i + 1].GetType() ), idColumnNamesAndValues[i + 1] );
				if ( i == 0 )
				{
					whereCondition = DelimitIdentifier( idColumnNamesAndValues[i].ToString() ) + "=" + db.BuildParameterName( "p" + i );
				}
				else
				{
					whereCondition = whereCondition + " AND " + DelimitIdentifier( idColumnNamesAndValues[i].ToString() ) + "=" + db.BuildParameterName( "p" + i );
				}
			}

			string strCommand = "select timestamp from " + DelimitIdentifier( tableName ) + " where " + whereCondition;
			cmd.CommandText = strCommand;
			try
			{
				using ( IDataReader reader = db.ExecuteReader( cmd ) )
				{
					// The cast needs the column to hold binary data; a DBNull there throws
					// InvalidCastException, which is then handled below.
					if ( reader.Read() )
						obReturn = (byte[])reader[0];
				}
			}
			catch ( Exception ex )
			{
				 HandleException( ex, "CslaDBA Exeption Policy" );
				// Whatever the policy decides, the original exception is thrown afterwards, so a
				// failure always reaches the caller here.
				throw ex;
			}
            

			return obReturn;
		}
		/// <summary>
		/// True when the two timestamps differ byte for byte. If either argument is SqlBinary.Null
		/// the comparison yields SqlBoolean.Null, and reading Value then throws
		/// SqlNullValueException.
		/// </summary>
		public static bool HasChanged( System.Data.SqlTypes.SqlBinary timestamp1, System.Data.SqlTypes.SqlBinary timestamp2 )
		{
			return !System.Data.SqlTypes.SqlBinary.Equals( timestamp1, timestamp2 ).Value;
		}

		/// <summary>
		/// Loads a new entity by equality on the timestamp column, which must be among the table's
		/// column descriptors for FindByName to resolve it.
		/// </summary>
		public static EntityType GetByTimestamp<EntityType>( string timestampColumnName, byte[] timestampValue ) where EntityType : IEntity
		{
			return GetEntityBy<EntityType>( timestampColumnName, timestampValue );
		}
		/// <summary>
		/// Same lookup into an existing entity; with no matching row the entity keeps its previous
		/// data.
		/// </summary>
		public static void GetByTimestamp( IEntity entity, string timestampColumnName, byte[] timestampValue )
		{
			GetEntityBy( entity, timestampColumnName, timestampValue );
		}
	}
}
