/*
 * Supplies a recipe argument's starting value from connection strings in a configuration file when
 * the recipe begins. OnBeginRecipe gets the DTE service and looks in the solution for Web.config
 * if the selected project is a web project, otherwise App.config. It then opens that file as a
 * mapped exe configuration and returns its connection strings as an array, but only when there are
 * more than one. Configure ignores its attributes.
 */
namespace CslaDBA.ValueProviders {
	using System.Configuration;
	using System.Collections.Specialized;
	using System.Resources;
	using Microsoft.Practices.Common;
	using Microsoft.Practices.RecipeFramework;
	using Microsoft.Practices.RecipeFramework.Library;
	using Microsoft.Practices.RecipeFramework.Library.Services;
	using EnvDTE;

	internal class GetConnectionStringsProvider : ValueProvider, IAttributesConfigurable {

		public void Configure(StringDictionary attributes) {
		}

		public override bool OnBeginRecipe(object currentValue, out object newValue) {
			// A value that is already set is kept: the method reports no change and leaves
			// newValue null.
			if (currentValue == null) {
				DTE dte = (DTE)GetService(typeof(DTE), true);
				Project project = DteHelper.GetSelectedProject(dte);
				ProjectItem config;
				if (DteHelper.IsWebProject(project))
					config = dte.Solution.FindProjectItem("Web.config");
				else
					config = dte.Solution.FindProjectItem("App.config");
				if (config == null) {
					newValue = null;
					return false;
				}
				ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
				fileMap.ExeConfigFilename = config.get_FileNames(0);
				System.Configuration.Configuration cfg = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

				// With zero or one entry, nothing is returned. For example, a file with a single
				// string yields null and false.
				if (cfg.ConnectionStrings.ConnectionStrings.Count > 1) {
					string[] connectionStrings = new string[cfg.ConnectionStrings.ConnectionStrings.Count];
					for (int index = 0; index < cfg.ConnectionStrings.ConnectionStrings.Count; index++)
						connectionStrings[index] = cfg.ConnectionStrings.ConnectionStrings[index].ConnectionString;

					newValue = connectionStrings;
					return true;
				}
			}
			
			newValue = null;
			return false;
		}

	}
}
