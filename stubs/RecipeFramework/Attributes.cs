// Stand-in for the Guidance Automation recipe framework's argument attributes (not available):
// the host reads them to know which action properties it fills before and reads after Execute.
using System;

namespace Microsoft.Practices.RecipeFramework
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputAttribute : Attribute
    {
        /// <summary>A required input must have a value before the action runs.</summary>
        public bool Required { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutputAttribute : Attribute
    {
    }
}

namespace Microsoft.Practices.ComponentModel
{
    /// <summary>Names a service the component needs from its host.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ServiceDependencyAttribute : Attribute
    {
        public ServiceDependencyAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; private set; }
    }
}

namespace Microsoft.Practices.Common
{
    using System.Collections.Specialized;

    /// <summary>Takes the attributes the recipe gives a value provider or action.</summary>
    public interface IAttributesConfigurable
    {
        void Configure(StringDictionary attributes);
    }
}
