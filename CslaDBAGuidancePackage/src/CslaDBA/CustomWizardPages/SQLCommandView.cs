using System;
using System.Windows.Forms;

namespace CslaDBA.CustomWizardPages
{
    /// <summary>
    /// Shows the name and SQL text of one SQL command of the model. Add puts a command made of the
    /// two fields into the model, with its columns read from the database, and replaces a command
    /// of the same name; Delete takes the shown command out of the model.
    /// </summary>
    public partial class SQLCommandView : UserControl
    {
        public event EventHandler<SQLCommandViewEventArgs<SqlCommandDescriptor>> SqlCommandAdded;
        public event EventHandler<SQLCommandViewEventArgs<SqlCommandDescriptor>> SqlCommandDeleted;

        private DatabaseDescriptor _dbDescriptor;
        private SqlCommandDescriptor _sqlCommand;

        public SQLCommandView()
        {
            InitializeComponent();
        }

        public DatabaseDescriptor DBDescriptor
        {
            get { return _dbDescriptor; }
            set { _dbDescriptor = value; }
        }

        /// <summary>
        /// The command shown; null empties the fields for a new command.
        /// </summary>
        public SqlCommandDescriptor SQLCommand
        {
            get { return _sqlCommand; }
            set
            {
                _sqlCommand = value;
                _nameTextBox.Text = value == null ? "" : value.Name;
                _sqlTextBox.Text = value == null ? "" : value.Sql;
                _deleteButton.Enabled = value != null;
            }
        }

        private void _addButton_Click(object sender, EventArgs e)
        {
            string name = _nameTextBox.Text.Trim();
            if (_dbDescriptor == null || name.Length == 0 || _sqlTextBox.Text.Trim().Length == 0)
                return;

            SqlCommandDescriptor old = _dbDescriptor.SqlCommandDescriptors.FindByName(name) as SqlCommandDescriptor;
            SqlCommandDescriptor sqlCmd = new SqlCommandDescriptor(name, _dbDescriptor);
            sqlCmd.Sql = _sqlTextBox.Text;
            _dbDescriptor.SqlCommandDescriptors.Add(sqlCmd);
            try
            {
                // Loads the columns of every command of the model; those already loaded are kept.
                DatabaseDescriptorProvider.LoadSqlCommandDescriptors(_dbDescriptor, null);
            }
            catch (Exception ex)
            {
                _dbDescriptor.SqlCommandDescriptors.Remove(sqlCmd);
                MessageBox.Show(ex.Message, "Error");
                return;
            }

            if (old != null)
                DeleteSqlCommand(old);
            SQLCommand = sqlCmd;
            OnSqlCommandAdded(new SQLCommandViewEventArgs<SqlCommandDescriptor>(sqlCmd));
        }

        private void _deleteButton_Click(object sender, EventArgs e)
        {
            if (_sqlCommand == null)
                return;
            DeleteSqlCommand(_sqlCommand);
            SQLCommand = null;
        }

        private void DeleteSqlCommand(SqlCommandDescriptor sqlCmd)
        {
            _dbDescriptor.SqlCommandDescriptors.Remove(sqlCmd);
            OnSqlCommandDeleted(new SQLCommandViewEventArgs<SqlCommandDescriptor>(sqlCmd));
        }

        protected virtual void OnSqlCommandAdded(SQLCommandViewEventArgs<SqlCommandDescriptor> eventArgs)
        {
            if (this.SqlCommandAdded != null)
            {
                this.SqlCommandAdded(this, eventArgs);
            }
        }

        protected virtual void OnSqlCommandDeleted(SQLCommandViewEventArgs<SqlCommandDescriptor> eventArgs)
        {
            if (this.SqlCommandDeleted != null)
            {
                this.SqlCommandDeleted(this, eventArgs);
            }
        }
    }
}
