// Stand-in for the Guidance Automation recipe framework's ValueProvider (not available): the host
// calls OnBeginRecipe when a recipe starts and OnArgumentChanged when another argument changes;
// a true result makes newValue the argument's value.
using System;

namespace Microsoft.Practices.RecipeFramework
{
    public abstract class ValueProvider
    {
        /// <summary>The host's services (DTE, IDictionaryService holding the arguments, ...).</summary>
        public IServiceProvider ServiceProvider { get; set; }

        public virtual bool OnBeginRecipe(object currentValue, out object newValue)
        {
            newValue = currentValue;
            return false;
        }

        public virtual bool OnArgumentChanged(string changedArgumentName, object changedArgumentValue, object currentValue, out object newValue)
        {
            newValue = currentValue;
            return false;
        }

        protected object GetService(Type serviceType, bool ensureExists)
        {
            object service = ServiceProvider == null ? null : ServiceProvider.GetService(serviceType);
            if (service == null && ensureExists)
                throw new InvalidOperationException("Service " + serviceType.FullName + " is not available.");
            return service;
        }

        protected T GetService<T>(bool ensureExists)
        {
            return (T)GetService(typeof(T), ensureExists);
        }
    }
}
