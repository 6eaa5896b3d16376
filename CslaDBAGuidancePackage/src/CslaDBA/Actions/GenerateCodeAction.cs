 /*
  * Turns a database descriptor into generated source files in the project selected in Visual
  * Studio, then saves the descriptor into that project's resource file. Execute finds the selected
  * project, and GenerateSource walks tables, SQL commands and stored procedures in that order,
  * producing an entity file and an entity-set file for each. Items marked for the model have their
  * files written and added to the project, while unmarked ones have matching project items
  * removed. The descriptor is saved only after all three passes, with its dirty flag cleared
  * first.
  */
 using System;
using System.IO;
using Microsoft.Practices.RecipeFramework;
using Microsoft.Practices.RecipeFramework.Library;
using EnvDTE;
using System.Windows.Forms;
using System.Resources;
using System.Runtime.Serialization.Formatters.Binary;

namespace CslaDBA.Actions
{
  internal class GenerateCodeAction : Microsoft.Practices.RecipeFramework.Action
  {
    /// <summary>
    /// Set by Execute and used by AddProjectFile; calling GenerateSource directly without Execute
    /// leaves it null, and adding a file that is not yet in the solution would then fail.
    /// </summary>
    DatabaseDescriptor _databaseDescriptor;
    EnvDTE.Project _project;

    [Input]
    public DatabaseDescriptor DatabaseDescriptor
    {
      get { return _databaseDescriptor; }
      set { _databaseDescriptor = value; }
    }

    public override void Execute()
    {
      EnvDTE.DTE dte = GetService<DTE>(true);
      _project = DteHelper.GetSelectedProject(dte);
      // With no selected project, nothing is generated and the descriptor is not saved.
      if (_project == null)
        return;
      GenerateSource();
    }

    public void GenerateSource()
    {
      // tables
      foreach(TableDescriptor table in DatabaseDescriptor.TableDescriptors)
      {
        if(table.IncludeInModel)
        {
          AddProjectFile(TableCodeModel.GenerateEntityCode(table, DatabaseDescriptor));
          AddProjectFile(TableCodeModel.GenerateEntitySetCode(table, DatabaseDescriptor));
        }
        else
        {
          // Code is generated only to learn the file path; unmarked items lose their project item
          // by that path.
          RemoveProjectFile(TableCodeModel.GenerateEntityCode(table, DatabaseDescriptor));
          RemoveProjectFile(TableCodeModel.GenerateEntitySetCode(table, DatabaseDescriptor));
        }
      }

      // sql commands
      foreach(SqlCommandDescriptor sqlCommand in DatabaseDescriptor.SqlCommandDescriptors)
      {
        if(sqlCommand.IncludeInModel)
        {
          AddProjectFile(TableCodeModel.GenerateEntityCode(sqlCommand, DatabaseDescriptor));
          AddProjectFile(TableCodeModel.GenerateEntitySetCode(sqlCommand, DatabaseDescriptor));
        }
        else
        {
          RemoveProjectFile(TableCodeModel.GenerateEntityCode(sqlCommand, DatabaseDescriptor));
          RemoveProjectFile(TableCodeModel.GenerateEntitySetCode(sqlCommand, DatabaseDescriptor));
        }
      }
      
      // stored procedures
      foreach (StoredProcedureDescriptor storedProcedure in DatabaseDescriptor.StoredProcedureDescriptors)
      {
        if(storedProcedure.IncludeInModel)
        {
          AddProjectFile(TableCodeModel.GenerateEntityCode(storedProcedure, DatabaseDescriptor));
          AddProjectFile(TableCodeModel.GenerateEntitySetCode(storedProcedure, DatabaseDescriptor));
        }
        else
        {
          RemoveProjectFile(TableCodeModel.GenerateEntityCode(storedProcedure, DatabaseDescriptor));
          RemoveProjectFile(TableCodeModel.GenerateEntitySetCode(storedProcedure, DatabaseDescriptor));
        }
      }
      
      SaveDatabaseDescriptor();
    }

    private void SaveDatabaseDescriptor()
    {
      EnvDTE.DTE dte = GetService<DTE>(true);
      string projectNamespace = DteHelper.GetProjectNamespace(DteHelper.GetSelectedProject(dte));
      // The lookup searches the whole solution for an item named after the project namespace; for
      // example, namespace My.Data needs My.Data.resx.
      ProjectItem resourceProjectItem = dte.Solution.FindProjectItem(projectNamespace + ".resx");
      if (resourceProjectItem == null)
      {
        MessageBox.Show("Ressource file '" + projectNamespace + ".resx' does not exist!", "Error");
        return;
      }
      string resxFileName = resourceProjectItem.get_FileNames(0);

      // Cleared before serializing, so the saved copy is stored as not dirty.
      this.DatabaseDescriptor.IsDirty = false;
      MemoryStream mem = new MemoryStream();
      BinaryFormatter bf = new BinaryFormatter();
      bf.Serialize(mem, this.DatabaseDescriptor);      
      
      mem.Position = 0;
      ResXResourceWriter res = new ResXResourceWriter(resxFileName);
      // The serialized descriptor is stored as a byte array under the key DatabaseDescriptor.
      res.AddResource("DatabaseDescriptor", mem.GetBuffer());
      mem.Flush();

      res.Generate();
      res.Close();
    }

    private void AddProjectFile(EntityCode code)
    {
      // The file is rewritten every run; it is added to the project only when no item with that
      // path exists in the solution.
      code.Write();
      EnvDTE.DTE dte = GetService<DTE>(true);
      // FindProjectItem searches every project in the solution, so a path already present anywhere
      // is not added again.
      ProjectItem projectItem = dte.Solution.FindProjectItem(code.FilePath);      
      if (projectItem == null)
        _project.ProjectItems.AddFromFile(code.FilePath);
    }

    private void RemoveProjectFile(EntityCode code)
    {
      EnvDTE.DTE dte = GetService<DTE>(true);
      ProjectItem projectItem = dte.Solution.FindProjectItem(code.FilePath);
      // ProjectItem.Remove takes the item out of the project but leaves the file on disk; with no
      // match, nothing happens.
      if (projectItem != null)
        projectItem.Remove();
    }

    public override void Undo()
    {
      // Nothing written to disk or changed in the project is rolled back here.
      throw new Exception("The method or operation is not implemented.");
    }
  }
}
