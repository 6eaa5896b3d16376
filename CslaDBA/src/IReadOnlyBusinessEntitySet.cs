namespace CslaDBA
{
    /// <summary>
    /// Interface implemented by read-only Business EntitySets; an IEntitySet, so the SQL-command and
    /// stored-procedure fetches can fill it.
    /// </summary>
    public interface IReadOnlyBusinessEntitySet : IEntitySet
    {
    }
}
