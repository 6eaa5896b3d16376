using System;
using System.Globalization;
using System.Collections.Specialized;
using System.ComponentModel.Design;
using Microsoft.Practices.Common;
using Microsoft.Practices.RecipeFramework;

namespace CallaRel.EnterpriseLibraryGuidance.ValueProviders
{
    /// <summary>
    /// Computes the key file path for strong naming from two wizard arguments named through
    /// attributes.
    /// </summary>
    public class KeyFilePathValueProvider : ValueProvider, IAttributesConfigurable
    {
        #region Constants

        public const string KeyFileNameArgumentAttribute = "KeyFileNameArgument";
        public const string EnableStrongNamingArgumentAttribute = "EnableStrongNamingArgument";

        #endregion

        #region Fields
        private StringDictionary m_Attributes;
        #endregion

        #region Methods

        /// <summary>
        /// This method provides a hook for derived classes
        ///  to handle if a target argument value changes
        /// </summary>
        /// <param name="changedArgumentName">The name of the argument that changed</param>
        /// <param name="changedArgumentValue">The value for the target argument that changed</param>
        /// <param name="currentValue">The current target value</param>
        /// <param name="newValue">The value to update the target argument to.</param>
        /// <returns>A boolean that if true means the newValue should be used as the new target value</returns>
        public override bool OnArgumentChanged(String changedArgumentName, Object changedArgumentValue, Object currentValue, out Object newValue)
        {
            string enableStrongNamingArgument = m_Attributes[EnableStrongNamingArgumentAttribute];
            string keyFileNameArgument = m_Attributes[KeyFileNameArgumentAttribute];
            IDictionaryService dictionaryService = GetService<IDictionaryService>(true);

            bool isStrongNamingEnabled = false;
            // A missing strong-naming value counts as disabled.
            if (dictionaryService.GetValue(enableStrongNamingArgument) != null)
            {
                isStrongNamingEnabled = (bool)dictionaryService.GetValue(enableStrongNamingArgument);
            }
            string keyFileName = (string)dictionaryService.GetValue(keyFileNameArgument);
            if (isStrongNamingEnabled)
            {
                // The path points one folder up, for example a key file "My.snk" gives
                // "..\My.snk".
                newValue = String.Format(CultureInfo.CurrentUICulture, "..\\{0}", keyFileName);
            }
            else
            {
                newValue = String.Empty;
            }
            // Always returns true, so the target argument is overwritten on every change, with an
            // empty string when strong naming is off.
            return true;
        }


        /// <summary>
        /// Configures the value provider based on the specified attributes.
        /// </summary>
        /// <param name="attributes">The attributes that should be used to configure the value provider.</param>
        /// <exception cref="ArgumentNullException"><paramref name="attributes"/> is null (Nothing in Visual Basic).</exception>
        /// <exception cref="ArgumentException">A required attribute was missing.</exception>
        public void Configure(StringDictionary attributes)
        {
            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }
            if (!attributes.ContainsKey(EnableStrongNamingArgumentAttribute))
            {
                throw new ArgumentException(EnableStrongNamingArgumentAttribute);
            }
            if (!attributes.ContainsKey(KeyFileNameArgumentAttribute))
            {
                throw new ArgumentException(KeyFileNameArgumentAttribute);
            }
            // Both attribute names are checked here, so OnArgumentChanged can rely on them being
            // present.
            m_Attributes = attributes;
        }
        #endregion
    }
}
