/*
 * Declares the tree node kinds as BaseTreeNode subclasses that differ only in the image key they
 * pass to the base constructor. A node's class therefore tells both what it stands for and which
 * icon it shows.
 */
using System;

namespace CslaDBA.CustomWizardPages
{
    // The node kinds of TableTreeView; each shows its own image of the wizard page's imageList2.

    public class ProjectNodeView : BaseTreeNode
    {
        public ProjectNodeView() : base("Database.ico") { }
    }

    public class FolderNodeView : BaseTreeNode
    {
        public FolderNodeView() : base("Folder.ico") { }
    }

    public class TableNodeView : BaseTreeNode
    {
        public TableNodeView() : base("Table.ico") { }
    }

    public class ViewNodeView : BaseTreeNode
    {
        public ViewNodeView() : base("view.ico") { }
    }

    public class SprocNodeView : BaseTreeNode
    {
        public SprocNodeView() : base("StoredProcedure.ico") { }
    }

    public class CodeNodeView : BaseTreeNode
    {
        public CodeNodeView() : base("CSharpCode.ico") { }
    }

    public class ColumnNodeView : BaseTreeNode
    {
        public ColumnNodeView() : base("Column.ico") { }
        /// <summary>
        /// Lets the primary and foreign key column nodes pass their own image while still being
        /// ColumnNodeView, so a type test for ColumnNodeView matches all three column kinds.
        /// </summary>
        protected ColumnNodeView(string imageKey) : base(imageKey) { }
    }

    public class PKColumnNodeView : ColumnNodeView
    {
        public PKColumnNodeView() : base("PrimaryKey.ico") { }
    }

    public class FKColumnNodeView : ColumnNodeView
    {
        public FKColumnNodeView() : base("ForeignKey.ico") { }
    }
}
