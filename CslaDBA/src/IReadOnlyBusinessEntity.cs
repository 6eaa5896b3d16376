namespace CslaDBA
{
    /// <summary>
    /// Interface implemented by read-only Business Objects (CslaDBAFactory finds them by this name).
    /// </summary>
    public interface IReadOnlyBusinessEntity : IEntity
    {
    }
}
