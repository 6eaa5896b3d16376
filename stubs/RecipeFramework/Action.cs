// Stand-in for the Guidance Automation recipe framework's Action (not available): the host sets
// the [Input] properties, hands in its services through ServiceProvider, runs Execute and reads
// the [Output] properties.
using System;

namespace Microsoft.Practices.RecipeFramework
{
    public abstract class Action
    {
        /// <summary>The host's services (DTE, IDictionaryService, ...).</summary>
        public IServiceProvider ServiceProvider { get; set; }

        public abstract void Execute();

        public abstract void Undo();

        protected object GetService(Type serviceType)
        {
            return ServiceProvider == null ? null : ServiceProvider.GetService(serviceType);
        }

        /// <summary>With ensureExists a missing service throws instead of giving null.</summary>
        protected T GetService<T>(bool ensureExists)
        {
            object service = GetService(typeof(T));
            if (service == null && ensureExists)
                throw new InvalidOperationException("Service " + typeof(T).FullName + " is not available.");
            return (T)service;
        }
    }
}
