using Microsoft.Practices.RecipeFramework;
using System.ComponentModel;

namespace CslaDBAGuidancePackageInstaller
{
    /// <summary>
    /// Project installer class.
    /// </summary>
    [ToolboxItem(false)]
    public class InstallerClass : ManifestInstaller
    {
        /// <summary>
        /// Class constructor.
        /// </summary>
        public InstallerClass()
            : base()
        {
        }
    }
}
