/*
 * Typed list of TableDescriptor objects on top of CollectionBase. It offers lookups by table name,
 * by entity type name and by CLR type, plus a count of tables marked for the model. Each lookup
 * scans in insertion order and returns the first match, or null if there is none.
 */
using System;
using System.Collections;

namespace CslaDBA
{
    [Serializable]
    public class TableDescriptorCollection : CollectionBase
    {
        public TableDescriptorCollection() {}

        public void Add(TableDescriptor table) {
            List.Add(table);
        }

        public void Remove(TableDescriptor table) {
            List.Remove(table);
        }

	
        public TableDescriptor this[int index] {
            get {
                return (TableDescriptor)List[index];
            }
            set {
                List[index] = value;
            }
        }

        public TableDescriptor FindByName(string name) {
        foreach(TableDescriptor td in InnerList)    {
            // The comparison ignores case, so "customer" finds "Customer".
            if( string.Compare(td.Name, name, true) == 0)   {
                return td;
            }
        }
			
        return null;
        }

        public TableDescriptor FindByEntityTypeName(string entityName) {
			foreach(TableDescriptor td in InnerList)    {
				// Matched against each table's FullEntityName, ignoring case.
				if( string.Compare(td.FullEntityName, entityName, true) == 0)   {
					return td;
				}
			}
			
			return null;
		}

		public TableDescriptor FindByEntityType(Type type) {
			foreach(TableDescriptor td in InnerList)    {
				if(type.FullName == td.FullEntityName)
					return td;
				// Checks the type and then each of its base types, comparing case-sensitively.
				// Tables form the outer loop, so an earlier table matching a base type wins over a
				// later table matching the exact type.
				for(Type t = type; t != null; t = t.BaseType) {
					if(t.FullName == td.FullEntityName)
						return td;
				}
			}
				
			return null;
		}

        public int NumInModel {
            get {
                // Counts the tables whose IncludeInModel is set, recomputed on every read.
                int numInModel = 0;
                foreach(TableDescriptor td in InnerList)    {
                    if( td.IncludeInModel)    {
                        numInModel++;
                    }
                }
                return numInModel;
            }
        }
    }
}
