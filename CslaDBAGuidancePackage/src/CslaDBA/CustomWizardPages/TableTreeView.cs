/*
 * Shows a DatabaseDescriptor as a WinForms tree. The project root holds the folders Tables, Views,
 * Stored Procedures and SQL Commands, and each entity node holds a code folder and a Columns
 * folder. Assigning DBDescriptor rebuilds the whole tree. On selection, OnAfterSelect passes the
 * node's Tag to the node's Select, and the handler wired to that node's SelectEvent raises one of
 * the typed public events. Each entity's "Include" context menu flips IncludeInModel on its
 * descriptor and rebuilds that node's children. OnSqlCommandAdded and OnSqlCommandDeleted keep the
 * SQL Command folder in step with outside changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;


using CslaDBA;
using CslaDBA.CustomWizardPages;

namespace CslaDBA.CustomWizardPages
{
    public class TableTreeView : TreeView
    {
        #region Events

        /// <summary>
        /// Declared as a plain EventHandler but raised with
        /// TreeViewEventArgs&lt;TableDescriptor&gt;, so subscribers must cast e to read the table.
        /// </summary>
        public event EventHandler MainCodeEntitySelected;
        public event EventHandler<TreeViewEventArgs<SqlCommandDescriptor>> SqlCmdSelected;
        public event EventHandler<TreeViewEventArgs<StoredProcedureDescriptor>> SprocNodeSelected;
        public event EventHandler<TreeViewEventArgs<TableDescriptor>> CodeEntitySetSelected;
        public event EventHandler<TreeViewEventArgs<TableDescriptor>> CodeEntitySelected;
        public event EventHandler<TreeViewEventArgs<TableDescriptor>> MainTableSelected;
        public event EventHandler<TreeViewEventArgs<DatabaseDescriptor>> ProjectSelected;
        public event EventHandler<TreeViewEventArgs<TableDescriptor>> TableSelected;
        public event EventHandler<TreeViewEventArgs<ColumnDescriptor>> ColumnSelected;

        #endregion

        /// <summary>
        /// Backing field for DBDescriptor; the tree is rebuilt each time it is assigned.
        /// </summary>
        private DatabaseDescriptor _dbDescriptor;

        public TableTreeView()
        {
        }

        /// <summary>
        /// A null parent clears the whole tree and makes the child the only root. A null child
        /// under a non-null parent is ignored.
        /// </summary>
        public void AddNode(BaseTreeNode child, BaseTreeNode parent)
        {
            if (parent == null)
            {
                Nodes.Clear();
                Nodes.Add(child);
            }
            else if (child != null)
            {
                parent.Nodes.Add(child);
            }
        }

        /// <summary>
        /// Searches the Name keys of nodes at every depth, not their Text, and returns the first
        /// match or null. Every column node has the Name "Column", so this cannot single out a
        /// column.
        /// </summary>
        public TreeNode GetNodeByName(string nodeName)
        {

            TreeNode[] _nodes = this.Nodes.Find(nodeName, true);

            if (_nodes.Length > 0) return _nodes[0];
            else return null;

        }

        private void _tableTree_AfterCheck(object sender, TreeViewEventArgs e)
        {
            OnAfterContexMenuItemCheck(sender, e);
        }

        /// <summary>
        /// Suspends repainting while many nodes are added and must be paired with TreeEndUpdate.
        /// </summary>
        public void TreeBeginUpdate()
        {
            this.BeginUpdate();
        }

        public void TreeEndUpdate()
        {
            this.EndUpdate();
        }

        #region Properties

        public DatabaseDescriptor DBDescriptor
        {
            get { return _dbDescriptor; }
            set
            {
                // Assigning null keeps the existing nodes, because BuildTreeView returns at once
                // for a null descriptor.
                _dbDescriptor = value;
                BuildTreeView();
            }
        }

        #endregion
        public void BuildTreeView()
        {
            // This return comes before TreeBeginUpdate, so it never leaves an update unpaired.
            if (_dbDescriptor == null) return;

            TreeBeginUpdate();

            #region Project
            //Create Root Node
            BaseTreeNode _rootNode = new ProjectNodeView();
            _rootNode.Text = DBDescriptor.Name;
            _rootNode.SelectEvent += new OnSelectDelegate(ProjectNode_SelectEvent);
            _rootNode.Tag = DBDescriptor;
            // A null parent makes AddNode clear the old tree, so a rebuild replaces the nodes
            // instead of adding a second root.
            AddNode(_rootNode, null);
            #endregion

            // MainTableNode: Tables
            FolderNodeView _mtTablesNode = new FolderNodeView();
            _mtTablesNode.Text = "Tables";
            // Name is the key that Nodes.Find and GetNodeByName match against; Text is only what
            // the user sees.
            _mtTablesNode.Name = "Tables";
            _mtTablesNode.SelectEvent += new OnSelectDelegate(MainTableNode_SelectEvent);

            _rootNode.Nodes.Add(_mtTablesNode);

            // MainTableNode: Views
            FolderNodeView _mtViewsNode = new FolderNodeView();
            _mtViewsNode.Text = "Views";
            _mtViewsNode.Name = "Views";
            _mtViewsNode.SelectEvent += new OnSelectDelegate(MainTableNode_SelectEvent);

            _rootNode.Nodes.Add(_mtViewsNode);


            // Append table and view nodes
            foreach (TableDescriptor table in DBDescriptor.TableDescriptors)
            {
                // Descriptors whose TableType is neither Table nor View get no node.
                if (table.TableType == TableDescriptor.TType.Table)
                    AppendTableNodes(_mtTablesNode, table);
                else if (table.TableType == TableDescriptor.TType.View)
                    AppendViewNodes(_mtViewsNode, table);
            }

            // MainTableNode: Stored Procs
            FolderNodeView _mspNode = new FolderNodeView();
            _mspNode.Name = "Stored Procedures";
            _mspNode.Text = "Stored Procedures";
            _mspNode.SelectEvent += new OnSelectDelegate(MainSprocNode_SelectEvent);

            _rootNode.Nodes.Add(_mspNode);

            //Append stored procedure nodes
            foreach (StoredProcedureDescriptor sproc in DBDescriptor.StoredProcedureDescriptors)
            {
                AppendSprocNodes(_mspNode, sproc);
            }

            // MainTableNode: SQL Command
            FolderNodeView _mscNode = new FolderNodeView();
            // The Name "SQL Command" differs from the Text "SQL Commands". OnSqlCommandAdded and
            // OnSqlCommandDeleted look the folder up by this Name, so the two must stay the same.
            _mscNode.Name = "SQL Command";
            _mscNode.Text = "SQL Commands";
            _mscNode.SelectEvent += new OnSelectDelegate(MainSqlCmdNode_SelectEvent);

            _rootNode.Nodes.Add(_mscNode);

            //Append SQL command nodes
            foreach (SqlCommandDescriptor sqlCmd in DBDescriptor.SqlCommandDescriptors)
            {
                AppendSqlCmdNodes(_mscNode, sqlCmd);
            }

            // Only the root is expanded, which shows the four folders with their contents still
            // collapsed.
            _rootNode.Expand();

            TreeEndUpdate();
        }


        /// <summary>
        /// Adds one table node, keyed by EntityName, with an "Include" menu. The menu item's Tag is
        /// the node and the node's Tag is the table, so the click handler can reach both.
        /// </summary>
        private void AppendTableNodes(BaseTreeNode tableMainNode, TableDescriptor table)
        {
            TableNodeView _tNode = new TableNodeView();
            _tNode.Text = table.EntityName;
            _tNode.Name = table.EntityName;
            _tNode.Tag = table;
            _tNode.SelectEvent += new OnSelectDelegate(TableNode_SelectEvent);

            ContextMenu _ctxMnu = new ContextMenu();
            MenuItem _mnuInclude = new MenuItem();
            _mnuInclude.Text = "Include";
            // The check mark starts out matching the table's IncludeInModel flag.
            _mnuInclude.Checked = table.IncludeInModel;
            _mnuInclude.Click += new EventHandler(OnAfterContexMenuItemCheck);
            _mnuInclude.Tag = _tNode;

            _ctxMnu.MenuItems.Add(_mnuInclude);

            _tNode.ContextMenu = _ctxMnu;

            // The code folder is added only for included tables and comes before the Columns
            // folder; the Columns folder is always added.
            this.AppendCodeNodes(_tNode, table);
            this.AppendColumnNodes(_tNode, table);

            tableMainNode.Nodes.Add(_tNode);
        }

        /// <summary>
        /// Builds the same structure as AppendTableNodes, but with a ViewNodeView so views are
        /// displayed apart from tables.
        /// </summary>
        private void AppendViewNodes(BaseTreeNode tableMainNode, TableDescriptor table)
        {
            ViewNodeView _tNode = new ViewNodeView();
            _tNode.Text = table.EntityName;
            _tNode.Name = table.EntityName;
            _tNode.Tag = table;
            _tNode.SelectEvent += new OnSelectDelegate(TableNode_SelectEvent);

            ContextMenu _ctxMnu = new ContextMenu();
            MenuItem _mnuInclude = new MenuItem();
            _mnuInclude.Text = "Include";
            _mnuInclude.Checked = table.IncludeInModel;
            _mnuInclude.Click += new EventHandler(OnAfterContexMenuItemCheck);
            _mnuInclude.Tag = _tNode;

            _ctxMnu.MenuItems.Add(_mnuInclude);

            _tNode.ContextMenu = _ctxMnu;

            this.AppendCodeNodes(_tNode, table);
            this.AppendColumnNodes(_tNode, table);

            tableMainNode.Nodes.Add(_tNode);
        }

        private void AppendSqlCmdNodes(BaseTreeNode tableMainNode, TableDescriptor table)
        {
            TableNodeView _tNode = new TableNodeView();
            _tNode.Text = table.EntityName;
            _tNode.Name = table.EntityName;
            _tNode.Tag = table;
            // Reuses the table node type, but selecting the node raises SqlCmdSelected, and the
            // Tag is read back with `as SqlCommandDescriptor`.
            _tNode.SelectEvent += new OnSelectDelegate(SqlCmdNode_SelectEvent);

            ContextMenu _ctxMnu = new ContextMenu();
            MenuItem _mnuInclude = new MenuItem();
            _mnuInclude.Text = "Include";
            _mnuInclude.Checked = table.IncludeInModel;
            _mnuInclude.Click += new EventHandler(OnAfterContexMenuItemCheck);
            _mnuInclude.Tag = _tNode;

            _ctxMnu.MenuItems.Add(_mnuInclude);

            _tNode.ContextMenu = _ctxMnu;

            this.AppendCodeNodes(_tNode, table);
            this.AppendColumnNodes(_tNode, table);

            tableMainNode.Nodes.Add(_tNode);
        }

        /// <summary>
        /// Builds the same structure for a stored procedure, and selecting the node raises
        /// SprocNodeSelected.
        /// </summary>
        private void AppendSprocNodes(BaseTreeNode mainSprocNode, StoredProcedureDescriptor sproc)
        {
            SprocNodeView _sprocNode = new SprocNodeView();
            _sprocNode.Tag = sproc;
            _sprocNode.Text = sproc.EntityName;
            _sprocNode.Name = sproc.EntityName;
            _sprocNode.SelectEvent += new OnSelectDelegate(SprocNode_SelectEvent);

            ContextMenu _ctxMnu = new ContextMenu();
            MenuItem _mnuInclude = new MenuItem();
            _mnuInclude.Text = "Include";
            _mnuInclude.Checked = sproc.IncludeInModel;
            _mnuInclude.Click += new EventHandler(OnAfterContexMenuItemCheck);
            _mnuInclude.Tag = _sprocNode;

            _ctxMnu.MenuItems.Add(_mnuInclude);

            _sprocNode.ContextMenu = _ctxMnu;

            this.AppendCodeNodes(_sprocNode, sproc);
            this.AppendColumnNodes(_sprocNode, sproc);

            mainSprocNode.Nodes.Add(_sprocNode);
        }

        /// <summary>
        /// Adds a "CslaDBACode" folder holding two file nodes, one for the entity and one for the
        /// entity set. For example, with EntityName "Customer" and FileType ".cs", the first node
        /// reads "Customer.cs".
        /// </summary>
        private void AppendCodeNodes(BaseTreeNode tableNode, TableDescriptor table)
        {

            // Excluded entities get no code folder, which is why the include toggle sets
            // IncludeInModel before calling this method.
            if (!table.IncludeInModel) return;
            
            FolderNodeView _codeNode = new FolderNodeView();
            _codeNode.Name = "CslaDBACode";
            _codeNode.Text = "CslaDBACode";
            _codeNode.SelectEvent += new OnSelectDelegate(MainCodeEntityNode_SelectEvent);
            // The folder carries the table so that MainCodeEntitySelected can report which table
            // it belongs to.
            _codeNode.Tag = table;

            CodeNodeView _cNodeEntity = new CodeNodeView();
            _cNodeEntity.SelectEvent += new OnSelectDelegate(CodeEntityNode_SelectEvent);
            _cNodeEntity.Text = table.EntityName + DBDescriptor.FileType;
            _cNodeEntity.Tag = table;

            _codeNode.Nodes.Add(_cNodeEntity);

            _cNodeEntity = new CodeNodeView();
            _cNodeEntity.SelectEvent += new OnSelectDelegate(CodeEntitySetNode_SelectEvent);
            _cNodeEntity.Text = table.EntitySetName + DBDescriptor.FileType;
            _cNodeEntity.Tag = table;

            _codeNode.Nodes.Add(_cNodeEntity);

            tableNode.Nodes.Add(_codeNode);
        }

        /// <summary>
        /// Builds the Columns folder, which is added even when the table has no columns.
        /// </summary>
        private void AppendColumnNodes(BaseTreeNode tableNode, TableDescriptor table)
        {
            FolderNodeView _colMainNode = new FolderNodeView();
            _colMainNode.Name = "Columns";
            _colMainNode.Text = "Columns";
            _colMainNode.SelectEvent += new OnSelectDelegate(MainColumnNode_SelectEvent);

            foreach (ColumnDescriptor cd in table.ColumnDescriptors)
            {
                BaseTreeNode _columnNode;
                // A column that is both a primary and a foreign key is shown as a primary key,
                // because that check comes first.
                if (cd.IsPrimaryKey)
                    _columnNode = new PKColumnNodeView();
                else if (cd.IsForeignKey)
                    _columnNode = new FKColumnNodeView();
                else
                    _columnNode = new ColumnNodeView();

                _columnNode.SelectEvent += new OnSelectDelegate(ColumnNode_SelectEvent);
                _columnNode.Name = "Column";
                _columnNode.Text = cd.EntityPropertyName;
                _columnNode.Tag = cd;

                _colMainNode.Nodes.Add(_columnNode);
            }

            tableNode.Nodes.Add(_colMainNode);
        }
        /// <summary>
        /// The base call runs first, so ordinary AfterSelect subscribers are notified before the
        /// typed events. Nodes that are not BaseTreeNode raise no typed event.
        /// </summary>
        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            base.OnAfterSelect(e);

            BaseTreeNode _baseNode = e.Node as BaseTreeNode;
            if (_baseNode != null)
                _baseNode.Select(new BaseTreeNodeSelectArg(e.Node.Tag));

            // Gives focus back to the tree after the handlers have run.
            e.Node.TreeView.Focus();
        }

        #region NodeEvent implementation

        public void ProjectNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnProjectSelected(new TreeViewEventArgs<DatabaseDescriptor>(arg.Value as DatabaseDescriptor));
        }
        /// <summary>
        /// Selecting the Tables or Views folder raises TableSelected with null event arguments, so
        /// subscribers must accept a null e.
        /// </summary>
        public void MainTableNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnTableSelected(null);
        }

        /// <summary>
        /// A folder selection raises the event with null arguments, as for the table folders.
        /// </summary>
        public void MainSprocNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnSprocSelected(null);
        }
        public void TableNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            // With `as`, a Tag of another type gives event data that is null instead of an
            // exception.
            OnTableSelected(new TreeViewEventArgs<TableDescriptor>(arg.Value as TableDescriptor));
        }
        public void MainColumnNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnColumnSelected(null);
        }

        public void ColumnNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnColumnSelected(new TreeViewEventArgs<ColumnDescriptor>(arg.Value as ColumnDescriptor));
        }

        public void SprocNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnSprocSelected(new TreeViewEventArgs<StoredProcedureDescriptor>(arg.Value as StoredProcedureDescriptor));
        }

        /// <summary>
        /// Selecting the SQL Commands folder raises SqlCmdSelected with null arguments.
        /// </summary>
        public void MainSqlCmdNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnSqlCmdSelected(null);
        }

        public void SqlCmdNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnSqlCmdSelected(new TreeViewEventArgs<SqlCommandDescriptor>(arg.Value as SqlCommandDescriptor));
        }
        
        /// <summary>
        /// The code folder and both code file nodes carry the same table in their Tag; the handler
        /// chosen decides which event is raised.
        /// </summary>
        public void MainCodeEntityNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnMainCodeEntitySelected(new TreeViewEventArgs<TableDescriptor>(arg.Value as TableDescriptor));
        }
        public void CodeEntityNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnCodeEntitySelected(new TreeViewEventArgs<TableDescriptor>(arg.Value as TableDescriptor));
        }
        public void CodeEntitySetNode_SelectEvent(BaseTreeNodeSelectArg arg)
        {
            OnCodeEntitySetSelected(new TreeViewEventArgs<TableDescriptor>(arg.Value as TableDescriptor));
        }

        public void OnAfterNodeSelect(object sender, EventArgs e)
        {
        }
        #endregion

        #region TreeViewColumn Event
        /// <summary>
        /// Toggles the entity's inclusion. When the item is checked, all children are removed,
        /// including the columns, and the entity is excluded. When it is unchecked, IncludeInModel
        /// is set before the rebuild, so AppendCodeNodes does not return early, and both folders
        /// are restored.
        /// </summary>
        public void OnAfterContexMenuItemCheck(object sender, EventArgs e)
        {
            MenuItem _mnuItem = sender as MenuItem;
            if (_mnuItem != null)
            {
                // The menu item's Tag is the node set in the Append methods, and that node's Tag
                // is the descriptor changed here.
                BaseTreeNode _tableNode = (BaseTreeNode)_mnuItem.Tag;
                TableDescriptor table = (TableDescriptor)_tableNode.Tag;
                if (_mnuItem.Checked)
                {
                    // The children are cleared before any rebuild, so repeated toggles never
                    // duplicate the folders.
                    _tableNode.Nodes.Clear();
                    _mnuItem.Checked = false;
                    table.IncludeInModel = false;
                }
                else if (!_mnuItem.Checked)
                {
                    table.IncludeInModel = true;
                    _tableNode.Nodes.Clear();
                    AppendCodeNodes(_tableNode, table);
                    this.AppendColumnNodes(_tableNode, table);
                    _mnuItem.Checked = true;
                }
            }
        }
        #endregion

        #region Events

        protected virtual void OnColumnSelected(TreeViewEventArgs<ColumnDescriptor> eventArgs)
        {
            // The null check skips raising the event when nobody has subscribed.
            if (this.ColumnSelected != null)
            {
                this.ColumnSelected(this, eventArgs);
            }
        }

        protected virtual void OnTableSelected(TreeViewEventArgs<TableDescriptor> eventArgs)
        {
            if (this.TableSelected != null)
            {
                this.TableSelected(this, eventArgs);
            }
        }

        protected virtual void OnProjectSelected(TreeViewEventArgs<DatabaseDescriptor> eventArgs)
        {
            if (this.ProjectSelected != null)
            {
                this.ProjectSelected(this, eventArgs);
            }
        }


        protected virtual void OnMainTableNodeSelected(TreeViewEventArgs<TableDescriptor> eventArgs)
        {
            if (this.MainTableSelected != null)
            {
                this.MainTableSelected(this, eventArgs);
            }
        }

        protected virtual void OnCodeEntitySelected(TreeViewEventArgs<TableDescriptor> eventArgs)
        {
            if (this.CodeEntitySelected != null)
            {
                this.CodeEntitySelected(this, eventArgs);
            }
        }

        protected virtual void OnCodeEntitySetSelected(TreeViewEventArgs<TableDescriptor> eventArgs)
        {
            if (this.CodeEntitySetSelected != null)
            {
                this.CodeEntitySetSelected(this, eventArgs);
            }
        }

        protected virtual void OnSprocSelected(TreeViewEventArgs<StoredProcedureDescriptor> eventArgs)
        {
            if (this.SprocNodeSelected != null)
            {
                this.SprocNodeSelected(this, eventArgs);
            }
        }

        protected virtual void OnSqlCmdSelected(TreeViewEventArgs<SqlCommandDescriptor> eventArgs)
        {
            if (this.SqlCmdSelected != null)
            {
                this.SqlCmdSelected(this, eventArgs);
            }
        }

        /// <summary>
        /// Appends the new command's node to the folder found by its Name, "SQL Command". This runs
        /// outside BeginUpdate, so the tree repaints at once.
        /// </summary>
        public void OnSqlCommandAdded(SQLCommandViewEventArgs<SqlCommandDescriptor> eventArgs)
        {
            BaseTreeNode node = GetNodeByName("SQL Command") as BaseTreeNode;

            AppendSqlCmdNodes(node, eventArgs.Data);
        }

        public void OnSqlCommandDeleted(SQLCommandViewEventArgs<SqlCommandDescriptor> eventArgs)
        {
            // Removes the node of the command's entity name from the "SQL Command" folder.
            TreeNode node = GetNodeByName("SQL Command").Nodes[eventArgs.Data.EntityName];
            // The string indexer returns null when no child has that key, so deleting an unknown
            // command changes nothing.
            if (node != null)
                node.Remove();
        }

        /// <summary>
        /// Raises MainCodeEntitySelected with TreeViewEventArgs&lt;TableDescriptor&gt; in its plain
        /// EventArgs slot.
        /// </summary>
        protected virtual void OnMainCodeEntitySelected(TreeViewEventArgs<TableDescriptor> eventArgs)
        {
            if (this.MainCodeEntitySelected != null)
            {
                this.MainCodeEntitySelected(this, eventArgs);
            }
        }

        #endregion
    }
    
}
