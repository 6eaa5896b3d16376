/*
 * Loads a database description from the selected project's resource file and uses it to drive a
 * two-pane wizard page. On load, the page finds the project's .resx, rebuilds the
 * "DatabaseDescriptor" entry, publishes it through the dictionary service for other wizard pages,
 * and hands it to the tree view and the SQL command view. Selection events from the tree then pick
 * which one of three detail controls is shown. A property grid is used for projects, tables,
 * columns and stored procedures, a read-only text box with generated code for entities and entity
 * sets, and the command editor for SQL commands.
 */
using System;
using System.Collections;
using System.ComponentModel.Design;
using System.Data.SqlClient;
using System.Resources;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.Practices.RecipeFramework.Library;
using Microsoft.Practices.WizardFramework;

namespace CslaDBA.CustomWizardPages
{
    public partial class CSLAConfigurationWizard : CustomWizardPage
    {
        /// <summary>
        /// InitializeComponent builds the controls and hooks Load to CSLAConfigurationWizard_Load;
        /// the tree and command view events are subscribed there, not here.
        /// </summary>
        public CSLAConfigurationWizard(WizardForm parent)
            : base(parent)
        {
            InitializeComponent();
        }
        
        private void CSLAConfigurationWizard_Load(object sender, EventArgs e)
        {
            DTE dte = this.GetService(typeof(DTE)) as DTE;

            // The resource file is found by naming rule: the selected project's namespace plus
            // ".resx", searched across the whole solution, so namespace MyApp.Data looks for
            // MyApp.Data.resx.
            string projectNamespace = DteHelper.GetProjectNamespace(DteHelper.GetSelectedProject(dte));
            Solution solution = dte.Solution;

            ProjectItem resourceProjectItem = solution.FindProjectItem(projectNamespace + ".resx");

            // If the file is missing, nothing is loaded and no handlers are attached, so the page
            // shows only the error box.
            if (resourceProjectItem != null)
            {
                string fileName = resourceProjectItem.get_FileNames(0);
                ResXResourceReader reader = new ResXResourceReader(fileName);

                IDictionaryEnumerator enumerator = reader.GetEnumerator();

                // Stays null when no entry has the key "DatabaseDescriptor"; that null is still
                // published and given to both views below.
                DatabaseDescriptor dbDescriptor = null;
                // Find the DatabaseDescriptor entry in file
                foreach (System.Collections.DictionaryEntry entry in reader)
                {
                    // Keys match exactly and case-sensitively, and the loop stops at the first
                    // match; a value that is not a byte array reaches Load as null through the as
                    // cast.
                    if (entry.Key.ToString() == "DatabaseDescriptor")
                    {
                        dbDescriptor = DatabaseDescriptor.Load(entry.Value as byte[]);
                        break;
                    }
                }

                // Make DatabaseDescriptor available to other Wizard pages
                IDictionaryService dictService = GetService(typeof(IDictionaryService)) as IDictionaryService;
                // Later wizard pages read the descriptor from the dictionary service under this
                // same key.
                dictService.SetValue("DatabaseDescriptor", dbDescriptor);

                // The code-entity handlers read the descriptor back from
                // _tableTreeView.DBDescriptor when generating code, so this assignment decides
                // what they see.
                _tableTreeView.DBDescriptor = dbDescriptor;
                _tableTreeView.ColumnSelected += new EventHandler<TreeViewEventArgs<ColumnDescriptor>>(_tableTreeView_ColumnSelected);
                _tableTreeView.TableSelected += new EventHandler<TreeViewEventArgs<TableDescriptor>>(_tableTreeView_TableSelected);
                _tableTreeView.CodeEntitySelected += new EventHandler<TreeViewEventArgs<TableDescriptor>>(_tableTreeView_CodeEntitySelected);
                _tableTreeView.CodeEntitySetSelected += new EventHandler<TreeViewEventArgs<TableDescriptor>>(_tableTreeView_CodeEntitySetSelected);
                _tableTreeView.ProjectSelected += new EventHandler<TreeViewEventArgs<DatabaseDescriptor>>(_tableTreeView_ProjectSelected);
                _tableTreeView.SqlCmdSelected += new EventHandler<TreeViewEventArgs<SqlCommandDescriptor>>(_tableTreeView_SqlCmdSelected);

                _tableTreeView.SprocNodeSelected += new EventHandler<TreeViewEventArgs<StoredProcedureDescriptor>>(_tableTreeView_SprocNodeSelected);
                _sqlCommandView.DBDescriptor = dbDescriptor;
                // Commands added or deleted in the editor are passed on to the tree view through
                // its OnSqlCommandAdded and OnSqlCommandDeleted methods.
                _sqlCommandView.SqlCommandAdded += new EventHandler<SQLCommandViewEventArgs<SqlCommandDescriptor>>(_sqlCommandView_SqlCommandAdded);
                _sqlCommandView.SqlCommandDeleted += new EventHandler<SQLCommandViewEventArgs<SqlCommandDescriptor>>(_sqlCommandView_SqlCommandDeleted);
            }
            else
                MessageBox.Show("Ressource file '" + projectNamespace + ".resx' does not exist!", "Error");
        }

        void _sqlCommandView_SqlCommandDeleted(object sender, SQLCommandViewEventArgs<SqlCommandDescriptor> e)
        {
            _tableTreeView.OnSqlCommandDeleted(e);
        }

        void _sqlCommandView_SqlCommandAdded(object sender, SQLCommandViewEventArgs<SqlCommandDescriptor> e)
        {
            _tableTreeView.OnSqlCommandAdded(e);
        }

        /// <summary>
        /// The three detail controls are docked to fill the same panel, so each handler shows
        /// exactly one and hides the other two; a null argument clears the shown control instead of
        /// leaving the previous selection's data.
        /// </summary>
        private void _tableTreeView_SprocNodeSelected(object sender, TreeViewEventArgs<StoredProcedureDescriptor> e)
        {
            _richTextBox.Visible = false;
            _propertyGrid.Visible = true;
            _sqlCommandView.Visible = false;
            if (e == null)
                _propertyGrid.SelectedObject = null;
            else
            {
                _propertyGrid.SelectedObject = e.Data;
            }
        }

        /// <summary>
        /// The only handler that shows the command view, bound to the selected command.
        /// </summary>
        private void _tableTreeView_SqlCmdSelected(object sender, TreeViewEventArgs<SqlCommandDescriptor> e)
        {
            _richTextBox.Visible = false;
            _propertyGrid.Visible = false;
            _sqlCommandView.Visible = true;
            if (e == null)
                _sqlCommandView.SQLCommand = null;
            else
            {
                _sqlCommandView.SQLCommand = e.Data;
            }

        }

        private void _tableTreeView_ProjectSelected(object sender, TreeViewEventArgs<DatabaseDescriptor> e)
        {
            _propertyGrid.Visible = true;
            _richTextBox.Visible = false;
            _sqlCommandView.Visible = false;

            if (e==null)
                _propertyGrid.SelectedObject = null;
            else
                _propertyGrid.SelectedObject = e.Data;
        }

        void _tableTreeView_CodeEntitySetSelected(object sender, TreeViewEventArgs<TableDescriptor> e)
        {
            _richTextBox.Visible = true;
            _propertyGrid.Visible = false;
            _sqlCommandView.Visible = false;

            if (e ==null)
                _richTextBox.Text = "";
            else
            {
                // Code is generated again from the table and the whole database descriptor on
                // every selection, and the text box is read-only, so this is a preview only.
                _richTextBox.Text = TableCodeModel.GenerateEntitySetCode(e.Data, _tableTreeView.DBDescriptor).Generate();
            }
        }

        void _tableTreeView_CodeEntitySelected(object sender, TreeViewEventArgs<TableDescriptor> e)
        {
            _richTextBox.Visible = true;
            _propertyGrid.Visible = false;
            _sqlCommandView.Visible = false;
            
            if (e == null)
                _richTextBox.Text = "";
            else
            {
                _richTextBox.Text = TableCodeModel.GenerateEntityCode(e.Data, _tableTreeView.DBDescriptor).Generate();
            }
        }

        void _tableTreeView_TableSelected(object sender, TreeViewEventArgs<TableDescriptor> e)
        {
            _propertyGrid.Visible = true;
            _richTextBox.Visible = false;
            _sqlCommandView.Visible = false;

            if (e == null)
                _propertyGrid.SelectedObject = null;
            else
                _propertyGrid.SelectedObject = e.Data;
        }

        void _tableTreeView_ColumnSelected(object sender, TreeViewEventArgs<ColumnDescriptor> e)
        {
            _propertyGrid.Visible = true;
            _richTextBox.Visible = false;
            _sqlCommandView.Visible = false;

            if (e == null)
                _propertyGrid.SelectedObject = null;
            else
                _propertyGrid.SelectedObject = e.Data;
        }
    }
}
