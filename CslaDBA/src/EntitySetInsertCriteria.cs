/*
 * Holds a reference to the entity set given at construction. Insert passes that stored set to
 * EntitySqlAdapter.InsertEntitySet.
 */
using System;
using Csla.Server;
using Csla.Serialization.Mobile;
using Csla;

namespace CslaDBA
{
    [Serializable()]
    public class EntitySetInsertCriteria : CriteriaBase, IEntitySetInsertCriteria
    {
        public EntitySetInsertCriteria(IEntitySet entitySet) : base(entitySet.GetType())
        {
            this._entitySet = entitySet;
        }

		public void Insert(IEntitySet entitySet)
		{
			EntitySqlAdapter.InsertEntitySet(this._entitySet);
		}

		IEntitySet _entitySet = null;
	}
}
