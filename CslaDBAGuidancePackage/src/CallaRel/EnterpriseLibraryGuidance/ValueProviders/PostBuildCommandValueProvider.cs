using System;
using Microsoft.Practices.Common;
using Microsoft.Practices.RecipeFramework;
using System.Collections.Specialized;
using System.ComponentModel.Design;

namespace CallaRel.EnterpriseLibraryGuidance.ValueProviders
{
    /// <summary>
    /// A value provider that generates a post-build command to copy the product to the assemblies directory.
    /// </summary>
    public class PostBuildCommandValueProvider : ValueProvider, IAttributesConfigurable
    {
        /// <summary>
        /// The attribute for the argument that identifies the path to Enterprise Library itself.
        /// </summary>
        public const string EnterpriseLibraryPathArgumentAttribute = "EnterpriseLibraryPathArgument";

        /// <summary>
        /// The attributes.
        /// </summary>
        private StringDictionary m_Attributes;

        /// <summary>
        /// Ignores which argument changed. It always rebuilds the command and returns true. For
        /// example, a path of C:\Lib gives COPY /Y "$(TargetPath)" "C:\Lib". A null path gives an
        /// empty quoted destination.
        /// </summary>
        public override bool OnArgumentChanged(string changedArgumentName, object changedArgumentValue, object currentValue, out object newValue)
        {
            // The attribute's value is the name of another recipe argument, and that argument
            // holds the path.
            var enterpriseLibraryPathArgumentName = m_Attributes[EnterpriseLibraryPathArgumentAttribute];
            var dictionaryService = this.GetService<IDictionaryService>(true);
            var enterpriseLibraryPath = (string)dictionaryService.GetValue(enterpriseLibraryPathArgumentName);
            newValue = string.Format("COPY /Y \"$(TargetPath)\" \"{0}\"", enterpriseLibraryPath);
            return true;
        }

        /// <summary>
        /// Must run before OnArgumentChanged, which reads m_Attributes. Rejects null and attributes
        /// lacking the path-argument key.
        /// </summary>
        public void Configure(StringDictionary attributes)
        {
            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }
            if (!attributes.ContainsKey(EnterpriseLibraryPathArgumentAttribute))
            {
                throw new ArgumentException(EnterpriseLibraryPathArgumentAttribute);
            }
            m_Attributes = attributes;
        }
    }
}
