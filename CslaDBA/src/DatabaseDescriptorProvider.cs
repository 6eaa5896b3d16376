/*
 * Reads SQL Server schema metadata into the project's descriptor model: tables and views with
 * their columns and primary keys, foreign-key relations, stored procedures with parameters and
 * result columns, and the result columns of the project's SQL commands. LoadTableDescriptors
 * drives the table path. It lists INFORMATION_SCHEMA.TABLES, calls LoadColumnDescriptors for each
 * entry and then LoadRelations, which records declared foreign keys, derives lookup relations for
 * views and builds the reverse index on referenced tables. Procedures and SQL commands have their
 * own entry points, and they resolve result columns against the table descriptors, so tables have
 * to be loaded first. Query failures go through HandleException, which either rethrows or lets the
 * caller return early, and progress goes to an optional BackgroundWorker as a percentage of rows
 * handled.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;
using System.Data.Odbc;

using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

using System.Text.RegularExpressions;

using System.ComponentModel;

using Csla;

namespace CslaDBA
{
  /// <summary>
  /// Holds only static members and no fields, so every call works from the DatabaseDescriptor it is
  /// given and opens its own connections from that descriptor's connection string.
  /// </summary>
  public class DatabaseDescriptorProvider
  {
    #region Load TableDescriptors and ColumnDescriptors

    /// <summary>
    /// Fills the table's columns from INFORMATION_SCHEMA.COLUMNS in column order, marks primary
    /// keys from a constraint query and takes auto-increment settings from project.DatabaseSet.
    /// Both queries filter on the bare table name, so the schema takes no part in the match.
    /// </summary>
    public static void LoadColumnDescriptors(DatabaseDescriptor project, TableDescriptor table)
    {
      // The columns, primary keys and relations are reloaded from scratch. A failing query returns
      // early and leaves the table with no columns.
      table.ColumnDescriptors.Clear();
      table.PrimaryKeyColumnDescriptors.Clear();
      table.ForeignKeyDescriptors.Clear();
      table.ReferencedByForeignKeyDescriptors.Clear();
      #region Load PrimaryKeys
      // Joins key usage to constraints so that only the table's PRIMARY KEY columns come back, in
      // key order. ORDINAL_POSITION here is the position inside the key, not the column's position
      // in the table.
      string pkqry = "select COLUMN_NAME, ORDINAL_POSITION " +
        "from INFORMATION_SCHEMA.KEY_COLUMN_USAGE " +
        "inner join INFORMATION_SCHEMA.TABLE_CONSTRAINTS " +
        "on INFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_NAME = INFORMATION_SCHEMA.KEY_COLUMN_USAGE.CONSTRAINT_NAME " +
        "where INFORMATION_SCHEMA.KEY_COLUMN_USAGE.TABLE_NAME=@TableName " +
        "and CONSTRAINT_TYPE='PRIMARY KEY' " +
        "order by ORDINAL_POSITION ";

      System.Data.DataSet primaryKeySet;
      Database db;
      try
      {
        // Each query builds its own SqlDatabase from the project's connection string, and a
        // failure is passed to HandleException, which either rethrows or returns.
        db = new SqlDatabase(project.ConnectionString);
        DbCommand pkCmd = db.GetSqlStringCommand(pkqry);
        db.AddInParameter(pkCmd, "@TableName", DbType.String, table.Name);
        primaryKeySet = db.ExecuteDataSet(pkCmd);
      }
      catch (Exception e)
      {
        HandleException(e, "Database Query Policy");
        return;
      }
      #endregion

      #region Load ColumnDescriptors
      string qry = "select COLUMN_NAME, IS_NULLABLE, DATA_TYPE, " +
                   "CHARACTER_MAXIMUM_LENGTH, COLUMN_DEFAULT, " +
                   "ORDINAL_POSITION from INFORMATION_SCHEMA.COLUMNS " +
                   "where TABLE_NAME=@TableName " +
                   "order by ORDINAL_POSITION";
      System.Data.DataSet colSet;
      try
      {
        db = new SqlDatabase(project.ConnectionString);
        DbCommand colCmd = db.GetSqlStringCommand(qry);
        db.AddInParameter(colCmd, "@TableName", DbType.String, table.Name);
        colSet = db.ExecuteDataSet(colCmd);
      }
      catch (Exception e)
      {
        HandleException(e, "Database Query Policy");
        return;
      }
      #endregion
      
      DatabaseSet dbSet;
      foreach (DataRow dr in colSet.Tables[0].Rows)
      {
        ColumnDescriptor colDescriptor = new ColumnDescriptor(table);
        colDescriptor.Name = (string)dr["COLUMN_NAME"];
        int intIndex;
        // A column name that is purely numeric, such as "2010", gets an "_" prefix so that it can
        // be used as a property name. The primary-key and auto-increment lookups below compare on
        // the column name.
        if (int.TryParse(colDescriptor.Name, out intIndex))
          colDescriptor.EntityPropertyName = "_" + colDescriptor.Name;
        // ORDINAL_POSITION is 1-based, so the first column gets Ordinal 0.
        colDescriptor.Ordinal = int.Parse(dr["ORDINAL_POSITION"].ToString()) - 1;
        if (dr["IS_NULLABLE"].ToString().ToLower() == "yes")
        {
          colDescriptor.CanBeNull = true;
        }
        else
        {
          colDescriptor.CanBeNull = false;
        }

        // The type name is lowercased before mapping, so the size suffixes and the timestamp test
        // below compare against lowercase names.
        colDescriptor.SqlTypeDeclaration = dr["DATA_TYPE"].ToString().ToLower();
        colDescriptor.DBType = TypeMapper.MapSqlTypeStringToDbType(colDescriptor.SqlTypeDeclaration);
        colDescriptor.Type = TypeMapper.MapSqlTypeStringToCLRNullableType(colDescriptor.SqlTypeDeclaration);
        // CHARACTER_MAXIMUM_LENGTH is NULL for types without a length, such as int, and those
        // columns keep the bare type name and no Size.
        if (!dr.IsNull("CHARACTER_MAXIMUM_LENGTH"))
        {
          colDescriptor.Size = (int)dr["CHARACTER_MAXIMUM_LENGTH"];
          // A maximum length of -1 means a MAX type. nvarchar, varchar, varbinary and binary become
          // "(max)". xml, ntext, image and text are left without a size. Every other type gets its
          // length, so "nvarchar" with 50 becomes "nvarchar(50)".
          if ((int)dr["CHARACTER_MAXIMUM_LENGTH"] == -1 &&
             (colDescriptor.SqlTypeDeclaration.ToLower() == "nvarchar" ||
             colDescriptor.SqlTypeDeclaration.ToLower() == "varchar" ||
             colDescriptor.SqlTypeDeclaration.ToLower() == "varbinary" ||
             colDescriptor.SqlTypeDeclaration.ToLower() == "binary"))
          {
            colDescriptor.SqlTypeDeclaration += "(max)";
          }
          else if ((int)dr["CHARACTER_MAXIMUM_LENGTH"] == -1 &&
             colDescriptor.SqlTypeDeclaration.ToLower() == "xml")
          {
          }
          else if (colDescriptor.SqlTypeDeclaration.ToLower() == "ntext" ||
                   colDescriptor.SqlTypeDeclaration.ToLower() == "image" ||
                   colDescriptor.SqlTypeDeclaration.ToLower() == "text")
          {
          }
          else
          {
            colDescriptor.SqlTypeDeclaration = colDescriptor.SqlTypeDeclaration + "(" + dr["CHARACTER_MAXIMUM_LENGTH"].ToString() + ")";
          }
        }

        // The test is on the exact text, so it holds only when no length was appended above. If a
        // table has several such columns, the last one ends up in TimestampColumnDescriptors.
        if (colDescriptor.SqlTypeDeclaration == "timestamp")
        {
          colDescriptor.IsTimestamp = true;
          table.TimestampColumnDescriptors = colDescriptor;
        }

        // COLUMN_DEFAULT is kept as the raw default expression text that SQL Server reports.
        if (!dr.IsNull("COLUMN_DEFAULT"))
        {
          colDescriptor.HasDefaultValue = true;
          colDescriptor.DefaultValue = dr["COLUMN_DEFAULT"].ToString();
        }

        // Auto-increment data comes from project.DatabaseSet, looked up by the table's FullName
        // and the column name, not from the INFORMATION_SCHEMA result. A missing table or column
        // leaves the column not auto-incrementing, and the last matching column becomes
        // AutoIncrementColumnDescriptors.
        dbSet = project.DatabaseSet;
        if (dbSet.Tables[table.FullName] != null && dbSet.Tables[table.FullName].Columns[colDescriptor.Name] != null &&
            dbSet.Tables[table.FullName].Columns[colDescriptor.Name].AutoIncrement)
        {
          colDescriptor.IsAutoIncrement = dbSet.Tables[table.FullName].Columns[colDescriptor.Name].AutoIncrement;
          colDescriptor.AutoIncrementStep = dbSet.Tables[table.FullName].Columns[colDescriptor.Name].AutoIncrementStep;
          colDescriptor.AutoIncrementSeed = dbSet.Tables[table.FullName].Columns[colDescriptor.Name].AutoIncrementSeed;
          table.AutoIncrementColumnDescriptors = colDescriptor;
        }
        table.ColumnDescriptors.Add(colDescriptor);
        // Each column is compared by name, case-sensitively, with every primary-key row.
        // PrimaryKeySequenzNumber keeps the 1-based key position, so in a key (OrderId, LineNo)
        // LineNo gets 2. PrimaryKeyColumnDescriptors fills in table column order, not key order.
        foreach (DataRow pkrow in primaryKeySet.Tables[0].Rows)
        {
          if (colDescriptor.Name == pkrow["COLUMN_NAME"].ToString())
          {
            colDescriptor.IsPrimaryKey = true;
            colDescriptor.PrimaryKeySequenzNumber = int.Parse(pkrow["ORDINAL_POSITION"].ToString());
            table.PrimaryKeyColumnDescriptors.Add(colDescriptor);
          }

        }
      }
    }

    /// <summary>
    /// Lists every table and view, reuses the descriptor with the same name or creates and adds
    /// one, reloads its columns and sets its kind. It loads relations once, after all tables have
    /// columns, because relation lookups need the column descriptors at both ends.
    /// </summary>
    public static void LoadTableDescriptors(DatabaseDescriptor project, System.ComponentModel.BackgroundWorker progress)
    {
      System.Data.DataSet tableSet;

      string qry = "SELECT TABLE_NAME, TABLE_SCHEMA, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME";
      try
      {
        Database db = new SqlDatabase(project.ConnectionString);
        tableSet = db.ExecuteDataSet(CommandType.Text, qry);
      }
      catch (Exception e)
      {
        HandleException(e, "Database Query Policy");
        return;
      }

      // Decimal arithmetic keeps the fraction before rounding. With 8 tables the third reports
      // 3/8*100 = 37.5, which Convert.ToInt32 rounds to the even 38. With no rows the loop never
      // runs, so the zero count is never divided by.
      decimal tablecount = (decimal)tableSet.Tables[0].Rows.Count;

      decimal tableloadingcounter = 0;
      foreach (System.Data.DataRow row in tableSet.Tables[0].Rows)
      {

        if (progress != null)
        {
          tableloadingcounter++;
          int intProgressPercent = Convert.ToInt32((tableloadingcounter / tablecount) * 100);
          string tableloadingstatus = "Loading table " + "\"" + row["TABLE_NAME"].ToString() + "\"";
          progress.ReportProgress(intProgressPercent, tableloadingstatus);
        }

        bool include = true;
        // Descriptors are matched by table name alone. An existing one keeps its settings and is
        // refreshed. A new one is bound to the project's DatabaseName as its connection string
        // name.
        TableDescriptor tableDescriptor = project.TableDescriptors.FindByName(row["TABLE_NAME"].ToString());
        if (tableDescriptor == null)
        {
          tableDescriptor = new TableDescriptor(row["TABLE_NAME"].ToString(), project);
          tableDescriptor.ConfigurationConnectionStringName = project.DatabaseName;
          project.TableDescriptors.Add(tableDescriptor);
        }
        else
        {
          include = true;
        }
          // SchemaName is overwritten on every load, and LoadColumnDescriptors clears and refills
          // the columns and key lists of a reused descriptor.
          tableDescriptor.SchemaName = row["table_schema"].ToString();
          LoadColumnDescriptors(project, tableDescriptor);
          // INFORMATION_SCHEMA reports 'BASE TABLE' or 'VIEW'. Views are also marked ReadOnly, and
          // any other value becomes Unknown.
          switch (row["table_type"].ToString().ToLower())
          {
            case "base table":
              tableDescriptor.TableType = TableDescriptor.TType.Table;
              break;
            case "view":
              tableDescriptor.TableType = TableDescriptor.TType.View;
              tableDescriptor.ReadOnly = true;
              break;
            default:
              tableDescriptor.TableType = TableDescriptor.TType.Unknown;
              break;
          }
        // include is true on both paths, so every listed table and view is put into the model.
        tableDescriptor.IncludeInModel = include;
      }
      // Runs after the loop because relations look up columns in both the referencing table and
      // the referenced table.
      LoadRelations(project, tableSet);
    }
    #endregion

    #region Load SqlCommandDescriptors
    /// <summary>
    /// Refreshes the result columns and lookup relations of each SQL command already in the
    /// project; it does not discover new commands. Progress uses the same decimal percentage as the
    /// table loader.
    /// </summary>
    public static void LoadSqlCommandDescriptors(DatabaseDescriptor project, BackgroundWorker bw)
    {
      decimal sqlcmdcount = (decimal)project.SqlCommandDescriptors.Count;

      decimal sqlcmdcounter = 0;

      foreach (SqlCommandDescriptor sqlcmd in project.SqlCommandDescriptors)
      {
        if (bw != null)
        {
          sqlcmdcounter++;
          int intProgressPercent = Convert.ToInt32((sqlcmdcounter / sqlcmdcount) * 100);
          string sqlcmdloadingstatus = "Loading SqlCmd " + "\"" + sqlcmd.Name + "\"";
          bw.ReportProgress(intProgressPercent, sqlcmdloadingstatus);
        }
        LoadSqlCommandReleations(project, sqlcmd);
      }
    }
    #endregion

    #region Load StoredProcedureDescriptors

    /// <summary>
    /// Lists SQL-bodied procedures, skips names with system prefixes and names already known, and
    /// adds each new procedure once its parameters and result schema have loaded.
    /// </summary>
    public static void LoadStoredProcedureDescriptors(DatabaseDescriptor project, BackgroundWorker bw)
    {
      // ROUTINE_DEFINITION in INFORMATION_SCHEMA.ROUTINES holds at most the first 4000 characters
      // of a procedure's text, and that is what ends up in sproc.Sql.
      string qry = "SELECT ROUTINE_DEFINITION, ROUTINE_NAME, ROUTINE_SCHEMA "
        + " FROM INFORMATION_SCHEMA.ROUTINES "
        + " WHERE (ROUTINE_BODY = 'SQL') AND (ROUTINE_TYPE = 'PROCEDURE')";

      Database db = new SqlDatabase(project.ConnectionString);
      System.Data.DataSet sprocSet = db.ExecuteDataSet(CommandType.Text, qry);

      decimal sproccount = (decimal)sprocSet.Tables[0].Rows.Count;
      decimal sprocloadingcounter = 0;
      string sprocname;
      foreach (DataRow row in sprocSet.Tables[0].Rows)
      {
          
        sprocname = row["ROUTINE_NAME"].ToString();
        // Progress is counted before the skip tests, so skipped procedures still advance the
        // percentage and the last row reports 100.
        if (bw != null)
        {
          sprocloadingcounter++;
          int intProgressPercent = Convert.ToInt32((sprocloadingcounter / sproccount) * 100);
          string sprocloadingstatus = "Loading stored procedure " + "\"" + sprocname + "\"";
          bw.ReportProgress(intProgressPercent, sprocloadingstatus);
        }
        // StartsWith is case-sensitive here, so sp_helpx and spOrders are skipped while Sp_Orders
        // is loaded.
        if (sprocname.StartsWith("sys") || sprocname.StartsWith("sp"))
          continue;
        // An existing descriptor with this name is left as it is, and nothing about it is
        // refreshed.
        if (project.StoredProcedureDescriptors.FindByName(sprocname) != null)
          continue;
        StoredProcedureDescriptor sproc = new StoredProcedureDescriptor(sprocname, project);
        sproc.SchemaName = row["ROUTINE_SCHEMA"].ToString();
        sproc.ConfigurationConnectionStringName = project.DatabaseName;
        //Text sproc source
        sproc.Sql = row["ROUTINE_DEFINITION"].ToString();
        // Load input parameters
        sproc.ParameterDescriptors = Load_sp_sproc_columns(sproc);
        // Load the ResultSchema
        if (LoadStoredProcedureResultSchema(project, sproc))
          project.StoredProcedureDescriptors.Add(sproc);
      }
    }

    /// <summary>
    /// This asks twice for the result schema of the procedure, without running it, with dummy
    /// arguments. Strings get " " and every other type gets 1. Output parameters are passed without
    /// a value. The SchemaOnly call gives the column count, and the KeyInfo call gives the base
    /// table and base column names. It returns false only when one of the calls throws and the
    /// policy does not rethrow. A procedure without a result set returns true, and its output and
    /// InputOutput parameters become its columns.
    /// </summary>
    public static bool LoadStoredProcedureResultSchema(DatabaseDescriptor project, StoredProcedureDescriptor sproc)
    {
      // t receives the KeyInfo schema table and recordcount the SchemaOnly column count. Both are
      // used after the connection has closed.
      System.Data.DataTable t = null;
      int recordcount = 0;
      using (var cnn = new System.Data.SqlClient.SqlConnection(project.ConnectionString))
      {
        // With CommandType.StoredProcedure the command text is the procedure name, taken here from
        // FullName.
        var cmd = new System.Data.SqlClient.SqlCommand(sproc.FullName, cnn);
        cmd.CommandType = CommandType.StoredProcedure;
        cnn.Open();

        // Parameter names get back the '@' that Load_sp_sproc_columns stripped, so a descriptor
        // named CustomerId is sent as @CustomerId. The cast requires every entry to be a
        // StoredProcedureParameterDescriptor.
        foreach (var param in sproc.ParameterDescriptors)
        {
          var p = (StoredProcedureParameterDescriptor)param;
          if (p.Direction == ParameterDirection.Output)
          {
            cmd.Parameters.Add(new SqlParameter("@" + p.Name, DBNull.Value) { DbType = p.DBType, Size = p.Size, Direction = ParameterDirection.Output });
            continue;
          }
          if (TypeMapper.MapDbTypeToCLRType(p.DBType) == typeof(string))
          {
            var prm = new SqlParameter("@" + p.Name, " ");
            cmd.Parameters.Add(prm);
          }
          else
          {
            var prm = new SqlParameter("@" + p.Name, 1);
            cmd.Parameters.Add(prm);
          }
        }

        System.Data.SqlClient.SqlDataReader reader = null;
        try
        {
          reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
        }
        catch (System.Exception ex)
        {
          HandleException(ex, "Database Query Policy");
          return false;
        }

        // GetSchemaTable returns null when the procedure produces no result set. recordcount then
        // stays 0, which sends the method to the parameter branch at the end.
        if (reader.GetSchemaTable() != null)
        {
          recordcount = reader.GetSchemaTable().Rows.Count;
          sproc.ReturnEntitySet = true;
        }

        reader.Close();

        // The KeyInfo call gets a second command with a freshly built parameter list, because a
        // SqlParameter cannot belong to two commands' parameter collections.
        cmd = new System.Data.SqlClient.SqlCommand(sproc.FullName, cnn);
        cmd.CommandType = CommandType.StoredProcedure;
        foreach (var param in sproc.ParameterDescriptors)
        {
          var p = (StoredProcedureParameterDescriptor)param;
          if (p.Direction == ParameterDirection.Output)
          {
            cmd.Parameters.Add(new SqlParameter("@" + p.Name, DBNull.Value) { DbType = p.DBType, Size = p.Size, Direction = ParameterDirection.Output });
            continue;
          }
          if (TypeMapper.MapDbTypeToCLRType(p.DBType) == typeof(string))
          {
            var prm = new SqlParameter("@" + p.Name, " ");
            cmd.Parameters.Add(prm);
          }
          else
          {
            var prm = new SqlParameter("@" + p.Name, 1);
            cmd.Parameters.Add(prm);
          }
        }
        try
        {
          reader = cmd.ExecuteReader(CommandBehavior.KeyInfo | CommandBehavior.SchemaOnly);
        }
        catch (System.Exception ex)
        {
          HandleException(ex, "Database Query Policy");
          return false;
        }

        t = reader.GetSchemaTable();
        // t stays usable after the using block because a schema table is a detached DataTable.
        cnn.Close();
      }

      if (recordcount != 0)
      {
        // KeyInfo can append hidden key columns after the visible ones. Only the first recordcount
        // rows, the count from the SchemaOnly call, become result columns.
        for (int i = 0; i < recordcount; i++)
        {
          DataRow row = t.Rows[i];
          string colname = row["ColumnName"].ToString();
          ColumnDescriptor colDescr = new ColumnDescriptor(sproc);
          colDescr.Name = colname;
          colDescr.Ordinal = int.Parse(row["ColumnOrdinal"].ToString());
          colDescr.Size = int.Parse(row["ColumnSize"].ToString());
          colDescr.CanBeNull = bool.Parse(row["AllowDBNull"].ToString());
          // DataType holds a System.Type. Its ToString gives a full name such as System.Int32,
          // which Type.GetType turns back into the type before it is made nullable.
          colDescr.Type = TypeMapper.MapCLRToCLRNullableType(Type.GetType(row["DataType"].ToString()));
          // When two result columns share a name, only the first is kept, and the later one gets
          // no foreign-key handling.
          if (sproc.ColumnDescriptors.FindByName(colDescr.Name) == null)
            sproc.ColumnDescriptors.Add(colDescr);
          else
            continue;

          string tablename = row["BaseTableName"].ToString();
          string basecolname = row["BaseColumnName"].ToString();

          // An empty BaseTableName means a computed or scalar column that has no base table.
          if (tablename == null || tablename == string.Empty || project.TableDescriptors.FindByName(tablename) == null)
          {
            // It's a scalar column or a column of a table outside the model
            continue;
          }

          // The base column comes from the table's descriptor, so LoadTableDescriptors has to run
          // before procedures are loaded.
          ColumnDescriptor c = project.TableDescriptors.FindByName(tablename).ColumnDescriptors.FindByName(basecolname);
          colDescr.BaseColumn = c;
          // This detection of foreignkeys is quite a hack
          // When one of the columns in the result is a PrimaryKey we assume the
          // user made a lookup and treat the field as a foreignkey
          ColumnDescriptor cpk = null;
          string relatedtablename = null;
          // A base primary-key column is treated as a lookup of that table. A base foreign-key
          // column relates to the key its foreign key points at, and relatedtablename then names
          // the table that owns that key.
          if (c.IsPrimaryKey)
          {
            colDescr.IsForeignKey = true;
            colDescr.RelatedPrimaryKeyColumn = c;
            cpk = c;
          }
          else if (c.IsForeignKey)
          {
            colDescr.IsForeignKey = true;
            colDescr.RelatedPrimaryKeyColumn = c.RelatedPrimaryKeyColumn;
            cpk = c.RelatedPrimaryKeyColumn;
            relatedtablename = c.RelatedPrimaryKeyColumn.Table.Name;
          }
          if (colDescr.IsForeignKey)
          {
            Collection<ForeignKeyDescriptor> descrcoll = null;
            // Relation keys are built from the procedure name and the target table name,
            // uppercased with spaces turned into underscores. Procedure 'Get Orders' reading
            // Customer's key gives '_CFK_GET_ORDERS->CUSTOMER'.
            string hackRelationName = "_CFK_" + sproc.Name.ToUpper().Replace(" ", "_") + "->";
            if (relatedtablename == null)
              hackRelationName += tablename.ToUpper().Replace(" ", "_");
            else
              hackRelationName += relatedtablename.ToUpper().Replace(" ", "_");

            bool addToCollection = true;
            bool needsNewCollection = false;
            // Every descriptor in an existing collection is checked. The same column with the same
            // key means the relation is already recorded. A different column pointing at the same
            // key column is a second lookup of that table and goes into a new collection, so two
            // result columns both taken from Customer.Id give '...->CUSTOMER' and
            // '...->CUSTOMER1'.
            if (sproc.ForeignKeyDescriptors.TryGetValue(hackRelationName, out descrcoll))
            {
              foreach (var descr in descrcoll)
              {
                // check if the foreignkey is already existing in the collection
                // we assume that it is allright if its neither an fk of this
                // procedure, nor a pk
                if (descr.ForeignKeyColumn != colDescr && descr.RelatedPrimaryKeyColumn == cpk)
                {
                  needsNewCollection = true;
                }
                else if (descr.ForeignKeyColumn == colDescr && descr.RelatedPrimaryKeyColumn == cpk)
                {
                  addToCollection = false;
                }
              }
            }
            else
            {
              descrcoll = new Collection<ForeignKeyDescriptor>();
              sproc.ForeignKeyDescriptors.Add(hackRelationName, descrcoll);
            }
            if (needsNewCollection)
            {
              var nwdescrcoll = new Collection<ForeignKeyDescriptor>();
              // The new descriptor gets key sequence 1, since the collection is still empty when
              // Count + 1 is read.
              nwdescrcoll.Add(new ForeignKeyDescriptor(colDescr, nwdescrcoll.Count + 1, cpk));
              int suffix = 1;
              // Tries suffixes 1, 2, 3 and so on until a key is free, so a third lookup of the
              // same table becomes '...->CUSTOMER2' when 'CUSTOMER1' exists.
              while (sproc.ForeignKeyDescriptors.ContainsKey(hackRelationName + suffix))
                suffix++;
              sproc.ForeignKeyDescriptors.Add(hackRelationName + suffix, nwdescrcoll);
            }
            else if (addToCollection)
              descrcoll.Add(new ForeignKeyDescriptor(colDescr, descrcoll.Count + 1, cpk));
          }
        }
        // Relation collections that do not cover the whole primary key of their target table are
        // dropped before the procedure is accepted.
        CheckForeignKeys(sproc);
        return true;
      }
      else //return params
      {
        // Load_sp_sproc_columns stores in/out parameters with the Output direction, so both kinds
        // of output parameter become columns here.
        foreach (StoredProcedureParameterDescriptor param in sproc.ParameterDescriptors)
        {
          if (param.Direction == ParameterDirection.Output || param.Direction == ParameterDirection.InputOutput)
          {
            var colDescr = new ColumnDescriptor(sproc);
            colDescr.Name = param.Name;
            colDescr.Size = param.Size;
            colDescr.Type = TypeMapper.MapCLRToCLRNullableType(param.Type);
            sproc.ColumnDescriptors.Add(colDescr);
          }
        }
        return true;
      }
    }
    #endregion

    #region load relations
    /// <summary>
    /// Delegates to the overload that reads all referential constraints in a single query, so
    /// relations cover the whole database at once.
    /// </summary>
    private static void LoadRelations(DatabaseDescriptor project, System.Data.DataSet tableSet)
    {
      LoadRelations(project);
    }

    /// <summary>
    /// Reads procedure parameters through the sp_sproc_columns system procedure, matched on the
    /// bare procedure name. The return-value row sets the procedure's return information instead of
    /// adding a parameter.
    /// </summary>
    private static StoredProcedureParameterDescriptorCollection Load_sp_sproc_columns(StoredProcedureDescriptor sproc)
    {
      StoredProcedureParameterDescriptorCollection coll = new StoredProcedureParameterDescriptorCollection();
      Database db = new SqlDatabase(sproc.DBDescriptor.ConnectionString);
      System.Data.Common.DbCommand cmd = db.CreateConnection().CreateCommand();
      cmd.CommandText = "sp_sproc_columns";
      cmd.CommandType = CommandType.StoredProcedure;
      db.AddInParameter(cmd, "@procedure_name", System.Data.DbType.String, sproc.Name);
      IDataReader reader = db.ExecuteReader(cmd);
      while (reader.Read())
      {
        StoredProcedureParameterDescriptor spParam = new StoredProcedureParameterDescriptor(sproc);
        // sp_sproc_columns reports names with their '@', which is cut off here: '@CustomerId'
        // becomes 'CustomerId'.
        string name = reader["COLUMN_NAME"].ToString().Substring(1);
        string TypeName = reader["TYPE_NAME"].ToString();
        string length = reader["LENGTH"].ToString();
        string nullable = reader["IS_NULLABLE"].ToString();
        string coltype = reader["COLUMN_TYPE"].ToString();
        string DefaultValue = reader["COLUMN_DEF"].ToString();
        int UParSubType = int.Parse(coltype);
        if (UParSubType == 5) // return Value for SqlServer
        {
          sproc.HasReturnValue = true;
          sproc.ReturnType = TypeMapper.MapSqlTypeStringToCLRType(TypeName);
          sproc.ReturnVarName = name;
        }
        else
        {
          spParam.Name = name;
          spParam.DBType = TypeMapper.MapSqlTypeStringToDbType(TypeName);
          spParam.Type = TypeMapper.MapDbTypeToCLRType(spParam.DBType);
          spParam.DefaultValue = DefaultValue;
          spParam.CanBeNull = (nullable.ToUpper() == "YES" ? true : false);
          // LENGTH is parsed only for DbTypes that TypeMapper reports as sized, and other
          // parameters keep the default Size.
          if (TypeMapper.HasSize(spParam.DBType))
            spParam.Size = int.Parse(length);
          // UParSubType 1 = IN 
          // UParSubType 4 = OUT
          // UParSubType 2 = IN OUT
          if (UParSubType == 4 || UParSubType == 2)
          {
            // In/out parameters are stored as Output, and the result-schema load then sends them
            // as DBNull output parameters without an input value.
            spParam.Direction = ParameterDirection.Output;
          }
          else
          {
            spParam.Direction = ParameterDirection.Input;
          }

          coll.Add(spParam);
        }
      }
      reader.Close();

      return coll;
    }

    private static void LoadRelations_sp_fkeys(DatabaseDescriptor project, System.Data.DataSet tableSet)
    {
      using (SqlConnection cnn = new System.Data.SqlClient.SqlConnection(project.ConnectionString))
      {
        cnn.Open();

        foreach (DataRow t in tableSet.Tables[0].Rows)
        {
          TableDescriptor table = project.TableDescriptors.FindByName(t["TABLE_NAME"].ToString());
          SqlCommand cmd = new SqlCommand();
          cmd.Connection = cnn;
          cmd.CommandType = CommandType.StoredProcedure;
          cmd.Parameters.Clear();
          cmd.CommandText = "sp_fkeys";
          SqlParameter param = new SqlParameter();
          param.ParameterName = "@fkTABLE_NAME";
          param.Value = table.Name;
          cmd.Parameters.Add(param);
          DataSet fkSet = new DataSet();
          SqlDataAdapter ad = new SqlDataAdapter();
          ad.SelectCommand = cmd;
          ad.Fill(fkSet);
          for (int i = 0; i < fkSet.Tables[0].Rows.Count; i++)
          {
            DataRow fkrow = fkSet.Tables[0].Rows[i];
            string fkname = fkrow["FK_NAME"].ToString(); ;
            Collection<ForeignKeyDescriptor> col = table.ForeignKeyDescriptors[fkname];
            if (col == null)
            {
              col = new Collection<ForeignKeyDescriptor>();
              table.ForeignKeyDescriptors.Add(fkname, col);
            }
            ColumnDescriptor fkcol = table.ColumnDescriptors.FindByName(fkrow["FKCOLUMN_NAME"].ToString()); ;
            int keySeq = int.Parse(fkrow["KEY_SEQ"].ToString());
            fkcol.IsForeignKey = true;

            TableDescriptor pkTable = project.TableDescriptors.FindByName(fkrow["PKTABLE_NAME"].ToString());
            ColumnDescriptor pkcol = pkTable.ColumnDescriptors.FindByName(fkrow["PKCOLUMN_NAME"].ToString()); ;
            fkcol.RelatedPrimaryKeyColumn = pkcol;
            ForeignKeyDescriptor descr = new ForeignKeyDescriptor(fkcol, keySeq, pkcol);
            col.Add(descr);

            Collection<ForeignKeyDescriptor> referencedByCol = pkTable.ReferencedByForeignKeyDescriptors[fkname];
            if (referencedByCol == null)
            {
              referencedByCol = new Collection<ForeignKeyDescriptor>();
              pkTable.ReferencedByForeignKeyDescriptors.Add(fkname, referencedByCol);
            }
            referencedByCol.Add(descr);
          }
          cmd.Dispose();
        }
        cnn.Close();
      }
    }

    private static void LoadRelations_sp_fk(DatabaseDescriptor project)
    {
    }

    /// <summary>
    /// Loads every declared foreign key in one query and groups the rows into one
    /// ForeignKeyDescriptor collection per constraint on the referencing table. It then adds view
    /// lookups and registers every relation on the referenced table.
    /// </summary>
    private static void LoadRelations(DatabaseDescriptor project)
    {
      // Each referencing column is paired with the column of the referenced unique or primary key
      // that has the same ORDINAL_POSITION. Ordering by constraint name and position keeps each
      // constraint's rows next to each other.
      string sql = "SELECT "
                     + "KCU1.CONSTRAINT_NAME AS 'FK_NAME', "
                     + "KCU1.TABLE_NAME AS 'FKTABLE_NAME', "
                     + "KCU1.COLUMN_NAME AS 'FKCOLUMN_NAME', "
                     + "KCU1.ORDINAL_POSITION AS 'FK_ORDINAL_POSITION', "
                     + "KCU2.TABLE_NAME AS 'PKTABLE_NAME', "
                     + "KCU2.CONSTRAINT_NAME AS 'PK_NAME', "
                     + "KCU2.COLUMN_NAME AS 'PKCOLUMN_NAME', "
                     + "KCU2.ORDINAL_POSITION AS 'PK_ORDINAL_POSITION' "
                   + "FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS RC "
                     + "JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU1 ON KCU1.CONSTRAINT_CATALOG = RC.CONSTRAINT_CATALOG "
                       + "AND KCU1.CONSTRAINT_SCHEMA = RC.CONSTRAINT_SCHEMA "
                       + "AND KCU1.CONSTRAINT_NAME = RC.CONSTRAINT_NAME "
                     + "JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU2 ON KCU2.CONSTRAINT_CATALOG = RC.UNIQUE_CONSTRAINT_CATALOG "
                       + "AND KCU2.CONSTRAINT_SCHEMA = RC.UNIQUE_CONSTRAINT_SCHEMA "
                       + "AND KCU2.CONSTRAINT_NAME = RC.UNIQUE_CONSTRAINT_NAME "
                       + "AND KCU2.ORDINAL_POSITION = KCU1.ORDINAL_POSITION"
                     + " ORDER BY KCU1.CONSTRAINT_NAME, KCU1.ORDINAL_POSITION";

      System.Data.DataSet fkSet = null;
      try
      {
        Database db = new SqlDatabase(project.ConnectionString);
        fkSet = db.ExecuteDataSet(CommandType.Text, sql);
      }
      catch (Exception e)
      {
        HandleException(e, "Database Query Policy");
        return;
      }

      int i;
      // i never changes. Each pass handles the first remaining row, the inner loop takes the rows
      // after it that belong to the same constraint, and all handled rows are removed, so the loop
      // ends when the table is empty. Rows FK_A(1), FK_A(2), FK_B(1): pass one takes FK_A(1),
      // removes FK_A(2) at index 1, stops at FK_B and removes row 0, and pass two handles FK_B.
      for (i = 0; i < fkSet.Tables[0].Rows.Count; i--,i++)
      {
        DataRow fkrow = fkSet.Tables[0].Rows[i];
        string fkName = fkrow["FK_NAME"].ToString();
        string fkTableName = fkrow["FKTABLE_NAME"].ToString();
        string fkColumnName = fkrow["FKCOLUMN_NAME"].ToString();
        string pkTableName = fkrow["PKTABLE_NAME"].ToString();
        string pkColumnName = fkrow["PKCOLUMN_NAME"].ToString();
        int keySeq = int.Parse(fkrow["FK_ORDINAL_POSITION"].ToString());

        // Both tables come from INFORMATION_SCHEMA.TABLES through LoadTableDescriptors, which has
        // loaded their columns before this runs.
        TableDescriptor fkTable = project.TableDescriptors.FindByName(fkTableName);
        ColumnDescriptor fkcol = fkTable.ColumnDescriptors.FindByName(fkColumnName);
        TableDescriptor pkTable = project.TableDescriptors.FindByName(pkTableName);
        ColumnDescriptor pkcol = pkTable.ColumnDescriptors.FindByName(pkColumnName);

        fkcol.IsForeignKey = true;
        fkcol.RelatedPrimaryKeyColumn = pkcol;
        Collection<ForeignKeyDescriptor> col = null;
        // The collection is created the first time a constraint is seen, and keySeq keeps the
        // 1-based position inside the key.
        if (!fkTable.ForeignKeyDescriptors.TryGetValue(fkName, out col))
        {
          col = new Collection<ForeignKeyDescriptor>();
          fkTable.ForeignKeyDescriptors.Add(fkName, col);
        }
        ForeignKeyDescriptor descr = new ForeignKeyDescriptor(fkcol, keySeq, pkcol);
        col.Add(descr);

        // q also stays at i + 1. Removing each handled row moves the constraint's next row into
        // that index, and the first row with another constraint name ends the group.
        for (int q = i + 1; q < fkSet.Tables[0].Rows.Count; q--,q++ )
        {
          DataRow fkrow1 = fkSet.Tables[0].Rows[q];
          string fkName1 = fkrow1["FK_NAME"].ToString();
          if (fkName1 != fkName)
          {
            break;
          }

          string fkTableName1 = fkrow1["FKTABLE_NAME"].ToString();
          string fkColumnName1 = fkrow1["FKCOLUMN_NAME"].ToString();
          string pkTableName1 = fkrow1["PKTABLE_NAME"].ToString();
          string pkColumnName1 = fkrow1["PKCOLUMN_NAME"].ToString();
          int keySeq1 = int.Parse(fkrow1["FK_ORDINAL_POSITION"].ToString());

          TableDescriptor fkTable1 = project.TableDescriptors.FindByName(fkTableName1);
          ColumnDescriptor fkcol1 = fkTable1.ColumnDescriptors.FindByName(fkColumnName1);
          TableDescriptor pkTable1 = project.TableDescriptors.FindByName(pkTableName1);
          ColumnDescriptor pkcol1 = pkTable1.ColumnDescriptors.FindByName(pkColumnName1);

          fkcol1.IsForeignKey = true;
          fkcol1.RelatedPrimaryKeyColumn = pkcol1;
          ForeignKeyDescriptor descr1 = new ForeignKeyDescriptor(fkcol1, keySeq1, pkcol1);
          col.Add(descr1);
          fkSet.Tables[0].Rows.RemoveAt(q);
        }
        fkSet.Tables[0].Rows.RemoveAt(i);
      }
      // View relations come after the table keys because they follow the IsForeignKey and
      // RelatedPrimaryKeyColumn of base columns.
      LoadViewRelations(project);

      // Registers each relation collection, as the same instance and under the same name, on the
      // table that owns the referenced key. The view relations just added are included, so a
      // view's lookup also shows on its base table. The first descriptor decides the target, and
      // ContainsKey keeps an existing entry.
      foreach (TableDescriptor tableDescriptor in project.TableDescriptors)
      {
        foreach (KeyValuePair <string, Collection<ForeignKeyDescriptor>> entry in tableDescriptor.ForeignKeyDescriptors)
        {
          if(!entry.Value[0].RelatedPrimaryKeyColumn.Table.ReferencedByForeignKeyDescriptors.ContainsKey(entry.Key))
            entry.Value[0].RelatedPrimaryKeyColumn.Table.ReferencedByForeignKeyDescriptors.Add(entry.Key, entry.Value);
        }
      }

    }

    /// <summary>
    /// Reads each view's definition, cuts it down to the SELECT statement, stores that in the
    /// view's Sql and derives lookup relations from it.
    /// </summary>
    private static void LoadViewRelations(DatabaseDescriptor project)
    {
      IDataReader viewSet = null;

      string qry = "SELECT TABLE_NAME, "+
        "VIEW_DEFINITION "+ 
        "FROM INFORMATION_SCHEMA.VIEWS";

      try
      {
        Database db = new SqlDatabase(project.ConnectionString);
        viewSet = db.ExecuteReader(CommandType.Text, qry);

      }
      catch (Exception e)
      {
        HandleException(e, "Database Query Policy");
        return;
      }

      while (viewSet.Read())
      {
        string viewname = viewSet["TABLE_NAME"].ToString();
        string viewDefinition = viewSet["VIEW_DEFINITION"].ToString();
        // The definition is searched in upper case. The first choice is whitespace, AS,
        // whitespace, SELECT, and failing that the first whitespace followed by SELECT.
        Regex regx = new Regex(@"\s+AS\s+SELECT");
        Match match = regx.Match(viewDefinition.ToUpper());
        if (!match.Success)
        {
          regx = new Regex(@"\s+SELECT");
          match = regx.Match(viewDefinition.ToUpper());
        }
        // The FormatException does not go through HandleException, so it leaves this method,
        // LoadRelations and LoadTableDescriptors.
        if (!match.Success)
          throw new FormatException("Syntax of database view definition unkonwn!");

        // The match ends with the six letters of SELECT, so stepping back 6 starts the text at
        // SELECT: 'CREATE VIEW V AS SELECT a FROM t' gives 'SELECT a FROM t'. The index found in
        // the uppercased copy is applied to the original text.
        string Sql = viewDefinition.Substring(match.Index + match.Length - 6);
        // Views are in TableDescriptors because INFORMATION_SCHEMA.TABLES lists them with type
        // VIEW.
        TableDescriptor table = project.TableDescriptors.FindByName(viewname);
        table.Sql = Sql;
        LoadViewCommandReleations(project, table, Sql);
      }
      viewSet.Close();
    }

    /// <summary>
    /// Runs the view's SELECT with KeyInfo to learn which table and column each result column comes
    /// from, and turns base primary-key or foreign-key columns into lookup relations on the view.
    /// Failures use the logging policy, which HandleException never rethrows, so such a view gets
    /// no relations.
    /// </summary>
    private static void LoadViewCommandReleations(DatabaseDescriptor project, TableDescriptor table, string sqlCommand)
    {
      IDataReader reader;
      try
      {
        Database db = new SqlDatabase(project.ConnectionString);
        System.Data.IDbCommand cmd = db.CreateConnection().CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sqlCommand;
        cmd.Connection.Open();
        // KeyInfo without SchemaOnly executes the query. CloseConnection closes the connection
        // opened above when the reader is closed.
        reader = cmd.ExecuteReader(CommandBehavior.KeyInfo | CommandBehavior.CloseConnection);
      }
      catch (Exception e)
      {
        HandleException(e, "CslaDBA Exception Logging Policy");
        return;
      }

      // The schema table is taken before Close and stays usable afterwards.
      DataTable t = reader.GetSchemaTable();
      reader.Close();
      foreach (DataRow row in t.Rows)
      {
        string colname = row["ColumnName"].ToString();
        string tablename = row["BaseTableName"].ToString();
        string basecolname = row["BaseColumnName"].ToString();
        string relatedtablename = null;
        ColumnDescriptor cpk = null;
        // Only result columns that match one of the view's column descriptors by name, and whose
        // base table is in the project, are considered.
        ColumnDescriptor colDescr = table.ColumnDescriptors.FindByName(colname);
        if (colDescr == null || tablename == string.Empty || project.TableDescriptors.FindByName(tablename) == null)
          continue; // Do not add columns from other tables
        ColumnDescriptor c = project.TableDescriptors.FindByName(tablename).ColumnDescriptors.FindByName(basecolname);
        if (c.IsPrimaryKey)
        {
          colDescr.IsForeignKey = true;
          colDescr.RelatedPrimaryKeyColumn = c;
          cpk = c;
        }
        else if (c.IsForeignKey)
        {
          colDescr.IsForeignKey = true;
          colDescr.RelatedPrimaryKeyColumn = c.RelatedPrimaryKeyColumn;
          cpk = c.RelatedPrimaryKeyColumn;
          relatedtablename = c.RelatedPrimaryKeyColumn.Table.Name;
        }
        if (colDescr.IsForeignKey)
        {
          Collection<ForeignKeyDescriptor> descrcoll = null;
          // Keys start with '_VFK_' and the view name and are built like the procedure keys, so
          // view 'Order View' reading Customer's key gives '_VFK_ORDER_VIEW->CUSTOMER'.
          string hackRelationName = "_VFK_" + table.Name.ToUpper().Replace(" ", "_") + "->";
          if (relatedtablename == null)
            hackRelationName += tablename.ToUpper().Replace(" ", "_");
          else
            hackRelationName += relatedtablename.ToUpper().Replace(" ", "_");

          bool addToCollection = true;
          bool needsNewCollection = false;
          if (table.ForeignKeyDescriptors.TryGetValue(hackRelationName, out descrcoll))
          {
            foreach (var descr in descrcoll)
            {
              // check if the foreignkey is already existing in the collection
              // we assume that it is allright if its neither an fk of this
              // procedure, nor a pk
              if (descr.ForeignKeyColumn != colDescr && descr.RelatedPrimaryKeyColumn == cpk)
              {
                needsNewCollection = true;
              }
              else if (descr.ForeignKeyColumn == colDescr && descr.RelatedPrimaryKeyColumn == cpk)
              {
                addToCollection = false;
              }
            }
          }
          else
          {
            descrcoll = new Collection<ForeignKeyDescriptor>();
            table.ForeignKeyDescriptors.Add(hackRelationName, descrcoll);
          }
          if (needsNewCollection)
          {
            var nwdescrcoll = new Collection<ForeignKeyDescriptor>();
            nwdescrcoll.Add(new ForeignKeyDescriptor(colDescr, nwdescrcoll.Count + 1, cpk));
            // A second lookup of the same target goes under the fixed suffix '1'.
            table.ForeignKeyDescriptors.Add(hackRelationName + "1", nwdescrcoll);
          }
          else if (addToCollection)
            descrcoll.Add(new ForeignKeyDescriptor(colDescr, descrcoll.Count + 1, cpk));
        }
      }
      // Relation collections of the view that do not match the full primary key of their target
      // are removed.
      CheckForeignKeys(table);
    }

    /// <summary>
    /// Fills an SQL command's result columns from its schema. Where a column maps to a table column
    /// in the project, it copies that column's SQL type and derives lookup relations. Every other
    /// column gets its type from the reported data type name.
    /// </summary>
    private static void LoadSqlCommandReleations(DatabaseDescriptor project, SqlCommandDescriptor sqlCmd)
    {
      // An unset connection string name falls back to the project's DatabaseName.
      if (sqlCmd.ConfigurationConnectionStringName == string.Empty || sqlCmd.ConfigurationConnectionStringName == null)
        sqlCmd.ConfigurationConnectionStringName = project.DatabaseName;

      IDataReader reader;
      try
      {
        Database db = new SqlDatabase(project.ConnectionString);
        System.Data.IDbCommand cmd = db.CreateConnection().CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sqlCmd.Sql;
        cmd.Connection.Open();
        // This SchemaOnly call supplies only the visible column count, which becomes the loop
        // bound below.
        reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly);
      }
      catch (Exception e)
      {
        HandleException(e, "Database Query Policy");
        return;
      }

      int recordcount = reader.GetSchemaTable().Rows.Count;

      try
      {
        Database db = new SqlDatabase(project.ConnectionString);
        System.Data.IDbCommand cmd = db.CreateConnection().CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sqlCmd.Sql;
        cmd.Connection.Open();
        // The KeyInfo call provides BaseTableName and BaseColumnName and may add hidden key
        // columns after the visible ones, which recordcount leaves out.
        reader = cmd.ExecuteReader(CommandBehavior.KeyInfo);
      }
      catch (Exception e)
      {
        HandleException(e, "Database Query Policy");
        return;
      }

      DataTable t = reader.GetSchemaTable();
      for (int i = 0; i < recordcount; i++)
      {
        DataRow row = t.Rows[i];
        string colname = row["ColumnName"].ToString();
        ColumnDescriptor colDescr = new ColumnDescriptor(sqlCmd);
        // The descriptor is added before its properties are set, and because it is the same object
        // the values below still land in the collection. A repeated column name keeps only the
        // first column.
        if (sqlCmd.ColumnDescriptors.FindByName(colname) == null)
          sqlCmd.ColumnDescriptors.Add(colDescr);
        else
          continue;
        // Every newly added column overwrites SchemaName, so the command ends with the base schema
        // of its last distinct column.
        sqlCmd.SchemaName = row["BaseSchemaName"].ToString();
        colDescr.Name = colname;
        colDescr.Ordinal = int.Parse(row["ColumnOrdinal"].ToString());
        colDescr.Size = int.Parse(row["ColumnSize"].ToString());
        colDescr.CanBeNull = bool.Parse(row["AllowDBNull"].ToString());
        colDescr.ReadOnly = bool.Parse(row["IsReadOnly"].ToString());
        colDescr.IsAutoIncrement = bool.Parse(row["IsAutoIncrement"].ToString());
        colDescr.Type = TypeMapper.MapCLRToCLRNullableType(Type.GetType(row["DataType"].ToString()));
        colDescr.DBType = TypeMapper.MapCLRToDbType(Type.GetType(row["DataType"].ToString()));
        bool colisUnique = bool.Parse(row["IsUnique"].ToString());
        bool colisKey = bool.Parse(row["IsKey"].ToString());
  
        string tablename = row["BaseTableName"].ToString();
        string basecolname = row["BaseColumnName"].ToString();

        // Only columns whose base table and base column both exist in the project get a
        // BaseColumn, a copied SQL type and relation handling. All other columns take the else
        // branch.
        if (tablename != string.Empty && basecolname != string.Empty && project.TableDescriptors.FindByName(tablename) != null && 
          project.TableDescriptors.FindByName(tablename).ColumnDescriptors.FindByName(basecolname) != null)
        {
          ColumnDescriptor c = project.TableDescriptors.FindByName(tablename).ColumnDescriptors.FindByName(basecolname);
          colDescr.BaseColumn = c;
          colDescr.SqlTypeDeclaration = c.SqlTypeDeclaration;

          // This detection of foreignkeys is quite a hack
          // When one of the columns in the result is a PrimaryKey we assume the
          // user made a lookup and treat the field as a foreignkey
          ColumnDescriptor cpk = null;
          string relatedtablename = null;
          if (c.IsPrimaryKey)
          {
            colDescr.IsForeignKey = true;
            colDescr.RelatedPrimaryKeyColumn = c;
            cpk = c;
          }
          else if (c.IsForeignKey)
          {
            colDescr.IsForeignKey = true;
            colDescr.RelatedPrimaryKeyColumn = c.RelatedPrimaryKeyColumn;
            cpk = c.RelatedPrimaryKeyColumn;
            relatedtablename = c.RelatedPrimaryKeyColumn.Table.Name;
          }
          if (colDescr.IsForeignKey)
          {

            Collection<ForeignKeyDescriptor> descrcoll = null;
            // Keys follow the procedure pattern with '_CFK_' and the command name, so a command
            // named 'Order List' reading Customer's key gives '_CFK_ORDER_LIST->CUSTOMER'.
            string hackRelationName = "_CFK_" + sqlCmd.Name.ToUpper().Replace(" ", "_") + "->";
            if (relatedtablename == null)
              hackRelationName += tablename.ToUpper().Replace(" ", "_");
            else
              hackRelationName += relatedtablename.ToUpper().Replace(" ", "_");
            
          bool addToCollection = true;
          bool needsNewCollection = false;
          if (sqlCmd.ForeignKeyDescriptors.TryGetValue(hackRelationName, out descrcoll))
          {
            foreach(var descr in descrcoll)
            {
              // check if the foreignkey is already existing in the collection
              // we assume that it is allright if its neither an fk of this
              // procedure, nor a pk
              if(descr.ForeignKeyColumn != colDescr && descr.RelatedPrimaryKeyColumn == cpk)
              {
                needsNewCollection = true;
              }
              else if (descr.ForeignKeyColumn == colDescr && descr.RelatedPrimaryKeyColumn == cpk)
              {
                addToCollection = false;
              }
            }
          }
          else
          {
            descrcoll = new Collection<ForeignKeyDescriptor>();
            sqlCmd.ForeignKeyDescriptors.Add(hackRelationName, descrcoll);
          }
          if (needsNewCollection)
          {
            var nwdescrcoll = new Collection<ForeignKeyDescriptor>();
            nwdescrcoll.Add(new ForeignKeyDescriptor(colDescr, nwdescrcoll.Count + 1, cpk));
            // As with views, a second lookup of the same target is stored under the fixed suffix
            // '1'.
            sqlCmd.ForeignKeyDescriptors.Add(hackRelationName + "1", nwdescrcoll);
          }
          else if (addToCollection)
            descrcoll.Add(new ForeignKeyDescriptor(colDescr, descrcoll.Count + 1, cpk));
        }
      }
      else
      {
        // DataTypeName is lowercased so that it compares with the lowercase type names below.
        colDescr.SqlTypeDeclaration = row["DataTypeName"].ToString().ToLower();
          // A size of 0, -1, 32767 or Int32.MaxValue is treated as unbounded. nvarchar, varchar
          // and varbinary get "(max)". The other types in that case get no size. Any other size is
          // appended to a type that carries one, so "varchar" with size 20 becomes "varchar(20)".
          if (colDescr.Size == 0 || colDescr.Size == -1 || colDescr.Size == Int16.MaxValue || colDescr.Size == int.MaxValue)
          {
            if (colDescr.SqlTypeDeclaration == "nvarchar" || colDescr.SqlTypeDeclaration == "varchar" || colDescr.SqlTypeDeclaration == "varbinary")
            {
              colDescr.SqlTypeDeclaration += "(max)";
            }
            else if (colDescr.SqlTypeDeclaration == "xml")
            {
            }
            else if (colDescr.SqlTypeDeclaration == "ntext" ||
                     colDescr.SqlTypeDeclaration == "image" ||
                     colDescr.SqlTypeDeclaration == "text")
            {
            }
          }
          else if (TypeMapper.HasSize(colDescr.DBType))
          {
            colDescr.SqlTypeDeclaration = colDescr.SqlTypeDeclaration + "(" + colDescr.Size.ToString() + ")";
          }
      }
      }
      // Relation collections that do not cover the whole primary key of their target table are
      // dropped from the command.
      CheckForeignKeys(sqlCmd);
    }

    /// <summary>
    /// Returning normally means the exception is swallowed and the caller returns early. The
    /// logging policy name is never passed on, so it never rethrows. Other policies go to
    /// Enterprise Library's ExceptionPolicy, whose result decides whether to throw. If the policy
    /// itself fails, the original exception is thrown.
    /// </summary>
    private static void HandleException(System.Exception ex, string policy)
    {
      System.Exception exceptionToReturn;
      bool rethrow = false;

      if (policy == "CslaDBA Exception Logging Policy")
      {
      }
      else
      {
        try
        {
          rethrow = ExceptionPolicy.HandleException(ex, policy, out exceptionToReturn);
        }
        catch
        {
          throw ex;
        }

        if (rethrow)
        {
          // When the policy asks for a rethrow but gives no replacement, or hands back its own
          // ExceptionHandlingException, the original exception is thrown. Otherwise the
          // replacement is thrown.
          if (exceptionToReturn == null ||
                  exceptionToReturn is ExceptionHandlingException)
          {
            throw ex;
          }

          throw exceptionToReturn;
        }
      }
    }

    /// <summary>
    /// Keeps a relation collection only if it has as many descriptors as the target table has
    /// primary-key columns, and every key column's EntityPropertyName matches some descriptor's
    /// related column. For a target keyed on (OrderId, LineNo), a collection with one descriptor to
    /// OrderId is removed because 1 differs from 2. Keys are gathered first and removed after the
    /// loop, so the collection is not changed while it is enumerated.
    /// </summary>
    private static void CheckForeignKeys(TableDescriptor table)
    {
      var toRemove = new Collection<string>();
      foreach (KeyValuePair<string, Collection<ForeignKeyDescriptor>> entry in table.ForeignKeyDescriptors)
      {
        bool found = false;
        var descrcoll = entry.Value;
        // The target table is taken from the first descriptor, and every collection built in this
        // class holds at least one descriptor.
        TableDescriptor rtable = descrcoll[0].RelatedPrimaryKeyColumn.Table;
        if (rtable.PrimaryKeyColumnDescriptors.Count == descrcoll.Count)
        {
          foreach (ColumnDescriptor pk in rtable.PrimaryKeyColumnDescriptors)
          {
            foreach (ForeignKeyDescriptor fk in descrcoll)
            {
              // found is set again for each primary-key column, so one key column without a match
              // stops the check and marks the collection for removal.
              if (fk.RelatedPrimaryKeyColumn.EntityPropertyName == pk.EntityPropertyName)
              {
                found = true;
                break;
              }
              else
                found = false;
            }
            if (!found)
              break;
          }
        }
        if (!found)
          toRemove.Add(entry.Key);
      }
      foreach (var remove in toRemove)
      {
        table.ForeignKeyDescriptors.Remove(remove);
      }
    }
    #endregion
  }
}
