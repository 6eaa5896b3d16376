// Stand-in for the Guidance Automation wizard framework's WizardForm (not available): the form
// that shows the wizard pages; it hands its pages the services of the host (DTE,
// IDictionaryService, ...).
using System;
using System.Windows.Forms;

namespace Microsoft.Practices.WizardFramework
{
    public class WizardForm : Form, IServiceProvider
    {
        readonly IServiceProvider _host;

        public WizardForm(IServiceProvider host)
        {
            _host = host;
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            object service = _host == null ? null : _host.GetService(serviceType);
            return service ?? base.GetService(serviceType);
        }
    }
}
