/*
 * Builds a DatabaseDescriptor for the selected Visual Studio project from the connection string
 * and configuration name inputs, and publishes it as the action's output. Execute derives the
 * folder, file extension and namespace from the project. It then loads tables, stored procedures
 * and SQL commands, in that order, on a BackgroundWorker while the calling thread pumps messages
 * and shows progress in the status bar. An error from the load is rethrown after the status bar is
 * cleared.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Microsoft.Practices.RecipeFramework;
using Microsoft.Practices.RecipeFramework.Library;
using EnvDTE;

namespace CslaDBA.Actions
{
  /// <summary>
  /// Recipe action that builds the database model for the selected project from a connection
  /// string, and hands it on to GenerateCodeAction.
  /// </summary>
  internal class LoadDatabaseDescriptorAction : Microsoft.Practices.RecipeFramework.Action
  {
    string _connectionString;
    string _configurationName;
    DatabaseDescriptor _databaseDescriptor;

    [Input(Required = true)]
    public string ConnectionString
    {
      get { return _connectionString; }
      set { _connectionString = value; }
    }

    [Input(Required = true)]
    public string ConfigurationName
    {
      get { return _configurationName; }
      set { _configurationName = value; }
    }

    /// <summary>
    /// This stays null when no project is selected or the load fails, because it is set only as the
    /// last step of DoWork.
    /// </summary>
    [Output]
    public DatabaseDescriptor DatabaseDescriptor
    {
      get { return _databaseDescriptor; }
      set { _databaseDescriptor = value; }
    }

    public override void Execute()
    {
      EnvDTE.DTE dte = GetService<DTE>(true);
      Project project = DteHelper.GetSelectedProject(dte);
      if (project == null)
        return;
      string folder = Path.GetDirectoryName(project.FullName);
      // Any project file not ending in .vbproj is treated as C#.
      string fileType = project.FullName.EndsWith(".vbproj") ? ".vb" : ".cs";
      string nameSpace = DteHelper.GetProjectNamespace(project);

      Exception error = null;
      bool done = false;
      BackgroundWorker worker = new BackgroundWorker();
      worker.WorkerReportsProgress = true;
      // Runs on a worker thread; each loader gets the worker so it can report progress.
      worker.DoWork += delegate
      {
        DatabaseDescriptor descriptor = new DatabaseDescriptor(ConnectionString, ConfigurationName, folder, fileType, nameSpace, 0);
        DatabaseDescriptorProvider.LoadTableDescriptors(descriptor, worker);
        DatabaseDescriptorProvider.LoadStoredProcedureDescriptors(descriptor, worker);
        DatabaseDescriptorProvider.LoadSqlCommandDescriptors(descriptor, worker);
        DatabaseDescriptor = descriptor;
      };
      worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
      {
        // UserState carries the status text, and the percentage is shown against a maximum of 100.
        dte.StatusBar.Progress(true, (string)e.UserState, e.ProgressPercentage, 100);
      };
      worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
      {
        // e.Error holds an exception thrown by DoWork; setting done ends the wait loop below.
        error = e.Error;
        done = true;
      };
      worker.RunWorkerAsync();
      // Waits for the worker while pumping messages every 10 ms, so the IDE keeps responding and
      // the worker's progress and completion events can be handled.
      while (!done)
      {
        Application.DoEvents();
        System.Threading.Thread.Sleep(10);
      }
      dte.StatusBar.Progress(false, "", 0, 0);
      if (error != null)
        throw error;
    }

    public override void Undo()
    {
    }
  }
}
