/*
 * Saves the open Visual Studio solution under a new name. A relative name is resolved against the
 * current solution's folder. The old .sln file and its matching .suo file are then deleted, unless
 * the new path resolves to the same file.
 */
using System.IO;
using EnvDTE;
using Microsoft.Practices.ComponentModel;
using Microsoft.Practices.RecipeFramework;

namespace CallaRel.EnterpriseLibraryGuidance.Actions
{
    [ServiceDependency(typeof(DTE))]
    public class RenameSolutionAction : Action
    {
        private string m_NewSolutionName;

        [Input(Required = true)]
        public string NewSolutionName
        {
            get { return m_NewSolutionName; }
            set { m_NewSolutionName = value; }
        }

        public override void Execute()
        {
            DTE dte = GetService<DTE>(true);
            string newSlnFullName = this.NewSolutionName;
            // The solution's "Path" property holds the full path of the current .sln file, and its
            // folder is the base for relative names.
            string slnPath = (string)dte.Solution.Properties.Item("Path").Value;
            string slnBaseDir = Path.GetDirectoryName(slnPath);
            // For example, with the solution at C:\Work\Old.sln, the name "Sub\New.sln" becomes
            // C:\Work\Sub\New.sln.
            if (!Path.IsPathRooted(this.NewSolutionName))
            {
                newSlnFullName = Path.Combine(slnBaseDir, this.NewSolutionName);
            }
            // Creates the target folder so SaveAs can write into a subfolder that does not exist
            // yet; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(newSlnFullName));
            dte.Solution.SaveAs(newSlnFullName);
            // Under its own name the solution is only saved; its files stay.
            if (string.Equals(Path.GetFullPath(newSlnFullName), Path.GetFullPath(slnPath), System.StringComparison.OrdinalIgnoreCase))
                return;
            // The old file is deleted only after SaveAs has returned, so a failed save leaves the
            // original solution in place.
            File.Delete(slnPath);

            // clean up any .suo files.
            string slnSuoFilename = Path.GetFileNameWithoutExtension(slnPath) + ".suo";
            string slnSuoPath = Path.Combine(slnBaseDir, slnSuoFilename);
            File.Delete(slnSuoPath);
        }

        public override void Undo()
        {
        }
    }
}
