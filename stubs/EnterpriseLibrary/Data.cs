// Stand-in for Microsoft Enterprise Library Data Access (Microsoft.Practices.EnterpriseLibrary.Data,
// .Data.Sql): a small working replacement that hands on to System.Data.SqlClient. The default
// database is named in the application's configuration:
//   <section name="dataConfiguration" type="Microsoft.Practices.EnterpriseLibrary.Data.DatabaseSettingsHandler, EnterpriseLibrary"/>
//   <dataConfiguration defaultDatabase="..."/>
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Transactions;
using System.Xml;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
	/// <summary>A database reached through one connection string and an ADO.NET provider.</summary>
	public abstract class Database
	{
		readonly DbProviderFactory _factory;

		protected Database(string connectionString, DbProviderFactory factory)
		{
			if (string.IsNullOrEmpty(connectionString))
				throw new ArgumentException("The connection string must not be empty", "connectionString");
			ConnectionString = connectionString;
			// A null factory is taken here and fails only at first use; Enterprise Library's
			// constructor throws ArgumentNullException for it.
			_factory = factory;
		}

		public string ConnectionString { get; private set; }

		/// <summary>A new, closed connection to this database.</summary>
		public virtual DbConnection CreateConnection()
		{
			DbConnection connection = _factory.CreateConnection();
			connection.ConnectionString = ConnectionString;
			return connection;
		}

		/// <summary>
		/// An empty query or procedure name is taken here and fails only when run; Enterprise
		/// Library throws ArgumentException at once.
		/// </summary>
		public DbCommand GetSqlStringCommand(string query) { return CreateCommand(CommandType.Text, query); }
		public DbCommand GetStoredProcCommand(string storedProcedureName) { return CreateCommand(CommandType.StoredProcedure, storedProcedureName); }

		DbCommand CreateCommand(CommandType commandType, string commandText)
		{
			DbCommand command = _factory.CreateCommand();
			command.CommandType = commandType;
			command.CommandText = commandText;
			return command;
		}

		public abstract string BuildParameterName(string name);

		public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
		{
			AddParameter(command, name, dbType, 0, ParameterDirection.Input, value);
		}

		public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
		{
			AddParameter(command, name, dbType, size, ParameterDirection.Output, DBNull.Value);
		}

		void AddParameter(DbCommand command, string name, DbType dbType, int size, ParameterDirection direction, object value)
		{
			DbParameter parameter = command.CreateParameter();
			parameter.ParameterName = BuildParameterName(name);
			parameter.DbType = dbType;
			if (size != 0)
				parameter.Size = size;
			parameter.Direction = direction;
			parameter.Value = value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}

		public object GetParameterValue(DbCommand command, string name)
		{
			return command.Parameters[BuildParameterName(name)].Value;
		}

		public DataSet ExecuteDataSet(CommandType commandType, string commandText)
		{
			return ExecuteDataSet(CreateCommand(commandType, commandText));
		}

		public virtual DataSet ExecuteDataSet(DbCommand command)
		{
			using (Open(command))
			{
				DbDataAdapter adapter = _factory.CreateDataAdapter();
				adapter.SelectCommand = command;
				DataSet dataSet = new DataSet();
				adapter.Fill(dataSet);
				return dataSet;
			}
		}

		/// <summary>The reader closes its connection when it is closed.</summary>
		public IDataReader ExecuteReader(CommandType commandType, string commandText)
		{
			return ExecuteReader(CreateCommand(commandType, commandText));
		}

		public virtual IDataReader ExecuteReader(DbCommand command)
		{
			IDisposable connection = Open(command);
			try
			{
				return command.ExecuteReader(connection == null ? CommandBehavior.Default : CommandBehavior.CloseConnection);
			}
			catch
			{
				if (connection != null)
					connection.Dispose();
				throw;
			}
		}

		public virtual int ExecuteNonQuery(DbCommand command)
		{
			using (Open(command))
				return command.ExecuteNonQuery();
		}

		public virtual object ExecuteScalar(DbCommand command)
		{
			using (Open(command))
				return command.ExecuteScalar();
		}

		/// <summary>Gives the command a new open connection of its own.</summary>
		static readonly Dictionary<string, DbConnection> TransactionConnections = new Dictionary<string, DbConnection>();

		/// <summary>
		/// Opens a connection for the command; the caller closes it. Inside a transaction scope all
		/// commands share one connection, which is closed when the transaction completes (null is
		/// returned then).
		/// </summary>
		IDisposable Open(DbCommand command)
		{
			Transaction transaction = Transaction.Current;
			if (transaction == null)
			{
				DbConnection connection = CreateConnection();
				connection.Open();
				command.Connection = connection;
				return connection;
			}
			string key = transaction.TransactionInformation.LocalIdentifier + ConnectionString;
			lock (TransactionConnections)
			{
				DbConnection connection;
				if (!TransactionConnections.TryGetValue(key, out connection))
				{
					connection = CreateConnection();
					connection.Open();
					TransactionConnections.Add(key, connection);
					transaction.TransactionCompleted += delegate
					{
						lock (TransactionConnections)
							TransactionConnections.Remove(key);
						connection.Dispose();
					};
				}
				command.Connection = connection;
			}
			return null;
		}
	}

	public static class DatabaseFactory
	{
		public static Database CreateDatabase()
		{
			string name = ConfigurationManager.GetSection("dataConfiguration") as string;
			if (string.IsNullOrEmpty(name))
				throw new ConfigurationErrorsException("No default database is configured (dataConfiguration defaultDatabase)");
			return CreateDatabase(name);
		}

		public static Database CreateDatabase(string name)
		{
			ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
			if (settings == null)
				throw new ConfigurationErrorsException("The connection string '" + name + "' is not configured");
			// Enterprise Library maps other providers to GenericDatabase or a provider-specific
			// class; this stub builds only SqlDatabase and rejects any other provider name.
			if (!string.IsNullOrEmpty(settings.ProviderName) && settings.ProviderName != "System.Data.SqlClient")
				throw new ConfigurationErrorsException("Provider '" + settings.ProviderName + "' is not supported");
			return new Sql.SqlDatabase(settings.ConnectionString);
		}
	}

	/// <summary>Reads the defaultDatabase attribute of the dataConfiguration section.</summary>
	public class DatabaseSettingsHandler : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			XmlAttribute attribute = section.Attributes["defaultDatabase"];
			return attribute == null ? null : attribute.Value;
		}
	}
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
	public class SqlDatabase : Database
	{
		public SqlDatabase(string connectionString) : base(connectionString, SqlClientFactory.Instance) { }

		public override string BuildParameterName(string name)
		{
			return name.StartsWith("@") ? name : "@" + name;
		}
	}
}
