namespace CslaDBA
{
    /// <summary>
    /// Defines interface implemented by Business Objects insert criteria classes that request a DALFactoryObject
    /// insert a set of entities.
    /// </summary>
    public interface IEntitySetInsertCriteria
    {
        /// <summary>
        /// Inserts every entity held in the given set.
        /// </summary>
        void Insert(IEntitySet entity);
    }
}
