// Stand-in for the Guidance Automation wizard framework's page base (not available): a page is a
// UserControl shown in a wizard form and takes its services from that form.
using System;
using System.Windows.Forms;

namespace Microsoft.WizardFramework
{
    public class WizardPage : UserControl
    {
        readonly Form _wizard;

        public WizardPage(Form wizard)
        {
            _wizard = wizard;
        }

        public Form Wizard
        {
            get { return _wizard; }
        }

        protected override object GetService(Type service)
        {
            IServiceProvider provider = _wizard as IServiceProvider;
            object result = provider == null ? null : provider.GetService(service);
            return result ?? base.GetService(service);
        }
    }
}
