namespace CslaDBA
{
    /// <summary>
    /// Defines interface implemented by Business Objects Fetch criteria classes that request a DALFactoryObject
    /// fetch an existing set of entities.
    /// </summary>
    public interface IEntitySetFetchCriteria
    {
        /// <summary>
        /// Loads matching entities into the given set.
        /// </summary>
        void Fetch(IEntitySet enity);
    }
}
