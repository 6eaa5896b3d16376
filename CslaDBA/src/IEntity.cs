namespace CslaDBA
{
    /// <summary>
    /// Interface implemented by entity objects
    /// </summary>
    public interface IEntity
    {
        /// <summary>
        /// Holds the raw column values behind the entity's properties.
        /// </summary>
        IEntityDTO EntityData
        {
            get;
            set;
        }

        /// <summary>
        /// Command text that the data layer may use instead of generated SQL.
        /// </summary>
        string SqlCommand { get; set; }
    }
}
