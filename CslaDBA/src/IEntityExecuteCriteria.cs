namespace CslaDBA
{
    /// <summary>
    /// Defines interface implemented by Business Objects execute criteria classes that request
    /// a DALFactoryObject execute an entity with a non-query resultset
    /// </summary>
    public interface IEntityExecuteCriteria
    {
        /// <summary>
        /// Runs a command for the entity that returns no result set.
        /// </summary>
        void Execute(IEntity enity);
    }
}
