namespace CslaDBA
{
    /// <summary>
    /// Interface implemented by Business Objects and Collections.
    /// </summary>
    public interface IBusinessEntity : IEntity, System.ComponentModel.IEditableObject
    {
        /// <summary>
        /// Returns the entity after saving, which callers should use in place of the one they held
        /// before.
        /// </summary>
        IEntity Save();

        bool IsDirty { get; }
        bool IsNew { get; }
        bool IsDeleted { get; }
        bool IsValid { get; }
        bool IsSavable { get; }
    }
}
