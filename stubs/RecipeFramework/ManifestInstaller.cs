// Stand-in for the Guidance Automation recipe framework's ManifestInstaller (not available): the
// installer a guidance package's installer class derives from; InstallUtil finds it through
// RunInstaller and runs Install/Commit/Rollback/Uninstall as System.Configuration.Install does.
using System.ComponentModel;
using System.Configuration.Install;

namespace Microsoft.Practices.RecipeFramework
{
    [RunInstaller(true)]
    public abstract class ManifestInstaller : Installer
    {
        protected ManifestInstaller()
        {
        }
    }
}
