/*
 * Keeps the entity's EntityData object from construction. Insert puts it back onto the given
 * entity before calling EntitySqlAdapter.InsertEntity, so the insert works from the carried data.
 */
using System;
using Csla.Server;
using Csla.Serialization.Mobile;
using Csla;

namespace CslaDBA
{
    [Serializable]
    public class EntityInsertCriteria : CriteriaBase, IEntityInsertCriteria
    {
        public EntityInsertCriteria(IEntity entity) : base(entity.GetType())
        {
            this._entityData = entity.EntityData;
        }

        public void Insert(IEntity entity)
        {
            entity.EntityData = this._entityData;
            EntitySqlAdapter.InsertEntity(entity);
        }

        IEntityDTO _entityData = null;
    }
}
