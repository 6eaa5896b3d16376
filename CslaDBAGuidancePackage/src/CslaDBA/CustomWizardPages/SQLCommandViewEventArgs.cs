/*
 * Event arguments that carry one typed value, used for SQL command changes.
 */
using System;

namespace CslaDBA.CustomWizardPages
{
    public class SQLCommandViewEventArgs<TEventArgs> : EventArgs
    {
        public TEventArgs Data;
        public SQLCommandViewEventArgs(TEventArgs data)
        {
            Data = data;
        }
    }
}
