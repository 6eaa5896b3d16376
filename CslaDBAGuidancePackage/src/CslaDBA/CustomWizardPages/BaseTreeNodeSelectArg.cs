using System;

namespace CslaDBA.CustomWizardPages
{
    /// <summary>
    /// Carries the value behind a selected node, such as its descriptor.
    /// </summary>
    public class BaseTreeNodeSelectArg
    {
        public object Value;
        public BaseTreeNodeSelectArg(object value)
        {
            Value = value;
        }
    }
}
