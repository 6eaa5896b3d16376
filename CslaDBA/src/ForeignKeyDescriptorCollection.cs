/*
 * Maps a key to a group of foreign key descriptors. The two filters return a new collection
 * holding the groups whose first descriptor refers to a given table, matched either through the
 * referenced primary-key column or through the foreign-key column. Matching groups are added by
 * reference, not copied.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace CslaDBA 
{
    [Serializable]
    public class ForeignKeyDescriptorCollection : Dictionary< string, System.Collections.ObjectModel.Collection< ForeignKeyDescriptor > > 
    {
        public ForeignKeyDescriptorCollection() : base()
        {
        }

        /// <summary>
        /// Deserialization constructor that lets the Dictionary base restore its contents.
        /// </summary>
        public ForeignKeyDescriptorCollection(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ForeignKeyDescriptorCollection FilterByPimaryKeyTableName(string tableName)
        {
            ForeignKeyDescriptorCollection collection = new ForeignKeyDescriptorCollection();

            foreach(KeyValuePair< string, System.Collections.ObjectModel.Collection< ForeignKeyDescriptor > > kvp in this)
            {
                // Only the first descriptor of each group is checked, with a case-sensitive name
                // comparison. An empty group makes this indexer throw.
                if (kvp.Value[0].RelatedPrimaryKeyColumn.Table.Name == tableName)
                    collection.Add( kvp.Key, kvp.Value );
            }

            return collection;
        }

        public ForeignKeyDescriptorCollection FilterByForeignKeyTableName(string tableName)
        {
            ForeignKeyDescriptorCollection collection = new ForeignKeyDescriptorCollection();

            foreach (KeyValuePair<string, System.Collections.ObjectModel.Collection<ForeignKeyDescriptor>> kvp in this)
            {
                if (kvp.Value[0].ForeignKeyColumn.Table.Name == tableName)
                    collection.Add( kvp.Key, kvp.Value );
            }

            return collection;
        }
    }
}
