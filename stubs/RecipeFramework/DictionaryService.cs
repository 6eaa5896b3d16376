// Stand-in for the Guidance Automation library's dictionary service (not available): the recipe
// arguments by name, which the host hands to actions, value providers and wizard pages.
using System.Collections;
using System.ComponentModel.Design;

namespace Microsoft.Practices.RecipeFramework.Library.Services
{
    public class DictionaryService : IDictionaryService
    {
        readonly Hashtable _values = new Hashtable();

        public object GetKey(object value)
        {
            foreach (DictionaryEntry entry in _values)
                if (Equals(entry.Value, value))
                    return entry.Key;
            return null;
        }

        public object GetValue(object key)
        {
            return _values[key];
        }

        public void SetValue(object key, object value)
        {
            _values[key] = value;
        }
    }
}
