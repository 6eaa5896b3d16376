/*
 * Reads a serialized DatabaseDescriptor from a .resx file and generates test code for every table
 * and SQL command it describes. Execute stores the selected project, and GenerateSource then
 * writes each included entity's file and adds it to that project. For each excluded entity it only
 * detaches the matching project item. AddProjectFile uses the project stored by Execute, so
 * GenerateSource depends on Execute having run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using EnvDTE;
using Microsoft.Practices.RecipeFramework;
using Microsoft.Practices.RecipeFramework.Library;

namespace CslaDBA.Actions
{
    class GenerateTestCodeAction : Microsoft.Practices.RecipeFramework.Action
    {
        /// <summary>
        /// Path of the .resx file that holds the serialized model, supplied as a recipe input.
        /// </summary>
        string _cslaDBARessourcePath;
        /// <summary>
        /// Set by Execute and used by AddProjectFile as the project that receives new files.
        /// </summary>
        Project _project;
        [InputAttribute]
        public string CslaDBARessourcePath
        {
            get { return _cslaDBARessourcePath; }
            set { _cslaDBARessourcePath = value; }
        }
        
        public override void Execute()
        {
            DTE service = GetService<DTE>(true);
            this._project = DteHelper.GetSelectedProject(service);

            // With no project selected, nothing is generated.
            if (_project == null) return;

            string _projectFile = DteHelper.GetSelectedProject(service).FullName;
            // The folder of the project file becomes the root folder for the generated files.
            GenerateSource(Path.GetDirectoryName(_projectFile));
        }

        public void GenerateSource(string projectFolder)
        {
            ResXResourceReader rxr = new ResXResourceReader(CslaDBARessourcePath);

            IDictionaryEnumerator _enumerator = rxr.GetEnumerator();

            DatabaseDescriptor dbd = null;

            // Only the first entry keyed "DatabaseDescriptor" is loaded, and the loop stops there.
            foreach (DictionaryEntry item in rxr)
            {
                if (item.Key.ToString() == "DatabaseDescriptor")
                {
                    // The entry's value is expected to be a byte array; with `as`, any other type
                    // reaches Load as null.
                    dbd = DatabaseDescriptor.Load(item.Value as byte[]);
                    break;
                }
            }

            // Code is generated even for excluded tables, because RemoveProjectFile needs its
            // FilePath to find the project item; nothing is written to disk for them.
            foreach (TableDescriptor table in dbd.TableDescriptors)
            {
                if (table.IncludeInModel)
                {
                    AddProjectFile(TableCodeModel.GenerateEntityTestCode(table, dbd, projectFolder));
                }
                else
                {
                    RemoveProjectFile(TableCodeModel.GenerateEntityTestCode(table, dbd, projectFolder));
                }
            }

            // SQL commands go through the same generator and the same add-or-remove rule as
            // tables.
            foreach (SqlCommandDescriptor sql in dbd.SqlCommandDescriptors)
            {
                if (sql.IncludeInModel)
                {
                    AddProjectFile(TableCodeModel.GenerateEntityTestCode(sql, dbd, projectFolder));
                }
                else
                {
                    RemoveProjectFile(TableCodeModel.GenerateEntityTestCode(sql, dbd, projectFolder));
                }
            }
        }

        private void AddProjectFile(EntityCode code)
        {
            // The file is written before the project lookup, because AddFromFile needs the file to
            // exist on disk.
            code.Write();

            DTE service = GetService<DTE>(true);
            // Project items are matched by full path, so an equally named file in another
            // project does not stop this one from being added.
            ProjectItem _projectItem = service.Solution.FindProjectItem(code.FilePath);
            if (_projectItem == null)
                this._project.ProjectItems.AddFromFile(code.FilePath);
        }

        private void RemoveProjectFile(EntityCode code)
        {
            DTE service = GetService<DTE>(true);
            ProjectItem _projectItem = service.Solution.FindProjectItem(code.FilePath);
            // Remove only detaches the item from the project and leaves the file on disk; when no
            // item matches, nothing happens.
            if (_projectItem != null)
                _projectItem.Remove();
        }



        public override void Undo()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
