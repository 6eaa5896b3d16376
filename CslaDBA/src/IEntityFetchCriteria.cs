namespace CslaDBA
{
    /// <summary>
    /// Defines interface implemented by Business Objects Fetch criteria classes that request a DALFactoryObject
    /// fetch an existing EntityObjectEntity.
    /// </summary>
    public interface IEntityFetchCriteria
    {
        /// <summary>
        /// Fills the given entity from its stored row.
        /// </summary>
        void Fetch(IEntity enity);
    }
}
