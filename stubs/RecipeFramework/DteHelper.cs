// Stand-in for the Guidance Automation library's DteHelper (not available): small questions asked
// of Visual Studio's automation model (EnvDTE).
using System;
using EnvDTE;

namespace Microsoft.Practices.RecipeFramework.Library
{
    public static class DteHelper
    {
        // Project kind of a Visual Studio web site project.
        const string WebSiteProjectKind = "{E24C65DC-7377-472B-9ABA-BC803B73C61A}";

        /// <summary>The first active project (the one selected or holding the selection), or null.</summary>
        public static Project GetSelectedProject(DTE dte)
        {
            Array projects = dte.ActiveSolutionProjects as Array;
            if (projects == null || projects.Length == 0)
                return null;
            return projects.GetValue(0) as Project;
        }

        /// <summary>The project's default namespace (C#) or root namespace (VB).</summary>
        public static string GetProjectNamespace(Project project)
        {
            if (project == null)
                return null;
            try
            {
                return (string)project.Properties.Item("DefaultNamespace").Value;
            }
            catch (ArgumentException)
            {
                return (string)project.Properties.Item("RootNamespace").Value;
            }
        }

        public static bool IsWebProject(Project project)
        {
            return project != null && string.Equals(project.Kind, WebSiteProjectKind, StringComparison.OrdinalIgnoreCase);
        }
    }
}
