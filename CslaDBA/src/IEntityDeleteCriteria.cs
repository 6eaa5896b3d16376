namespace CslaDBA
{
    /// <summary>
    /// Defines interface implemented by Business Objects delete criteria classes that request a DALFactoryObject
    /// delete an existing EntityObjectEntity.
    /// </summary>
    public interface IEntityDeleteCriteria
    {
        /// <summary>
        /// Removes the given entity's row through the data layer.
        /// </summary>
        void Delete(IEntity enity);
    }
}
