// Stand-in for the Guidance Automation wizard framework's CustomWizardPage (not available): the
// base of a package's own wizard pages, with the info panel the framework fills with help text
// (none in this stand-in, so it stays hidden).
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WizardFramework;

namespace Microsoft.Practices.WizardFramework
{
    public class CustomWizardPage : WizardPage, ISupportInitialize
    {
        protected Panel infoPanel;

        public CustomWizardPage(WizardForm parent)
            : base(parent)
        {
            infoPanel = new Panel();
            infoPanel.Name = "infoPanel";
            infoPanel.Visible = false;
            Controls.Add(infoPanel);
        }

        public virtual void BeginInit()
        {
        }

        public virtual void EndInit()
        {
        }
    }
}
