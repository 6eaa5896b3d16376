/*
 * Typed list of SQL command descriptors, with lookups by command name, by entity type name and by
 * entity type, plus a count of those included in the model. Each lookup scans in insertion order
 * and returns the first match, or null.
 */
using System;
using System.Collections;

namespace CslaDBA 
{
    [Serializable]
    public class SqlCommandDescriptorCollection : CollectionBase
    {
        public SqlCommandDescriptorCollection() : base()
        {

        }

        public void Add(SqlCommandDescriptor table)
        {
            List.Add(table);
        }

        public void Remove(SqlCommandDescriptor table)
        {
            List.Remove(table);
        }

        public SqlCommandDescriptor this[int index]
        {
            get
            {
                return (SqlCommandDescriptor)List[index];
            }
            set
            {
                List[index] = value;
            }
        }

        public SqlCommandDescriptor FindByName(string name)
        {
            foreach(SqlCommandDescriptor t in this.InnerList)
            {
                // Passing true ignores case, so GetAll and getall match; FindByEntityTypeName
                // compares the same way.
                if (string.Compare(t.Name, name, true) == 0)
                {
                    return t;
                }
            }

            return null;
        }

        public SqlCommandDescriptor FindByEntityTypeName(string entityName)
        {
            foreach (SqlCommandDescriptor t in this.InnerList)
            {
                if (string.Compare(t.FullEntityName, entityName, true) == 0)
                {
                    return t;
                }
            }

            return null;
        }

        public SqlCommandDescriptor FindByEntityType(Type type)
        {
            foreach (SqlCommandDescriptor t in this.InnerList)
            {
                // The loop below repeats this check on its first pass and then walks base types,
                // so a descriptor for a base class also matches derived types. Because descriptors
                // are scanned in the outer loop, an earlier base-class descriptor wins over a
                // later exact match.
                if (type.FullName == t.FullEntityName)
                    return t;

                for (Type t1 = type; t1 != null; t1 = t1.BaseType)
                {
                    if (t1.FullName == t.FullEntityName)
                        return t;
                }
            }

            return null;
        }

        /// <summary>
        /// Counts only descriptors with IncludeInModel set, and gives zero for an empty collection.
        /// </summary>
        public int NumInModel
        {
            get
            {
                int num = 0;
                foreach (SqlCommandDescriptor t in this.InnerList)
                {
                    if (t.IncludeInModel)
                    {
                        num++;
                    }
                }
                return num;
            }
        }
    }
}
