/*
 * Describes one stored procedure parameter. It reuses ColumnDescriptor's column facts and adds a
 * direction, an optional flag, and whether the parameter appears in the generated method header.
 * ToString renders a VB-style parameter declaration whose passing mode follows the direction.
 */
using System;
using System.Data;

namespace CslaDBA
{
	/// Represents all relevant information about a stored procedure input or output parameter.
	[Serializable]
	public class StoredProcedureParameterDescriptor : ColumnDescriptor
	{
		//////////////////////////////////////////////////////////////////////////////////////////////
		// Standard constructors 
		//////////////////////////////////////////////////////////////////////////////////////////////

		private DbType            _dbType;

		public StoredProcedureParameterDescriptor() {
		}

		/// <summary>
		/// The procedure is handed to the base constructor as the owner, so Table refers to it.
		/// </summary>
		public StoredProcedureParameterDescriptor(StoredProcedureDescriptor sproc): base(sproc){
		}


		//////////////////////////////////////////////////////////////////////////////////////////////
		// Properties 
		//////////////////////////////////////////////////////////////////////////////////////////////

        public new DbType DBType { 
            // This hides the base DBType with a separate field and raises no change notification.
            // Code holding the object as a ColumnDescriptor reads and writes the base value
            // instead.
            get { return _dbType; }
            set { _dbType = value; }
        }

        /// <summary>
        /// These parameter settings change without PropertyChanged or dirty tracking, unlike the
        /// inherited properties.
        /// </summary>
        private ParameterDirection _direction = ParameterDirection.Input;

        public ParameterDirection Direction { 
            get { return _direction; }
            set { _direction = value; }
        }



        private bool _includeInMethodHeader = true;

        public bool IncludeInMethodHeader { 
            get { return _includeInMethodHeader; }
            set { _includeInMethodHeader = value; }
        }

        private bool _isOptional = false;

        public bool IsOptional { 
            get { return _isOptional; }
            set { _isOptional = value; }
        }


		//////////////////////////////////////////////////////////////////////////////////////////////
		// Public methods 
		//////////////////////////////////////////////////////////////////////////////////////////////
    

        public override string ToString() {
            string decl;

            // Output and InputOutput parameters are passed ByRef; every other direction,
            // ReturnValue included, is passed ByVal.
            if (this.Direction == ParameterDirection.InputOutput ||
                this.Direction == ParameterDirection.Output) {
                decl = "ByRef ";
            } else {
                decl = "ByVal ";
            }

            decl = decl + this.Name + " As ";

			// The type is always written as System.Object, so an Output parameter "Id" renders as
			// "ByRef Id As System.Object".
			decl += typeof(object).ToString();
			
            return decl;
        }
	}
}
