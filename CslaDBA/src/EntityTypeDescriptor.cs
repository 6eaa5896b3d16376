/*
 * Builds and caches, per type, a PropertyDescriptorCollection of that type's public properties
 * wrapped as EntityPropertyDescriptor. The state and bookkeeping properties listed in the filter
 * are left out. A null type yields the shared empty collection and is never cached. The cache is a
 * static Hashtable keyed by Type: it is filled on the first request for each type, and that same
 * collection is returned on every later request.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace CslaDBA
{
	internal class EntityTypeDescriptor
	{
        public static PropertyDescriptorCollection GetProperties(Type memberType)
        {
            if (memberType == null)
                return PropertyDescriptorCollection.Empty;

            // The Hashtable indexer returns null for a missing key, and that null is the
            // cache-miss signal.
            PropertyDescriptorCollection propertyDescriptorCollection = (PropertyDescriptorCollection)collections[memberType];

            if(propertyDescriptorCollection != null)
            {
                return propertyDescriptorCollection;
            }
            else
            {
                PropertyInfo[] properties = memberType.GetProperties();

                List<PropertyDescriptor> list = new List<PropertyDescriptor>();

                foreach (PropertyInfo propertyInfo in properties)
                {
                    if (propertyInfo != null)
                    {
                        // Names are compared exactly and case-sensitively, so a property named
                        // isValid would be kept.
                        if(
                            propertyInfo.Name != "EntityData" 
                            && propertyInfo.Name != "IsValid"
                            && propertyInfo.Name != "IsDirty"
                            && propertyInfo.Name != "IsNew"
                            && propertyInfo.Name != "IsDeleted"
                            && propertyInfo.Name != "IsSavable"
                            && propertyInfo.Name != "BrokenRulesCollection"
                            ) 
                        {
                            list.Add(new EntityPropertyDescriptor(propertyInfo, memberType));
                        }
                    }
                }

                propertyDescriptorCollection = new PropertyDescriptorCollection(list.ToArray());

                collections.Add(memberType, propertyDescriptorCollection);

                return propertyDescriptorCollection;
            }
        } 

		static Hashtable collections = new Hashtable();
	}
}
