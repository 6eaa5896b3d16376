namespace CslaDBA
{
    /// <summary>
    /// Interface implemented by Business EntitySet, has an extra method Save. 
    /// </summary> 
    public interface IBusinessEntitySet : IEntitySet
    {
        /// <summary>
        /// Returns the saved set, which callers should use in place of the one they held before.
        /// </summary>
        IBusinessEntitySet Save();

        bool IsDirty { get; }
        bool IsSavable { get; }
        bool IsValid { get; }

        /// <summary>
        /// Hides the CreateEntity declared on IEntitySet with an identical signature.
        /// </summary>
        IEntity CreateEntity();
    }
}
