/*
 * Keeps the entity's EntityData object from construction. Delete assigns it back onto the supplied
 * entity before calling EntitySqlAdapter.DeleteEntity, so the deletion uses the data the criteria
 * carried.
 */
using System;
using Csla.Server;
using Csla.Serialization.Mobile;
using Csla;

namespace CslaDBA 
{
    [Serializable()]
    public class EntityDeleteCriteria : CriteriaBase, IEntityDeleteCriteria
    {
        public EntityDeleteCriteria(IEntity entity) : base(entity.GetType())
        {
            this._entityData = entity.EntityData;
        }

        public void Delete(IEntity entity)
        {
            entity.EntityData = this._entityData;
            EntitySqlAdapter.DeleteEntity(entity);
        }

        IEntityDTO _entityData = null;
    }
}
