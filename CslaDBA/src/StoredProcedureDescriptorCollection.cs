using System;
using System.Collections;

namespace CslaDBA {
	
	/// <summary>
	/// Summary description for StoredProcedureDescriptorCollection.
	/// </summary>
	[Serializable]
	public class StoredProcedureDescriptorCollection : CollectionBase {

		#region Constructor.
		public StoredProcedureDescriptorCollection() {			
		}		

		#endregion
		#region Public Methods.

		public void Add( StoredProcedureDescriptor table ) {
			List.Add( table );
		}


		public void Remove( StoredProcedureDescriptor table ) {
			List.Remove( table );
		}


		public StoredProcedureDescriptor this[int index] {
			get {
				return (StoredProcedureDescriptor )List[index];
			}
			set {
				List[index] = value;
			}
		}

		#endregion
		#region Searching methods

		/// <summary>
		/// Find and return the entry for a stored procedure.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public StoredProcedureDescriptor FindByName( string name ) {

			// Names match case-insensitively and the first entry in list order wins. A null name
			// matches an entry whose Name is null. Returns null when nothing matches.
			foreach ( StoredProcedureDescriptor table in InnerList ) {
				if ( string.Compare( table.Name, name, true ) == 0 ) {
					return table;
				}
			}
			
			return null;
		}


		/// <summary>
		/// Find and return the entry for an entity type name
		/// </summary>
		/// <param name="entityName"></param>
		/// <returns></returns>
		public StoredProcedureDescriptor FindByEntityTypeName( string entityName ) {

			// Same matching rule as FindByName, applied to FullEntityName.
			foreach ( StoredProcedureDescriptor table in InnerList ) {
				if ( string.Compare( table.FullEntityName, entityName, true ) == 0 ) {
					return table;
				}
			}
			
			return null;
		}


		public StoredProcedureDescriptor FindByEntityType( Type type ) {
			Type solvingType;

			// Descriptors are tried in list order. For each one, the type and then each of its
			// base classes is compared by full name, case-sensitively. So an earlier descriptor
			// registered for a base class wins over a later one for the exact type. A null type
			// throws once the list has entries.
			foreach ( StoredProcedureDescriptor table in InnerList ) {

				if ( type.FullName == table.FullEntityName ) return table;

				// should directly find any class, exception are not complete 
				solvingType = type;
				while ( solvingType != null ) {
					if ( solvingType.FullName == table.FullEntityName ) return table;

					solvingType = solvingType.BaseType;
				}


			}
		
			return null;
		}

		#endregion

		
		/// <summary>
		/// NumInModel is the number of stored procedures with <c>IncludeinModel</c> set to true.
		/// </summary>
		public int NumInModel {
			get {
				int count = 0;
				
				// Recounted by a full scan on every read.
				foreach (StoredProcedureDescriptor s in InnerList) {
					if (s.IncludeInModel) {
						count ++;
					}
				}

				return count;
			}
		}

	}
}
