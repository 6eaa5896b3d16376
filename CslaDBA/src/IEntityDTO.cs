using System.Collections;

namespace CslaDBA
{
    /// <summary>
    /// Interface to be implemented by DAL entity object types.
    /// </summary>
    public interface IEntityDTO
    {
        int Count { get; }
        IDictionary DataDictionary { get; set; }
        /// <summary>
        /// Keeps the values as first loaded, so that HasChanged and HasValueChanged can compare
        /// against them.
        /// </summary>
        IDictionary OriginalDataDictionary { get; set; }

        object GetValue(string name);
        /// <summary>
        /// Returns true when the stored value changed, and generated CSLA setters depend on this
        /// result.
        /// </summary>
        bool SetValue(string name, object value);

        bool HasChanged();
        bool HasValueChanged(string name);
    }
}
