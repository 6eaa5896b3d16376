/*
 * Drives the wizard's TableTreeView and SQLCommandView as a user would, by setting SelectedNode,
 * clicking menu items and pressing buttons. The first two tests use an in-memory model and check
 * the tree's node layout, node types, images, selection events and the include toggle. The last
 * test loads its model from the database in ConnectionString and joins the two controls through
 * their events, because neither control updates the other by itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CslaDBA;
using CslaDBA.CustomWizardPages;
using Xunit;

namespace CslaDBA.Tests
{
    // Drives the wizard page's tree and SQL command view through their events (needs a display:
    // DISPLAY=:99 with Xvfb).
    public class WizardTests
    {
        /// <summary>
        /// Only the third test uses this, and it expects the database to have at least one table.
        /// </summary>
        const string ConnectionString = "Data Source=127.0.0.1,14330;Initial Catalog=Example;User ID=sa;Password=example;Encrypt=false";

        /// <summary>
        /// Column order matters here, because the tree test checks the node type at each position:
        /// primary key, foreign key, then a plain column.
        /// </summary>
        static DatabaseDescriptor Model()
        {
            DatabaseDescriptor db = new DatabaseDescriptor();
            db.Name = "Example";
            db.FileType = ".cs";
            db.RootNamespace = "Shop";
            TableDescriptor order = new TableDescriptor("Order", db);
            order.TableType = TableDescriptor.TType.Table;
            AddColumn(order, "Id").IsPrimaryKey = true;
            AddColumn(order, "CustomerId").IsForeignKey = true;
            AddColumn(order, "Total");
            db.TableDescriptors.Add(order);
            TableDescriptor view = new TableDescriptor("OrderView", db);
            view.TableType = TableDescriptor.TType.View;
            AddColumn(view, "Total");
            db.TableDescriptors.Add(view);
            StoredProcedureDescriptor sproc = new StoredProcedureDescriptor("GetTotal", db);
            db.StoredProcedureDescriptors.Add(sproc);
            SqlCommandDescriptor cmd = new SqlCommandDescriptor("BigOrders", db);
            AddColumn(cmd, "Id");
            db.SqlCommandDescriptors.Add(cmd);
            return db;
        }

        /// <summary>
        /// Returns the column so callers can set key flags on it inline.
        /// </summary>
        static ColumnDescriptor AddColumn(TableDescriptor table, string name)
        {
            ColumnDescriptor column = new ColumnDescriptor(table);
            column.Name = name;
            table.ColumnDescriptors.Add(column);
            return column;
        }

        [Fact]
        public void TreeShowsTheModelAndRaisesTheSelectedNodesEvent()
        {
            DatabaseDescriptor db = Model();
            TableTreeView tree = new TableTreeView();
            // Starts with a non-null marker so a handler that sets null can be told apart from one
            // that never ran.
            object selected = "none";
            tree.ProjectSelected += (s, e) => selected = e.Data;
            tree.TableSelected += (s, e) => selected = e == null ? null : e.Data;
            tree.ColumnSelected += (s, e) => selected = e == null ? null : e.Data;
            tree.SprocNodeSelected += (s, e) => selected = e.Data;
            tree.SqlCmdSelected += (s, e) => selected = e.Data;
            tree.CodeEntitySetSelected += (s, e) => selected = "set code of " + e.Data.Name;
            // Assigning the model builds all the nodes.
            tree.DBDescriptor = db;
            Form form = new Form();
            form.Controls.Add(tree);
            // Showing the form gives the tree a window handle before any node is selected.
            form.Show();

            TreeNode root = tree.Nodes[0];
            Assert.IsType<ProjectNodeView>(root);
            // The four folders under the project node always come in this order.
            Assert.Equal(new[] { "Tables", "Views", "Stored Procedures", "SQL Commands" },
                new[] { root.Nodes[0].Text, root.Nodes[1].Text, root.Nodes[2].Text, root.Nodes[3].Text });
            TreeNode order = root.Nodes[0].Nodes[0];
            Assert.IsType<TableNodeView>(order);
            Assert.IsType<ViewNodeView>(root.Nodes[1].Nodes[0]);
            Assert.IsType<SprocNodeView>(root.Nodes[2].Nodes[0]);
            // Under a table, node 0 holds the generated-code nodes and node 1 holds the columns.
            TreeNode columns = order.Nodes[1];
            Assert.IsType<PKColumnNodeView>(columns.Nodes[0]);
            Assert.IsType<FKColumnNodeView>(columns.Nodes[1]);
            Assert.IsType<ColumnNodeView>(columns.Nodes[2]);
            Assert.Equal("Table.ico", order.ImageKey);

            tree.SelectedNode = order;
            Assert.Same(db.TableDescriptors[0], selected);
            tree.SelectedNode = root;
            Assert.Same(db, selected);
            tree.SelectedNode = columns.Nodes[1];
            Assert.Same(db.TableDescriptors[0].ColumnDescriptors[1], selected);
            tree.SelectedNode = root.Nodes[2].Nodes[0];
            Assert.Same(db.StoredProcedureDescriptors[0], selected);
            tree.SelectedNode = root.Nodes[3].Nodes[0];
            Assert.Same(db.SqlCommandDescriptors[0], selected);
            // Selecting the entity-set code node raises an event that carries its table.
            tree.SelectedNode = order.Nodes[0].Nodes[1];
            Assert.Equal("set code of Order", selected);
            tree.SelectedNode = root.Nodes[0];
            // A folder node such as Tables leaves selected set to null.
            Assert.Null(selected);
            form.Close();
        }

        [Fact]
        public void IncludeMenuItemTogglesIncludeInModelAndRebuildsTheNode()
        {
            DatabaseDescriptor db = Model();
            db.TableDescriptors[1].IncludeInModel = false;
            TableTreeView tree = new TableTreeView();
            tree.DBDescriptor = db;
            TreeNode order = tree.Nodes[0].Nodes[0].Nodes[0];
            // The first context menu item is the include toggle.
            MenuItem include = order.ContextMenu.MenuItems[0];

            // Excluding a table removes its child nodes, and including it again rebuilds
            // CslaDBACode and Columns and checks the item.
            include.PerformClick();
            Assert.False(db.TableDescriptors[0].IncludeInModel);
            Assert.Empty(order.Nodes);

            include.PerformClick();
            Assert.True(db.TableDescriptors[0].IncludeInModel);
            Assert.True(include.Checked);
            Assert.Equal(new[] { "CslaDBACode", "Columns" }, new[] { order.Nodes[0].Text, order.Nodes[1].Text });

            // The view was excluded at the start, so one click includes it and builds its
            // children.
            TreeNode view = tree.Nodes[0].Nodes[1].Nodes[0];
            view.ContextMenu.MenuItems[0].PerformClick();
            Assert.True(db.TableDescriptors[1].IncludeInModel);
            Assert.Equal(new[] { "CslaDBACode", "Columns" }, view.Nodes.Cast<TreeNode>().Select(n => n.Text));
        }

        [Fact]
        public void SqlCommandAddedInTheViewAppearsInTheTreeWithItsColumnsAndADeletedOneDisappears()
        {
            DatabaseDescriptor db = new DatabaseDescriptor(ConnectionString, "Example", Path.GetTempPath(), ".cs", "Shop", 0);
            // This fills TableDescriptors from the database named in the connection string.
            DatabaseDescriptorProvider.LoadTableDescriptors(db, null);
            TableDescriptor table = db.TableDescriptors[0];
            TableTreeView tree = new TableTreeView();
            tree.DBDescriptor = db;
            SQLCommandView view = new SQLCommandView();
            view.DBDescriptor = db;
            // These handlers forward the view's events, which is the only way the tree learns of
            // added or deleted commands.
            view.SqlCommandAdded += (s, e) => tree.OnSqlCommandAdded(e);
            view.SqlCommandDeleted += (s, e) => tree.OnSqlCommandDeleted(e);
            Form form = new Form();
            form.Controls.Add(view);
            form.Show();

            // The controls are found by name because the view does not expose them.
            view.Controls.Find("_nameTextBox", true)[0].Text = "AllRows";
            // Selecting every column of an existing table gives the new command the same columns
            // as that table.
            view.Controls.Find("_sqlTextBox", true)[0].Text = "select * from " + table.DelimitedFullName;
            ((Button)view.Controls.Find("_addButton", true)[0]).PerformClick();

            TableDescriptor added = db.SqlCommandDescriptors.FindByName("AllRows");
            Assert.Equal(table.ColumnDescriptors.Count, added.ColumnDescriptors.Count);
            TreeNode node = tree.GetNodeByName("AllRows");
            // The tree node's Tag holds the new descriptor, and its node 1 holds one child per
            // column.
            Assert.Same(added, node.Tag);
            Assert.Equal(added.ColumnDescriptors.Count, node.Nodes[1].Nodes.Count);

            ((Button)view.Controls.Find("_deleteButton", true)[0]).PerformClick();
            // Deleting removes the command from both the model and the tree.
            Assert.Null(db.SqlCommandDescriptors.FindByName("AllRows"));
            Assert.Null(tree.GetNodeByName("AllRows"));
            form.Close();
        }
    }
}
