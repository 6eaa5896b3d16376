namespace CslaDBA
{
    /// <summary>
    /// Defines interface implemented by Business Objects delete criteria classes that request a DALFactoryObject
    /// delete a set of entities.
    /// </summary>
    public interface IEntitySetDeleteCriteria
    {
        /// <summary>
        /// Takes no entity; the criteria object itself decides which rows are deleted.
        /// </summary>
        void Delete();

    }
}
