/*
 * Holds the settings for generating a domain model from one database: connection string, output
 * folder and file type, root namespace, language provider, and the table, stored procedure and SQL
 * command descriptors. Each setter that calls NotifyPropertyChanged marks the descriptor dirty.
 * IsDirty then cascades into the table descriptors, which push it back up, so a change in one
 * place flags the whole tree. Save and the two Load overloads persist the object with
 * BinaryFormatter; the provider, the DatabaseSet and event subscribers are not serialized, and the
 * first two are rebuilt lazily after loading. Process walks tables, SQL commands and stored
 * procedures with a visitor in a fixed order.
 */
using System;
using System.IO;
using System.CodeDom.Compiler;
using System.Runtime.Serialization.Formatters.Binary;
using System.ComponentModel;
using System.Collections.Specialized;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

namespace CslaDBA
{
	/// <summary>
	/// DatabaseDescriptor contains configuration data for the 
	/// domain model generation
	/// </summary>
	[Serializable]
	public class DatabaseDescriptor: INotifyPropertyChanged
	{
		private StringCollection _importedNamespaceCollection = new StringCollection();
		private Type _providerType;
		private string _fileType;
		private string _connectionString;
		private string _fileName;
		private string _folderPath;
		private string _XMLSchemaFilename;
		/// <summary>
		/// Not serialized; after a load the Provider getter recreates it from _providerType, which
		/// is serialized.
		/// </summary>
		[field:NonSerializedAttribute]private CodeDomProvider _provider;
		private string _rootNamespace;
		/// <summary>
		/// Not serialized; the DatabaseSet getter refills it from the connection string on first
		/// access after a load.
		/// </summary>
		[field:NonSerializedAttribute]
		private DatabaseSet _databaseSet;
		private string _name;
		private TableDescriptor.EntitySetBaseClassType _entitySetDefaultType = TableDescriptor.EntitySetBaseClassType.BusinessEntitySet;		
		private bool _hasPropertyChangeEvents = false;
		private bool _isDirty = false;
		private string _databaseName;
		private TableDescriptorCollection _tableDescriptors = new TableDescriptorCollection();
		private StoredProcedureDescriptorCollection _sprocs = new StoredProcedureDescriptorCollection();
		private TableDescriptorCollection _sqlCmds = new TableDescriptorCollection();
		private bool _isCSLA = true;
		private bool _includeAllTables = true;

		[Browsable(false)]
		public string FileType
		{
			set{
				_fileType = value;
				NotifyPropertyChanged("FileType");
			}
			get
			{ 
				return _fileType;
			}
		}

		public string ConnectionString
		{
			set{
				_connectionString = value;
				NotifyPropertyChanged("ConnectionString");
			}
			get
			{ 
				return _connectionString;
			}
		}

		public StringCollection ImportedNamespaceCollection
		{
			// Reading an empty collection adds "CslaDBA" to it, so readers always see at least one
			// import; this addition neither raises PropertyChanged nor marks the descriptor dirty.
			get
			{ 
				if(_importedNamespaceCollection.Count == 0) 
					_importedNamespaceCollection.Add("CslaDBA");	
				return _importedNamespaceCollection;
			}
			set 
			{
				_importedNamespaceCollection = value;
			}
		}

		[Browsable(false)]
		public string FileName
		{
			// The value is split: only the file name part is stored here, and the directory goes
			// through the FolderPath setter. For example, "out\Shop.orm" stores "Shop.orm" and
			// makes FolderPath the full path of "out", provided that directory exists. If FileInfo
			// rejects the value and the policy resumes, nothing changes and no notification is
			// raised.
			set
			{
				FileInfo fInfo = null;
				try
				{
					fInfo = new FileInfo(value);
				}
				catch(Exception ex)
				{
					HandleException(ex, "CslaDBA Handle And Resume Policy");
					return;
				}
				_fileName = fInfo.Name;
				FolderPath = fInfo.DirectoryName;
				
				NotifyPropertyChanged("FileName");
			}
			get{return _fileName;}
		}

		public string FolderPath
		{
			// Returns string.Empty instead of null so Path.Combine in Save still works; an empty
			// folder makes the file land relative to the current directory.
			get
			{
				if(_folderPath == null)
					return string.Empty;
				else
					return _folderPath;
			}
			// Only existing directories are accepted. A missing one becomes a
			// DirectoryNotFoundException handed to the exception policy, and if that resumes, the
			// previous folder is kept. Accepted values are stored as the full path.
			set
			{
				DirectoryInfo dir =  null;
				try
				{
					dir = new DirectoryInfo(value);
					if(!dir.Exists) throw new DirectoryNotFoundException("Directory '" + value + "' dose not exist!");
				}
				catch(Exception ex)
				{
					HandleException(ex, "CslaDBA Handle And Resume Policy");
					return;
				}
				_folderPath = dir.FullName;
				NotifyPropertyChanged("FolderPath");
			}
		}

		[Browsable(false)]
		public string XMLSchemaFilename
		{
			set
			{
				_XMLSchemaFilename = value;
				NotifyPropertyChanged("XMLSchemaFilename");
			}
			get
			{ 
				return _XMLSchemaFilename;
			}
		}

		public TableDescriptor.EntitySetBaseClassType EntitySetDefaultBaseClass
		{
			set
			{
				// Only an actual change is pushed down, and only to descriptors of type Table;
				// views, commands and stored procedures keep their own base class. The
				// notification below fires even when the value is unchanged.
				if(_entitySetDefaultType != value)
				{
					foreach(TableDescriptor table in TableDescriptors)
					{
						if(table.TableType == TableDescriptor.TType.Table)
							table.EntitySetBaseClass = value;
					}
				}
				_entitySetDefaultType = value;
				NotifyPropertyChanged("EntitySetDefaultBaseClass");
			}
			get{return _entitySetDefaultType;}
		}


		// Dirty flag	
		public bool IsDirty
		{
			get
			{return _isDirty;}
			// Each table is touched only when its flag differs. The table's setter calls back here
			// only when this flag differs, and since _isDirty is already assigned above, the
			// recursion stops after one round trip.
			set
			{
				_isDirty = value;
				foreach(TableDescriptor table in TableDescriptors)
					if(table.IsDirty != value)
						table.IsDirty = value;
			}
		}

		public CodeDomProvider Provider
		{
			get
			{
				// _provider is lost on deserialization, so it is recreated from the saved Type
				// through its parameterless constructor; when neither is set, null is returned.
				if(_provider == null && _providerType != null)
					_provider = (CodeDomProvider) Activator.CreateInstance(_providerType);
				
				return _provider;
			}
			set
			{
				_provider = value;
				NotifyPropertyChanged("Provider");
			}
		}

		public string RootNamespace
		{
			set{
				_rootNamespace = value;
				NotifyPropertyChanged("RootNamespace");
			}
			get
			{ 
				return _rootNamespace;
			}
		}

		public TableDescriptorCollection TableDescriptors
		{
			set{
				_tableDescriptors = value;
				NotifyPropertyChanged("TableDescriptors");
			}
			get
			{ 
				return _tableDescriptors;
			}
		}

		public StoredProcedureDescriptorCollection StoredProcedureDescriptors
		{
			set{
				_sprocs = value;
				NotifyPropertyChanged("StoredProcedureDescriptors");
			}
			get
			{ 
				return _sprocs;
			}
		}

		public TableDescriptorCollection SqlCommandDescriptors
		{
			set{
				_sqlCmds = value;
				NotifyPropertyChanged("SqlCommandDescriptors");
			}
			get
			{ 
				return _sqlCmds;
			}
		}

		// database descriptors set
		[Browsable(false)]
		public DatabaseSet DatabaseSet
		{
			// Built lazily with count 0 when missing, as after Load; CreateDatabaseSet goes
			// through the setter, so this first read also marks the descriptor dirty.
			get
			{
				if(_databaseSet == null)
					CreateDatabaseSet(0);
				return _databaseSet;
			}
			set{
				_databaseSet = value;
				NotifyPropertyChanged("DatabaseSet");
			}
		}

		public string Name
		{
			get
			{
				if(_name != null)
				{
					return _name;
				}
				else
				{
					// Segments are compared trimmed and lower-cased, so "Data Source=srv; Initial
					// Catalog=Shop" yields "Shop" from the second segment, taken as the text after
					// its first '='. An explicit _name wins over this, and with no matching
					// segment the result is "Unknown".
					foreach(string ep in _connectionString.Split(';'))
					{
						if(ep.Trim().ToLower().StartsWith("initial catalog")
							|| ep.Trim().ToLower().StartsWith("database"))
						{
							return ep.Substring(ep.IndexOf("=") +1);
						}
					}
					return "Unknown";
				}
			}
			set
			{
				_name = value; 
				NotifyPropertyChanged("Name");
			}
		}

		public bool IsCSLA
		{
			set
			{
				_isCSLA = value;
				NotifyPropertyChanged("IsCSLA");
			}
			get
			{
				return _isCSLA;
			}
		}

		public bool HasPropertyChangeEvents
		{
			get
			{ 
				return _hasPropertyChangeEvents;
			}
			set
			{
				_hasPropertyChangeEvents = value;
				NotifyPropertyChanged("HasPropertyChangeEvents");
			}
		}

		/// <summary>
		/// Unlike the other setters, this one raises no event and leaves IsDirty unchanged.
		/// </summary>
		public string DatabaseName
		{
			get
			{ 
				return _databaseName;
			}
			set
			{
				_databaseName = value;
			}
		}

		#region ctors
		public DatabaseDescriptor()
		{
		}

		/// <summary>
		/// The setters used here raise notifications, so a freshly built descriptor starts dirty. A
		/// file type ending in ".cs" gets a C# provider and ".vb" a Visual Basic one; any other
		/// ending throws NotImplementedException. The provider's type is recorded so it can be
		/// recreated after deserialization, and the DatabaseSet is then filled with the given
		/// count.
		/// </summary>
		public DatabaseDescriptor (string connectString, string databaseName, string folderPath, string filetype, string nameSpace, int count)
		{
			_connectionString = connectString;

			FileType = filetype;

			FolderPath = folderPath;
			RootNamespace = nameSpace;
			
			DatabaseName = databaseName;
			if(_fileType.ToLower().EndsWith(".cs")) _provider = new Microsoft.CSharp.CSharpCodeProvider();
			else if(_fileType.ToLower().EndsWith(".vb"))  _provider = new Microsoft.VisualBasic.VBCodeProvider();
			else throw new NotImplementedException();
			_providerType = _provider.GetType();

			CreateDatabaseSet(count);
		}
		#endregion

		#region File IO
		public void Save()
		{
			try
			{
				// A missing file name defaults to the root namespace plus ".orm" inside
				// FolderPath, split again by the FileName setter; root namespace "Shop" gives
				// "Shop.orm" there.
				if(FileName == null)
					FileName = Path.Combine(FolderPath, RootNamespace + ".orm");

				string filePath = Path.Combine(FolderPath,FileName);
				// FileMode.Create overwrites an existing file.
				using(FileStream stream = new FileStream(filePath, FileMode.Create))
				{
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Serialize(stream, this);
				}
				// Cleared only after a successful write, and the flag cascades to every table; if
				// serialization fails, the policy decides whether to rethrow and the descriptor
				// stays dirty.
				IsDirty = false;
			}
			catch(Exception ex)
			{
				HandleException(ex, "CslaDBA Handle And Resume Policy");
			}
		}

		/// <summary>
		/// Returns null when opening or deserializing fails and the policy resumes. The stored copy
		/// may carry the dirty flag it had when written, so it is cleared and cascaded on success.
		/// The loaded object has no PropertyChanged subscribers.
		/// </summary>
		public static DatabaseDescriptor Load(string filePath)
		{
			DatabaseDescriptor descr = null;
			try
			{
				using(FileStream stream = new FileStream(filePath, FileMode.Open))
				{
					BinaryFormatter formatter = new BinaryFormatter();
					descr = (DatabaseDescriptor) formatter.Deserialize(stream);
				}
			}
			catch(Exception ex)
			{
				HandleException(ex, "CslaDBA Handle And Resume Policy");
				return null;
			}
			descr.IsDirty = false;
			return descr;		
		}

		/// <summary>
		/// Works like the file overload but deserializes from an in-memory byte array.
		/// </summary>
		public static DatabaseDescriptor Load(byte[] resourceFile)
		{
			DatabaseDescriptor descr = null;
			try
			{
				MemoryStream stream = new MemoryStream(resourceFile);
				BinaryFormatter formatter = new BinaryFormatter();
				descr = (DatabaseDescriptor)formatter.Deserialize(stream);
				stream.Close();
			}
			catch(Exception ex)
			{
				HandleException(ex, "CslaDBA Handle And Resume Policy");
				return null;
			}
			descr.IsDirty = false;
			return descr;
		}
		#endregion

		public bool IsVb
		{
			get
			{
				// Relies on the provider's ToString returning its full type name; any other
				// provider, including the C# one, counts as not Visual Basic.
				if(Provider.ToString() == "Microsoft.VisualBasic.VBCodeProvider")
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}
		/// <summary>
		/// Init DatasetSet DatabaseSet
		/// </summary>
		public void CreateDatabaseSet(int count)
		{
			// The new set uses the current connection string; changing ConnectionString later does
			// not rebuild an existing set.
			this.DatabaseSet = new DatabaseSet(_connectionString);
			this.DatabaseSet.FillDatabaseSet(count);
		}

		public void SaveDatabaseSet()
		{
			//Init
			if(this.DatabaseSet == null)
				CreateDatabaseSet(0);

			// Write XML and overwrite it
			this.DatabaseSet.WriteXml(XMLSchemaFilename);
		}


		public bool IncludeAllTables
		{
			get
			{
				return _includeAllTables;
			}
			set
			{
				// Overrides every table's individual IncludeInModel choice, whether or not the
				// value changed.
				_includeAllTables = value;
				foreach(TableDescriptor td in TableDescriptors)
				{
					td.IncludeInModel = _includeAllTables;
				}
				NotifyPropertyChanged("IncludeAllTables");
			}
		}

		// Exception handling
		private static void HandleException(Exception ex, string policy)
		{
			// Asks the Enterprise Library policy what to do, and rethrows the original if the
			// policy itself throws. When the policy asks for a rethrow, its replacement exception
			// is thrown, unless that is missing or is the library's own
			// ExceptionHandlingException, in which case the original is thrown. Otherwise the
			// caller resumes.
			Exception innerEx;
			bool rethrow = false;
			try
			{
				rethrow = ExceptionPolicy.HandleException(ex, policy, out innerEx);
			}
			catch
			{
				// this is called by code that is already handling an exception
				// so if ExceptionManager can't handle it in a consistent way
				// we just throw the raw exception that is causing the problem
				throw ex;
			}

			if(rethrow)
			{
				if (innerEx == null || innerEx is ExceptionHandlingException)
					throw ex;
				else
					throw innerEx;
			}
		}

		/// <summary>
		/// Visits every table descriptor, whether included in the model or not; filtering is left
		/// to the visitor.
		/// </summary>
		public void ProcessTables(DatabaseDescriptorVisitor visitor)
		{
			foreach (TableDescriptor desc in TableDescriptors)
				visitor.VisitTable(desc);
		}

		public void ProcessTableColumns(DatabaseDescriptorVisitor visitor)
		{
			foreach (TableDescriptor desc in TableDescriptors)
			{
				foreach (ColumnDescriptor cDesc in desc.ColumnDescriptors)
					visitor.VisitColumn(cDesc);
			}
		}

		/// <summary>
		/// The command collection is typed for table descriptors, but each element must be a
		/// SqlCommandDescriptor, or the foreach cast throws InvalidCastException.
		/// </summary>
		public void ProcessSqlCmds(DatabaseDescriptorVisitor visitor)
		{
			foreach (SqlCommandDescriptor desc in SqlCommandDescriptors)
				visitor.VisitSqlCmd(desc);
		}

		public void ProcessSqlCmdColumns(DatabaseDescriptorVisitor visitor)
		{
			foreach (SqlCommandDescriptor desc in SqlCommandDescriptors)
			{
				foreach (ColumnDescriptor cDesc in desc.ColumnDescriptors)
					visitor.VisitColumn(cDesc);
			}
		}

		public void ProcessSprocs(DatabaseDescriptorVisitor visitor)
		{
			foreach (StoredProcedureDescriptor desc in StoredProcedureDescriptors)
				visitor.VisitSproc(desc);
		}

		public void ProcessSprocsColumns(DatabaseDescriptorVisitor visitor)
		{
			foreach (StoredProcedureDescriptor desc in StoredProcedureDescriptors)
			{
				foreach (ColumnDescriptor cDesc in desc.ColumnDescriptors)
					visitor.VisitColumn(cDesc);
			}
		}

		/// <summary>
		/// Visitors that collect state see all tables before any table column, then SQL commands
		/// and their columns, then stored procedures and their columns.
		/// </summary>
		public void Process(DatabaseDescriptorVisitor visitor)
		{
			this.ProcessTables(visitor);
			this.ProcessTableColumns(visitor);
			this.ProcessSqlCmds(visitor);
			this.ProcessSqlCmdColumns(visitor);
			this.ProcessSprocs(visitor);
			this.ProcessSprocsColumns(visitor);
		}


		// Notifications support

		[field:NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(string name)
		{
			// Every notified change marks the descriptor dirty before subscribers run, so handlers
			// already see IsDirty true.
			IsDirty = true;
			if(PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

	} // END DatabaseDescriptor
}
