/*
 * Event arguments that carry one selected item of any type in Data.
 */
using System;

namespace CslaDBA.CustomWizardPages
{
    public class TreeViewEventArgs<TEventArgs> : EventArgs
    {
        public TEventArgs Data;
        public TreeViewEventArgs( TEventArgs data)
        {
            Data = data;
        }
    }
}
