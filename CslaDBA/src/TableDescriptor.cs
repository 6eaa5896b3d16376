/*
 * Describes one table, view, SQL command or stored procedure for code generation: schema and name,
 * columns, key, timestamp and auto-increment columns, foreign keys and SQL text. It also holds
 * naming settings for the generated entity and collection classes. Derived properties combine
 * these to decide which operations apply (insert, update, optimistic concurrency) and to build
 * class and procedure names. Each notifying setter marks the descriptor dirty, and IsDirty
 * cascades to its columns and to the owning DatabaseDescriptor, which in turn flags its other
 * tables.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.ComponentModel;

namespace CslaDBA
{
	[Serializable,DefaultPropertyAttribute("EntityName")]
	public class TableDescriptor: INotifyPropertyChanged 
	{
		

		public enum EntitySetBaseClassType{BusinessEntitySet , EditableRootBusinessEntitySet }		
		/// <summary>
		/// Unknown is -1, and Table, View, Cmd and Sproc take 0 to 3.
		/// </summary>
		public enum TType{Unknown = -1, Table, View, Cmd, Sproc}

		/// <summary>
		/// Back reference to the owning descriptor; it is serialized with the table and is required
		/// by FullEntityName and FullEntitySetName.
		/// </summary>
		private DatabaseDescriptor _databaseDescriptor;
		private const string SprocBaseName  = "DALSP_";

		// used by sql commands and stored procedures
		protected StringBuilder _sql = new StringBuilder();
		private string _name;
		private string _schemaName;
		private string _entityName;
		private bool _includeInModel = true;
		private bool _readOnly = false;
		private string _collectionBaseName = "Set";
		private TType _type = TType.Unknown;
		private ColumnDescriptorCollection _columns = new ColumnDescriptorCollection();
		private ColumnDescriptorCollection _primaryKeyColumns = new ColumnDescriptorCollection();
		private ColumnDescriptor _autoIncrementColumn;
		private ColumnDescriptor _timestampColumn;

		private ForeignKeyDescriptorCollection _foreignKeyInfos = new ForeignKeyDescriptorCollection();
		private ForeignKeyDescriptorCollection _referencedByForeignKeys = new ForeignKeyDescriptorCollection();
		private string _defaultView = string.Empty;
		private string _operations = string.Empty;
		private string _constrains = string.Empty;
		private string _configurationConnectionStringName = string.Empty;

		[Description("Csla Base class to derive from")]
		[Category("Code generation properties")]
		private EntitySetBaseClassType _baseClassType = EntitySetBaseClassType.BusinessEntitySet;
	
		// Empty default ctor for the Windows.Forms.ProperyGrid component
		public TableDescriptor(){}
		/// <summary>
		/// Leaves the type Unknown until TableType is set.
		/// </summary>
		public TableDescriptor(string name, DatabaseDescriptor dbdesc) {_name = name; _databaseDescriptor = dbdesc;}

		public DatabaseDescriptor DBDescriptor
		{
			set{_databaseDescriptor = value;NotifyPropertyChanged("DBDescriptor");}
			get{return _databaseDescriptor;}
		}


		[Category("Schema properties"),Description("Table type")]
		public TType TableType
		{
			set{_type = value;NotifyPropertyChanged("TableType");}
			get{return _type;}
		}

		public EntitySetBaseClassType EntitySetBaseClass
		{
			set{_baseClassType = value;NotifyPropertyChanged("EntitySetBaseClass");}
			get{return _baseClassType;}
		}

		[Category("Code generation properties"),Description("Support of optimistic writes")]
		public bool SupportsConcurrency
		{
			// True only with both a timestamp column and at least one primary key column.
			get
			{
				if(HasTimestamp && HasPrimaryKey)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		[Category("Schema properties"),Description("Table name")]
		public string Name
		{
			set{
				_name = value;
				NotifyPropertyChanged("Name");
			}
			get{return _name;}
		}

		[Category("Schema properties"),Description("Schema name")]
		public string SchemaName
		{
			set{
				_schemaName = value;
				NotifyPropertyChanged("SchemaName");
			}
			get{return _schemaName;}
		}

		[Category("Schema properties"),Description("Full name")]
		public string FullName
		{
			get{
				if(!string.IsNullOrEmpty(_schemaName))
					return _schemaName + "." + _name;
				else
					return _name;
			}
		}

		[Category("Schema properties"),Description("Full Delimited table name")]
		public virtual string DelimitedFullName
		{
			// With schema "dbo" and name "Orders" this gives "[dbo].[Orders]". Without a schema
			// the bare name is returned undelimited, unlike DelimitedName, which always brackets.
			get{
				if(!string.IsNullOrEmpty(_schemaName))
					return "[" + _schemaName + "].[" + _name + "]" ;
				else
					return _name;
			}
		}

		[Category("Schema properties"),Description("Delimited table name")]
		public virtual string DelimitedName
		{
			get{return "["+_name+"]";}
		}

		[Category("Code generation properties"),Description("SQL command")]
		[Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public string Sql
		{
			// Replaces the builder, discarding text appended earlier through Add.
			set{
				_sql = new StringBuilder(value);
				NotifyPropertyChanged("Sql");
			}
			get{return _sql.ToString();}
		}

		[Category("Code generation properties"),Description("Postfix name of generated collection class names")]
		public string CollectionName
		{
			set{
				_collectionBaseName = value;
				NotifyPropertyChanged("CollectionName");
			}
			get{return _collectionBaseName;}
		}

		[Category("Code generation properties"),Description("Column collection")]
		public ColumnDescriptorCollection ColumnDescriptors
		{
			get {return _columns;}
		}

		[Category("Code generation properties"),Description("Primary key column collection")]
		public ColumnDescriptorCollection PrimaryKeyColumnDescriptors
		{
			get {return _primaryKeyColumns;}
		}

		[Category("Schema properties"),Description("Autoincrement column")]
		public ColumnDescriptor AutoIncrementColumnDescriptors
		{
			set{
				_autoIncrementColumn = value; 
				NotifyPropertyChanged("AutoIncrementColumnDescriptors");
			}
			get {return _autoIncrementColumn;}
		}

		[Category("Schema properties"),Description("Timestamp column")]
		public ColumnDescriptor TimestampColumnDescriptors
		{
			set{
				_timestampColumn = value;
				NotifyPropertyChanged("TimestampColumnDescriptors");
			}
			get {return _timestampColumn;}
		}

		[Category("Schema properties"),Description("Indicates, if the table has a autoincrement column")]
		public bool HasAutoIncrement
		{
			get 
			{
				if(_autoIncrementColumn != null)					
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		[Category("Schema properties"),Description("Indicates, if the table has a timestamp column")]
		public bool HasTimestamp
		{
			get
			{
				if(TimestampColumnDescriptors != null)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		[Category("Schema properties"),Description("Indicates, if the table has a primary key columns")]
		public bool HasPrimaryKey
		{
			get
			{
				return (_primaryKeyColumns.Count > 0);
			}

		}

		[Browsable(false)]
		public string[] IdParamNames
		{
			// Returns null rather than an empty array when there is no primary key. Otherwise it
			// returns the Caser.ToCamel form of each key column's EntityPropertyName, in key
			// order.
			get
			{
				if( _primaryKeyColumns.Count > 0) 
				{	
					string[] names = new string[_primaryKeyColumns.Count];
					for(int i = 0; i < _primaryKeyColumns.Count; i++)
					{
						names[i] = Caser.ToCamel(_primaryKeyColumns[i].EntityPropertyName);
					}
					return names; 
				}
				else
					return null;
			}
		}

		[Category("Schema properties"),Description("Indicates, wether this table supports inserts")]
		public bool InsertCapable
		{
			get
			{ 
				// Only plain tables qualify, and one column that is neither auto-increment nor
				// timestamp is enough. A table with only an identity and a timestamp column
				// returns false, as does one with no columns.
				if(TableType != TType.Table) return false;

				foreach (ColumnDescriptor col in _columns)
				{
					// if there are more columns than auto-incr or timestamp -> true
					if(!col.IsAutoIncrement && !col.IsTimestamp) 
					{
						return true;
					}
				}
				// else no insert supported
				return false; 
			}
		}

		[Category("Schema properties"),Description("Indicates, wether this supports updates")]
		public bool UpdateCapable
		{
			get{ 
				// A table needs a primary key, an auto-increment column or a timestamp column to
				// be updatable.
				if(_type != TType.Table) return false;
						
				//only if the table fullfills at least one of the constrains, update can be performed
				if(HasPrimaryKey || HasAutoIncrement || HasTimestamp) {return true;}							

				return false;
			}
		}

		[Category("Code generation properties"),Description("Name of entity base class")]
		public string EntityName
		{
			set{
				_entityName = value;
				NotifyPropertyChanged("EntityName");
			}
			get
			{
				// Defaults lazily to the table name with spaces replaced by underscores, so "Order
				// Details" becomes "Order_Details"; the default is cached in the field without a
				// notification.
				if(_entityName == null) _entityName = _name.Replace(" ","_").Trim();
				return _entityName;
			}
		}

		[Category("Code generation properties"),Description("Generates read only Entity")]
		public bool ReadOnly
		{
			set{
				_readOnly = value;
				NotifyPropertyChanged("ReadOnly");
			}
			get
			{
				return _readOnly;
			}
		}

		[Category("Code generation properties"),Description("Full qualified name of entity base class")]
		public string FullEntityName
		{
			get
			{
				return _databaseDescriptor.RootNamespace + "." + EntityName;
			}
		}

		[Category("Code generation properties"),Description("Name of entity collection class")]
		public string EntitySetName
		{
			get
			{
				// With the default CollectionName "Set", entity "Order_Details" gives
				// "Order_DetailsSet".
				return EntityName + CollectionName;
			}
		}
		
		[Category("Code generation properties"),Description("Full qualified name of the entity collection class")]
		public string FullEntitySetName
		{
			get
			{
				return _databaseDescriptor.RootNamespace + "." + EntitySetName;
			}
		}

		[Browsable(false)]
		public string CreateSprocName
		{
			get{
				// Procedure names are "DALSP_" plus the operation plus EntityName, e.g.
				// "DALSP_InsertOrder_Details".
				return "DALSP_Create" + EntityName;
			}

		}

		[Browsable(false)]
		public string InsertSprocName
		{
			get{return "DALSP_Insert" + EntityName;}
		}

		[Browsable(false)]
		public string UpdateSprocName
		{
			get
			{
				return "DALSP_Update" + EntityName;
			}
		}

		[Category("Code generation properties"),Description("Will be included in code generation?")]
		public bool IncludeInModel
		{
			set{
				_includeInModel = value;
				NotifyPropertyChanged("IncludeInModel");
			}
			get{return _includeInModel;}
		}

		[Category("Schema properties"),Description("Foreign key collection")]
		public ForeignKeyDescriptorCollection ForeignKeyDescriptors
		{
			get{
				return _foreignKeyInfos;
			}
		}

		[Category("Schema properties"),Description("Referencing key collection")]
		public ForeignKeyDescriptorCollection ReferencedByForeignKeyDescriptors
		{
			get{return _referencedByForeignKeys;}
		}

		public string ConfigurationConnectionStringName
		{
			set{
				_configurationConnectionStringName = value;
				NotifyPropertyChanged("ConfigurationConnectionStringName");
			}
			get
			{ 
				return _configurationConnectionStringName;
			}
		}

		public override string ToString()
		{
			return FullName;
		}

		// Notifications support

		private bool _isDirty = false;

		public bool IsDirty
		{
			get
			{return _isDirty;}
			// Pushes the flag to columns whose flag differs, then to the owning descriptor when
			// its flag differs. That descriptor sets every table in turn, and the inequality
			// checks end the round trip.
			internal set
			{
				_isDirty = value;
				foreach(ColumnDescriptor col in ColumnDescriptors)
					if(col.IsDirty != value)
						col.IsDirty = value;
				if(_databaseDescriptor != null && _databaseDescriptor.IsDirty != value)
					_databaseDescriptor.IsDirty = value;
			}
		}
		[field:NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(string name)
		{
			// Marks the tree dirty before subscribers are notified.
			IsDirty = true;
			if(PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}


	} // END TableDesriptor

}
