/*
 * Defines serializable CSLA criteria objects, each recording how an entity or entity set should be
 * fetched; its Fetch method later hands that request to EntitySqlAdapter. Each class passes its
 * type argument to CriteriaBase, except EntityByInstanceValuesCriteria, which passes the runtime
 * type of the sample entity. Filters travel as a flat object array that alternates column name and
 * value. The instance-values variants build that array by reflection from the non-null properties
 * marked with EntityMemberAttribute. Paging variants also carry an order-by column, page number
 * and page size; the rest carry a timestamp, stored-procedure arguments, or nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Csla.Server;
using Csla.Serialization.Mobile;
using Csla;
using Csla.Rules;

namespace CslaDBA
{
    [Serializable()]
    public class EntityByIdCriteria< EntityType > : CriteriaBase, IEntityFetchCriteria
        where EntityType : IEntity
    {
        /// <summary>
        /// Expects alternating column names and values: for example, ("CustomerId", 7, "Region",
        /// "West") gives two conditions. The array is stored as given.
        /// </summary>
        public EntityByIdCriteria(params object[] idColumnNamesAndValues) : base(typeof(EntityType))
        {
            this._idColumnNamesAndValues = idColumnNamesAndValues;
        }

        public void Fetch(IEntity entity)
        {
            EntitySqlAdapter.GetEntityBy(entity, this._idColumnNamesAndValues);
        }
    
        object[] _idColumnNamesAndValues;
    }
	
	[Serializable()]
    public class EntitySetByCriteria< EntitySetType > : CriteriaBase, IEntitySetFetchCriteria
        where EntitySetType : IEntitySet
    {
        public EntitySetByCriteria(params object[] idColumnNamesAndValues) : base(typeof(EntitySetType))
        {
            this._idColumnNamesAndValues = idColumnNamesAndValues;
        }

        public void Fetch(IEntitySet entitySet)
        {
            EntitySqlAdapter.GetEntitySetBy(entitySet, this._idColumnNamesAndValues);
        }
    
        object[] _idColumnNamesAndValues;
    }

	[Serializable()]
    public class EntitySetByInstanceValuesCriteria< EntitySetType > : CriteriaBase, IEntitySetFetchCriteria
        where EntitySetType : IEntitySet
    {
        /// <summary>
        /// Properties are read from the sample entity's runtime type, while the base receives
        /// EntitySetType. Only public properties that carry EntityMemberAttribute and hold a
        /// non-null value become filter pairs.
        /// </summary>
        public EntitySetByInstanceValuesCriteria(IEntity entity) : base(typeof(EntitySetType))
        {
            Type Info = entity.GetType();
            System.Reflection.PropertyInfo[] Properties = Info.GetProperties();

            ArrayList array = new ArrayList();

            // The order of the pairs follows GetProperties, whose order is not guaranteed by
            // reflection.
            foreach (PropertyInfo Property in Properties)
            {
                object[] Attributes = Property.GetCustomAttributes(false);
                foreach (Attribute Att in Attributes)
                {
                    // EntityMemberAttribute disallows multiple use, so each property adds at most
                    // one pair.
                    if (Att is EntityMemberAttribute)
                    {
                        // Value-type properties are boxed and never null, so an unset int still
                        // filters on its default. For example, Id = 0 adds ("Id", 0).
                        object v = Property.GetValue(entity, null);
                        
                        if (v != null)
                        {
                            array.Add(Property.Name);
                            array.Add(v);
                        }

                    }
                }
            }

            // When no property qualifies, the field stays null rather than becoming an empty
            // array, and Fetch passes that null on.
            if (array.Count > 0)
            {
                this._idColumnNamesAndValues = new Object[array.Count];
                array.CopyTo(this._idColumnNamesAndValues);
            }
        }

        public void Fetch(IEntitySet entitySet)
        {
            EntitySqlAdapter.GetEntitySetBy(entitySet, this._idColumnNamesAndValues);
        }
    
        object[] _idColumnNamesAndValues;
    }

	[Serializable()]
    public class EntityByInstanceValuesCriteria< EntityType > : CriteriaBase, IEntityFetchCriteria
        where EntityType : IEntity
    {
        /// <summary>
        /// Here the base type comes from the entity instance, not from EntityType, so an instance
        /// of a subclass is recorded as its own type.
        /// </summary>
        public EntityByInstanceValuesCriteria(IEntity entity) : base(entity.GetType())
        {
            Type Info = entity.GetType();
            System.Reflection.PropertyInfo[] Properties = Info.GetProperties();

            ArrayList array = new ArrayList();

            foreach (PropertyInfo Property in Properties)
            {
                object[] Attributes = Property.GetCustomAttributes(false);
                foreach (Attribute Att in Attributes)
                {
                    if (Att is EntityMemberAttribute)
                    {
                        object v = Property.GetValue(entity, null);

                        if (v != null)
                        {
                            array.Add(Property.Name);
                            array.Add(v);
                        }

                    }
                }
            }

            if (array.Count > 0)
            {
                this._idColumnNamesAndValues = new Object[array.Count];
                array.CopyTo(this._idColumnNamesAndValues);
            }
        }

        public void Fetch(IEntity entity)
        {
            EntitySqlAdapter.GetEntityBy(entity, this._idColumnNamesAndValues);
        }
    
        object[] _idColumnNamesAndValues;
    }

	[Serializable()]
    public class EntitySetByInstanceValuesWithPagingCriteria< EntitySetType > : CriteriaBase, IEntitySetFetchCriteria
		where EntitySetType : IEntitySet
    {
        /// <summary>
        /// Paging values are stored unchanged. The filter pairs are built exactly as in
        /// EntitySetByInstanceValuesCriteria, including staying null when nothing qualifies.
        /// </summary>
        public EntitySetByInstanceValuesWithPagingCriteria(IEntity entity, string orderByColumnName, int pageNumber, int pageSize) : base(typeof(EntitySetType))
        {
            this._orderByColumnName = orderByColumnName;
			this._pageNumber = pageNumber;
			this._pageSize = pageSize;
            Type Info = entity.GetType();
            System.Reflection.PropertyInfo[] Properties = Info.GetProperties();

            ArrayList array = new ArrayList();

            foreach (PropertyInfo Property in Properties)
            {
                object[] Attributes = Property.GetCustomAttributes(false);
                foreach (Attribute Att in Attributes)
                {
                    if (Att is EntityMemberAttribute)
                    {
                        object v = Property.GetValue(entity, null);
                        if (v != null)
                        {
                            array.Add(Property.Name);
                            array.Add(v);
                        }
                    }
                }
            }

            if (array.Count > 0)
            {
                this._idColumnNamesAndValues = new Object[array.Count];
                array.CopyTo(this._idColumnNamesAndValues);
            }
        }

        public void Fetch(IEntitySet entitySet)
        {
			// Ordering and paging are passed ahead of the pairs, which may be null if the sample
			// entity had no set members.
			EntitySqlAdapter.GetEntitySetBy(entitySet, this._orderByColumnName, this._pageNumber, this._pageSize, this._idColumnNamesAndValues);
        }
    
        object[] _idColumnNamesAndValues;
		string _orderByColumnName;
		int _pageNumber;
		int _pageSize;
	}

	[Serializable()]
	public class EntitySetByAllCriteria<EntitySetType> : CriteriaBase, IEntitySetFetchCriteria
	where EntitySetType : IEntitySet
	{
		/// <summary>
		/// Carries no filter at all, only the set type recorded in the base.
		/// </summary>
		public EntitySetByAllCriteria() : base(typeof(EntitySetType))
		{
		}

		public void Fetch(IEntitySet entitySet)
		{
			EntitySqlAdapter.GetEntitySetBy(entitySet);
		}
	}

	[Serializable()]
	public class EntitySetByAllWithPagingCriteria<EntitySetType> : CriteriaBase, IEntitySetFetchCriteria
	where EntitySetType : IEntitySet
	{
		public EntitySetByAllWithPagingCriteria(string orderByColumnName, int pageNumber, int pageSize) : base(typeof(EntitySetType))
		{
			this._orderByColumnName = orderByColumnName;
			this._pageNumber = pageNumber;
			this._pageSize = pageSize;
		}

		public void Fetch(IEntitySet entitySet)
		{
			EntitySqlAdapter.GetEntitySetBy(entitySet, this._orderByColumnName, this._pageNumber, this._pageSize);
		}

		string _orderByColumnName;
		int _pageNumber;
		int _pageSize;
	}
	
	[Serializable()]
    public class EntitySetFromCriteria< EntitySetType, EntityFromType > : CriteriaBase, IEntitySetFetchCriteria
        where EntitySetType : IEntitySet where EntityFromType : IEntity
    {
        /// <summary>
        /// The source entity type exists only as the type argument EntityFromType, which Fetch
        /// forwards to GetFrom; no instance data is stored.
        /// </summary>
        public EntitySetFromCriteria() : base(typeof(EntitySetType))
        {
		}

        public void Fetch(IEntitySet entitySet)
        {
            EntitySqlAdapter.GetFrom< EntityFromType >(entitySet);
        }
    }

    [Serializable()]
    public class EntityByTimestampCriteria< EntityType > : CriteriaBase, IEntityFetchCriteria
        where EntityType : IEntity
    {
        /// <summary>
        /// Stores a reference to the caller's byte array, not a copy.
        /// </summary>
        public EntityByTimestampCriteria(string timestampColumnName, Byte[] timestampValue) : base(typeof(EntityType))
        {
            this._timestampColumnName = timestampColumnName;
            this._timestampValue = timestampValue;
        }

        public void Fetch(IEntity entity)
        {
            EntitySqlAdapter.GetByTimestamp(entity, this._timestampColumnName, this._timestampValue);
        }
    
        string _timestampColumnName;
        Byte[] _timestampValue;
    }

    [Serializable()]
    public class EntitySetByExecuteSqlCriteria<EntitySetType> : CriteriaBase, IEntitySetFetchCriteria
    where EntitySetType : IEntitySet
    {
        public EntitySetByExecuteSqlCriteria() : base(typeof(EntitySetType))
        {
        }

        public void Fetch(IEntitySet entitySet)
        {
            EntitySqlAdapter.ExecuteEntitySetBySqlCommand(entitySet);
        }
    }

	[Serializable()]
	public class EntitySetByExecuteSqlWithPagingCriteria<EntitySetType> : CriteriaBase, IEntitySetFetchCriteria
	where EntitySetType : IEntitySet
	{
		public EntitySetByExecuteSqlWithPagingCriteria(string orderByColumn, int pageNumber, int pageSize) : base(typeof(EntitySetType))
		{
			this._oderByColumn = orderByColumn;
			this._pageNumber = pageNumber;
			this._pageSize = pageSize;
		}

		public void Fetch(IEntitySet entitySet)
		{
			EntitySqlAdapter.ExecuteEntitySetBySqlCommand(entitySet, this._oderByColumn, this._pageNumber, this._pageSize);
		}
		
		string _oderByColumn;
		int _pageNumber;
		int _pageSize;
	}

	[Serializable()]
    public class EntitySetByExecuteSprocCriteria<EntitySetType> : CriteriaBase, IEntitySetFetchCriteria
    where EntitySetType : IEntitySet
    {
        /// <summary>
        /// Because of params, calling this with no arguments stores an empty array, not null. This
        /// differs from the instance-values criteria.
        /// </summary>
        public EntitySetByExecuteSprocCriteria(params object[] idColumnNamesAndValues) : base(typeof(EntitySetType))
        {
            this._idColumnNamesAndValues = idColumnNamesAndValues;
        }

        public void Fetch(IEntitySet entitySet)
        {
            EntitySqlAdapter.ExecuteSprocEntitySet(entitySet, this._idColumnNamesAndValues);
        }

        object[] _idColumnNamesAndValues;
    }

    [Serializable()]
    public class EntityByExecuteSprocCriteria<EntityType> : CriteriaBase, IEntityFetchCriteria
        where EntityType : IEntity
    {
        public EntityByExecuteSprocCriteria(params object[] idColumnNamesAndValues): base(typeof(EntityType))
        {
            this._idColumnNamesAndValues = idColumnNamesAndValues;
        }

        public void Fetch(IEntity entity)
        {
            EntitySqlAdapter.ExecuteSprocEntity(entity, this._idColumnNamesAndValues);
        }

        object[] _idColumnNamesAndValues;
    }
}
