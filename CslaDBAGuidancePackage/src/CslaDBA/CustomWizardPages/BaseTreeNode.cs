using System;
using System.Windows.Forms;

namespace CslaDBA.CustomWizardPages
{
    /// <summary>
    /// Tree node that shows one image of the tree's image list and passes its selection on to
    /// whoever listens on SelectEvent.
    /// </summary>
    public class BaseTreeNode : TreeNode
    {
        public event OnSelectDelegate SelectEvent;

        public BaseTreeNode(string imageKey)
        {
            ImageKey = imageKey;
            SelectedImageKey = imageKey;
        }

        public void Select(BaseTreeNodeSelectArg arg)
        {
            if (SelectEvent != null)
                SelectEvent(arg);
        }
    }
}
