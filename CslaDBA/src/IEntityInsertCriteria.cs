namespace CslaDBA
{
    /// <summary>
    /// Defines interface implemented by Business Objects insert criteria classes that request a DALFactoryObject
    /// create a new EntityObjectEntity.
    /// </summary>
    public interface IEntityInsertCriteria
    {
        /// <summary>
        /// Creates a new row from the given entity's values.
        /// </summary>
        void Insert(IEntity enity);
    }
}
