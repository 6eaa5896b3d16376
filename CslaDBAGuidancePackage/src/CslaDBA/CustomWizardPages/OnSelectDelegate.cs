/*
 * Declares a void callback type that takes one BaseTreeNodeSelectArg and returns nothing.
 */
namespace CslaDBA.CustomWizardPages {
	using System.Windows.Forms;
	using Microsoft.WizardFramework;
	using Microsoft.Practices.RecipeFramework;
	using Microsoft.Practices.RecipeFramework.Library;
	using EnvDTE;

	public delegate void OnSelectDelegate(BaseTreeNodeSelectArg arg);
}
