/*
 * Describes one database column for a code generator: schema facts such as name, DbType, key and
 * identity flags, validation limits, and the names used for generated code, all shown as
 * categorized property-grid properties. Every setter except IsDirty's goes through
 * NotifyPropertyChanged. That call marks the column dirty, passes the dirty flag up to the owning
 * TableDescriptor, and raises PropertyChanged. The generated names build on each other:
 * EntityPropertyName feeds CamelName, which feeds ParamName. The Include...Sproc methods use the
 * nullability, identity and timestamp flags to decide which columns go into generated create,
 * insert and update procedures.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web.UI.Design.WebControls;
using System.Drawing.Design;

namespace CslaDBA
{
	/// Represents all relevant information about a database table column.
	[Serializable]
	public class ColumnDescriptor : INotifyPropertyChanged
	{
        #region Member Variables

        /// <summary>
        /// Owning table, set by the constructor or by the Table property. DelimitedFullName and
        /// EntityPropertyName read it, and IsDirty passes dirty state up to it.
        /// </summary>
        private TableDescriptor  _tableDescriptor     = null;

        private string           _name                = null;
        private Type             _type;
        private DbType           _dbType;
        private string           _sqlTypeDeclaration;

        private bool             _bindable            = true;
        private bool             _browsable           = true;
        private bool             _editorBrowsable     = true;
        private bool             _readOnly            = false;

        /// <summary>
        /// Cache for EntityPropertyName. While it is empty, the getter derives a value from Name on
        /// the next read.
        /// </summary>
        private string           _mappingName         = string.Empty;

        private ColumnDescriptor _baseColumn          = null;

        private int              _ordinal             = -1;
        private bool             _canBeNull           = true;
        private int              _size                = -1;

        private  int?            _maxValue            = null;
        private  int?            _minValue            = null;

       private bool              _isAutoIncrement     = false;
        private long             _autoIncrementStep   = -1;
        private long             _autoIncrementSeed   = -1;
        private bool             _isTimestamp         = false;
        private bool             _isPrimaryKey        = false;
        private bool             _isForeignKey        = false;

        private int              _primaryKeySequenzNumber = -1;
        private ColumnDescriptor _relatedPrimaryKeyColumn = null;

        private string           _validationExpression = string.Empty;
        private bool             _hasDefaultValue         = false;
        private string           _defaultValue         = string.Empty;

        private string           _regex               = string.Empty;

        private bool             _isDirty             = false;

        #endregion 


        //////////////////////////////////////////////////////////////////////////////////////////////
        // Standard constructors 
        //////////////////////////////////////////////////////////////////////////////////////////////

        public ColumnDescriptor() {}

        public ColumnDescriptor(TableDescriptor table)
        {
            _tableDescriptor = table;
        }

        //////////////////////////////////////////////////////////////////////////////////////////////
        // Properties 
        //////////////////////////////////////////////////////////////////////////////////////////////

        #region Validation properties

        [Category("Validation properties"),
        Description("Size of the column in the database table")]
        public int Size { 
            get {return _size;}
            set { 
                // Sizes above Int16.MaxValue are clamped, so 40000 is stored as 32767. Smaller
                // values, negative ones included, are kept as given.
                if(value > Int16.MaxValue)
                    _size = (int) Int16.MaxValue;
                else
					_size     = value;

                	// This runs on every assignment, so the column becomes dirty even when the
                	// value does not change.
                	NotifyPropertyChanged("Size");
            }
        }

        [Category("Validation properties"),
        Description("The minimum value of numeric types")]
        public int? MinValue { 
            get { return _minValue; }
            set { _minValue = value;
					NotifyPropertyChanged("MinValue");}
        }

        [Category("Validation properties"),
        Description("The maximum value of numeric types")]
        public  int? MaxValue { 
            get { return _maxValue; } 
            set { _maxValue = value;
					NotifyPropertyChanged("MaxValue");}
        }

        [Category("Validation properties"),
        Editor(typeof(System.Web.UI.Design.WebControls.RegexTypeEditor),typeof(UITypeEditor)),
        Description("A regular expression that the string has to match")]
        public string RegExpression { 
            get { return _regex; }
            set { _regex = value;
					NotifyPropertyChanged("RegExpression");}
        }

        [Category("Validation properties"),
        Description("Specifies if the column in the database can be null")]
        public bool CanBeNull {
            get { return _canBeNull; }
            set { _canBeNull  = value; 
					NotifyPropertyChanged("CanBeNull");}
        }



        #endregion 

        #region Schema properties

		[Category("Schema properties"),
		Description("Name of the column in the database table")]
		public string Name { 
			get { return _name; }
			set { _name = value; 
					NotifyPropertyChanged("Name");}
		}
		
		[Category("Schema properties"),
		Description("Delimited column name")]
		public virtual string DelimitedName { 
			// Wraps the raw name in square brackets, so "Order Date" becomes "[Order Date]".
			get { return "["+_name+"]"; }
		}

        [Category("Schema properties"),
        Description("Full delimited column name")]
        public virtual string DelimitedFullName { 
            // Table must be set, because its own delimited name is placed in front of ".[" plus
            // the column name plus "]".
            get { return this.Table.DelimitedName + ".[" + _name + "]"; }
        }

		[Description("Parent table")]
		public TableDescriptor Table { 
			get { return _tableDescriptor; }
			set { _tableDescriptor = value;
					NotifyPropertyChanged("Table");}
		}

		[Category("Code generation properties"),
		Description("Managed type mapping")]
		public Type Type { 
			get { return _type; }
			set { _type = value; 
					NotifyPropertyChanged("Type");}		
		}

		[Category("Code generation properties"),
		Description("Type declaration in sql")]
		public string SqlTypeDeclaration { 
			get { return _sqlTypeDeclaration; }
			set { _sqlTypeDeclaration = value; 
					NotifyPropertyChanged("SqlTypeDeclaration");}		
		}

		/// <summary>
		/// A column goes into the create procedure only when it is required: not nullable, not
		/// auto-increment and not a timestamp. A NOT NULL identity key therefore returns false.
		/// </summary>
		public bool IncludeInCreateSproc() {
			if(_canBeNull || _isAutoIncrement || _isTimestamp)
				return false;
			else
				return true;

		}

		/// <summary>
		/// Insert takes every column the database does not fill itself, so identity and timestamp
		/// columns are left out whatever their nullability.
		/// </summary>
		public bool IncludeInInsertSproc() {
			if(_isAutoIncrement || _isTimestamp)
				return false;
			else
				return true;

		}

		/// <summary>
		/// Update keeps every column except timestamps, including identity and key columns.
		/// </summary>
		public bool IncludeInUpdateSproc() {
			if(_isTimestamp)
				return false;
			else
				return true;
		}

		[Category("Code generation properties"),
        Browsable(false)]
        public string CamelName {
            // Built on EntityPropertyName, so its space and dot cleanup and any trailing
            // underscore are in place before Caser.ToCamel is applied.
            get { return Caser.ToCamel(this.EntityPropertyName); }
        }

        [Browsable(false)]
        public bool HasSize  {
            // Answered by TypeMapper for the current DBType rather than by Size, so a column can
            // carry a Size value while HasSize is false.
            get { return TypeMapper.HasSize(_dbType); }
        }

        [Category("Code generation properties"),
        Description("Generated variable name, if this column is used as a parameter")]
        public string ParamName {
            get { return CamelName + "Param"; }
        }

        [Category("Code generation properties"),
        Description("Name used for code generation")]
        public string EntityPropertyName {
            get { 
                // Derived on first read and then cached, and it needs Table to be set. Spaces are
                // dropped and dots become underscores, so "Order.Date" gives "Order_Date". A
                // column whose name matches its table's name, ignoring case, gets a trailing
                // underscore: column "Customer" in table "Customer" becomes "Customer_". Later
                // changes to Name do not refresh the cached value.
                if(_mappingName == string.Empty)
                {
                    _mappingName += _name.Replace(" ","").Replace(".","_");
                    if(this.Name.ToLower() == this.Table.Name.ToLower())
                        _mappingName += "_";
                }
                return _mappingName;
            }
            set { 
                // Assigned names are cleaned the same way, but the table-name underscore rule is
                // not applied to them.
                _mappingName = value; 
                _mappingName = _mappingName.Replace(" ","").Replace(".","_");
                NotifyPropertyChanged("EntityPropertyName");}
        }

		[Category("Code generation properties"),
		Description("Specifies if this property will can be used for binding")]
		public bool Bindable { 
			get { return _bindable; }
			set { _bindable = value; 
					NotifyPropertyChanged("Bindable");}
		}

		[Category("Code generation properties"),
		Description("Specifies if this property will be visible in a Propertíes windows")]
		public bool Browsable { 
			get { return _browsable; }
			set { _browsable = value; 
					NotifyPropertyChanged("Browsable");}
		}

		[Category("Code generation properties"),
		Description("Specifies that a property is viewable in an editor")]
		public bool EditorBrowsable { 
			get { return _editorBrowsable; }
			set { _editorBrowsable = value; 
					NotifyPropertyChanged("EditorBrowsable");}
		}

		[Category("Code generation properties"),
		Description("Indicates, if the column is read only")]
		public bool ReadOnly { 
			get { return _readOnly; }
			set { _readOnly = value; 
					NotifyPropertyChanged("ReadOnly");}
		}

        [Category("Schema properties"),
        Description("The ordinal number in the database table")]
        public int Ordinal { 
            get { return _ordinal; }
            set { _ordinal = value; 
					NotifyPropertyChanged("Ordinal");}
        }

        [Category("Schema properties"),
        Description("The database type")]
        public DbType DBType { 
            get { return _dbType; }
            set { _dbType = value; 
					NotifyPropertyChanged("DBType");}
        }

        [Category("Schema properties")]
        public bool IsAutoIncrement { 
            get { return _isAutoIncrement; }
            set { _isAutoIncrement = value; 
					NotifyPropertyChanged("IsAutoIncrement");}
        }

        [Category("Schema properties")]
        public long AutoIncrementSeed { 
            get { return _autoIncrementSeed; }
            set { _autoIncrementSeed = value; 
					NotifyPropertyChanged("AutoIncrementSeed");}
        }

        [Category("Schema properties")]
        public long AutoIncrementStep { 
            get { return _autoIncrementStep; }
            set { _autoIncrementStep = value; 
					NotifyPropertyChanged("AutoIncrementStep");}
        }

		[Category("Schema properties"),
		Description("Indicates, if the column is a primary key")]
		public bool IsPrimaryKey { 
			get { return _isPrimaryKey; }
			set { _isPrimaryKey = value; 
					NotifyPropertyChanged("IsPrimaryKey");}
		}
		[Category("Schema properties"),
		Description("Indicates, if the column is a timestamp")]
		public bool IsTimestamp { 
			get { return _isTimestamp; }
			set { _isTimestamp = value; 
					NotifyPropertyChanged("IsTimestamp");}
		}

		[Category("Schema properties"),
		Description("Indicates, if the column is a foreign key")]
		public bool IsForeignKey { 
			get { return _isForeignKey; }
			set { _isForeignKey = value; 
					NotifyPropertyChanged("IsForeignKey");}
		}

		[Category("Schema properties"),
		Browsable(false)]
		public int PrimaryKeySequenzNumber { 
			get { return _primaryKeySequenzNumber; }
			set { _primaryKeySequenzNumber = value; 
					NotifyPropertyChanged("PrimaryKeySequenzNumber");}
		}

		[Category("Code generation properties"),
		Browsable(false)]
        public bool IsAliased  {
            get { 
                // True when the generated name differs from Name, so a column "First Name" that
                // maps to "FirstName" is aliased. Reading this may fill the EntityPropertyName
                // cache.
                return this.EntityPropertyName != this._name; 
            }
        }
        
		[Category("Schema properties"),
		Browsable(false)]
		public ColumnDescriptor BaseColumn { 
			get { return _baseColumn; }
			set { _baseColumn = value; 
					NotifyPropertyChanged("BaseColumn");}
		}

		[Category("Schema properties"),
		Browsable(false)]
		 public TableDescriptor RelatedPrimaryKeyTable {
			get {	
				// Only foreign keys report a table, which is the table of the related column.
				if(_isForeignKey)
					return _relatedPrimaryKeyColumn.Table;
				else
					return null;
			}
		 }
		
		[Category("Schema properties"),
		Browsable(false)]
		public ColumnDescriptor RelatedPrimaryKeyColumn { 
			get {	
				// The related column is hidden unless IsForeignKey is set. The setter stores it
				// either way, so the two properties can be assigned in any order.
				if(_isForeignKey)
					return _relatedPrimaryKeyColumn;
				else
					return null;
				}
			set { _relatedPrimaryKeyColumn = value; 
					NotifyPropertyChanged("RelatedPrimaryKeyColumn");}
		}

        [Category("Schema properties"),
        Description("Indicates, if the column has a default value defined in the database schema")]
        public bool HasDefaultValue { 
            get { return _hasDefaultValue; }
            set { _hasDefaultValue = value; 
					NotifyPropertyChanged("HasDefaultValue");}
        }

        public bool IsDirty { 
            get { return _isDirty; } 
            // Only this assembly can set it. The table's flag is written only when it differs, so
            // clearing a column's flag also clears the table's.
            internal set { 
				_isDirty = value; 
				if( _tableDescriptor != null && _tableDescriptor.IsDirty != value)
					_tableDescriptor.IsDirty = value;
			}
        }


		[Category("Schema properties"),
		Description("The default value of the column")]
		public string DefaultValue { 
			get { return _defaultValue; }
			set { _defaultValue = value; 
					NotifyPropertyChanged("DefaultValue");}
		}


        #endregion

        #region Notification

		/// <summary>
		/// The event's backing field is excluded from serialization, so subscribers are not carried
		/// along when the descriptor is serialized.
		/// </summary>
		[field:NonSerialized]
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string name)
        {
			// Every notified change marks the column dirty, and through the IsDirty setter its
			// table too, before listeners are told.
			IsDirty = true;
            // Copying the delegate to a local keeps the null check and the call on the same
            // subscriber list, even if another thread unsubscribes in between.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }	
        }	
        #endregion	
	}
}
