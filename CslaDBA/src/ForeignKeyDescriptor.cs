using System;

namespace CslaDBA {	

	/// <summary>
	/// FK is a Foreign Key to a MasterTable.
	/// </summary>
	[Serializable]
	public class ForeignKeyDescriptor {


		private ColumnDescriptor _primaryKeyColumn;
		private ColumnDescriptor _column;
		/// <summary>
		/// -1 marks a key that is not part of a compound key. The parameterless constructor also
		/// leaves both columns null.
		/// </summary>
		private int _sequenzNumber = -1;


		public ForeignKeyDescriptor() {
		}


		/// <param name="col"></param>
		/// <param name="sequenzNumber"></param>
		/// <param name="primaryKeyColumn"></param>
		public ForeignKeyDescriptor( ColumnDescriptor col, int sequenzNumber,
			ColumnDescriptor primaryKeyColumn ) {
			_column = col;
			// For compound keys the number gives the column's position, starting at 0.
			_sequenzNumber = sequenzNumber;
			_primaryKeyColumn = primaryKeyColumn;
		}
		
		/// <summary>
		/// The column of the ForeignKey
		/// </summary>
		public ColumnDescriptor ForeignKeyColumn {
			get {return _column;}
		}
		
		/// <summary>
		/// The primary key column of the MasterTable
		/// </summary>
		public ColumnDescriptor RelatedPrimaryKeyColumn {
			get { return _primaryKeyColumn; }
		}
		
		/// <summary>
		/// 0..n if this table ForeignsKey Structure is compound
		/// If this is -1, this ForeignKey takes part in non-compound Structure
		/// </summary>
		public int SequenzNumber {
			get {return _sequenzNumber;}
		}
	}
}
