/*
 * Process-wide singleton mapping a type and a name to a stored value. Setting follows
 * first-write-wins: a null value is ignored and an existing key is never overwritten.
 */
using System;
using System.Collections;

namespace CslaDBA 
{
	public class PropertyTypeHash
	{
        static PropertyTypeHash instance = new PropertyTypeHash();

        public static PropertyTypeHash Instance
        {
            get { return instance; }
        }

        Hashtable types = new Hashtable();

        private PropertyTypeHash(){}

        string MakeIndex(Type t, string name)
        {
            // For example, System.String with the name Length gives the key System.String.Length.
            return t.FullName + '.' + name;
        }

        public object this[Type t, string fieldName]
        {
            get { return types[MakeIndex(t, fieldName)]; }
            set
            {
                if (value == null) return;
                string s = MakeIndex(t, fieldName);
                if (!types.Contains(s))
                    types.Add(s, value);
            }
        }
	}
}
