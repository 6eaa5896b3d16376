/*
 * Holds a reference to an entity set. Delete passes that same set to
 * EntitySqlAdapter.DeleteEntitySet.
 */
using System;
using Csla.Server;
using Csla.Serialization.Mobile;
using Csla;

namespace CslaDBA
{
    [Serializable()]
    public class EntitySetDeleteCriteria : CriteriaBase, IEntitySetDeleteCriteria
    {
        public EntitySetDeleteCriteria(IEntitySet entitySet) : base(entitySet.GetType())
        {
            this._entitySet = entitySet;
        }

		public void Delete()
		{
			EntitySqlAdapter.DeleteEntitySet(this._entitySet);
		}
	
		IEntitySet _entitySet = null;
	}
}
