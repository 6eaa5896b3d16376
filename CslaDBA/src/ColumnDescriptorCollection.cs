/*
 * Holds ColumnDescriptor objects in a typed CollectionBase and finds them by a linear scan, either
 * by column name or by entity property name.
 */
using System;
using System.Collections;

namespace CslaDBA {

	/// <summary>
	/// Summary description for ColumnDescriptorCollection.
	/// </summary>
	[Serializable]
	public class ColumnDescriptorCollection : CollectionBase {

		#region Constructor.
		public ColumnDescriptorCollection() {
		}

		/// <param name="cc"></param>
		public ColumnDescriptorCollection( ColumnDescriptor cc ) {
			Add( cc );
		}

		#endregion
		#region Public Methods

		public void Add( ColumnDescriptor column ) {
			List.Add( column );
		}


		public void Remove( ColumnDescriptor column ) {
			List.Remove( column );
		}

		/// <summary>
		/// The indexer throws ArgumentOutOfRangeException for an index outside 0 to Count-1.
		/// </summary>
		public ColumnDescriptor this[int index] {
			get {
				return (ColumnDescriptor)List[index];
			}
			set {
				List[index] = value;
			}
		}

		#endregion
		#region Seaching methods

		public ColumnDescriptor FindByName( string name ) {

			foreach ( ColumnDescriptor column in InnerList ) {
				// The compare ignores case, so "OrderId" matches "orderid"; with duplicates the
				// first one added wins, and no match returns null.
				if ( string.Compare( column.Name, name, true ) == 0 ) {
					return column;
				}
			}
			
			return null;
		}

		public ColumnDescriptor FindByEntityPropertyName( string mappingName ) {

			foreach ( ColumnDescriptor column in InnerList ) {
				if ( string.Compare( column.EntityPropertyName, mappingName, true ) == 0 ) {
					return column;
				}
			}
			
			return null;
		}
		#endregion

	}
}
