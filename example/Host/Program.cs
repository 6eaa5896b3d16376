// The example host: it plays Visual Studio and the recipe framework for the guidance package.
// It creates the package's actions and value providers, sets their inputs, provides the services
// they ask for (DTE, IDictionaryService), runs them and hands their outputs on to the next.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Configuration.Install;
using System.Reflection;
using System.Windows.Forms;
using CslaDBA;
using CslaDBA.CustomWizardPages;
using EnvDTE;
using Microsoft.Practices.RecipeFramework;
using Microsoft.Practices.RecipeFramework.Library.Services;
using Microsoft.Practices.WizardFramework;

namespace CslaDBAHost
{
    public static class Program
    {
        const string Usage = @"usage: CslaDBAHost <command> <project file> [arguments]
  model <project> <connection string> <configuration name>   build the model and generate the code
  generate <project>                        generate the code from the model in <Namespace>.resx
  wizard <project>                          browse and edit the model, then generate the code
  testcode <project>                        generate test code for the included tables and commands
  config <project> <name> <connection string> [provider]   write a connection string into App.config/Web.config
  values <project> [key file] [library path]               run the value providers
  rename <project> <new solution name>      rename the solution
  install <installer assembly>              run the package's installer";

        /// <summary>
        /// Single-threaded apartment is what Windows Forms needs for the wizard dialog.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Exit codes: 1 for a usage error, 2 for any exception (only its message is printed),
            // 0 on success.
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            try
            {
                return Run(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                return 2;
            }
        }

        public static int Run(string[] args)
        {
            // Handled before any DTE is built because its second argument is an assembly, not a
            // project file.
            if (args[0] == "install")
                return Install(args[1]);

            // One dictionary service instance carries the recipe arguments for the whole run, so
            // an action's outputs become the next action's inputs.
            ServiceContainer services = new ServiceContainer();
            IDictionaryService arguments = new DictionaryService();
            DTE dte = Automation.CreateDte(args[1]);
            services.AddService(typeof(DTE), dte);
            services.AddService(typeof(IDictionaryService), arguments);
            switch (args[0])
            {
                case "model":
                    arguments.SetValue("ConnectionString", Argument(args, 2));
                    arguments.SetValue("ConfigurationName", Argument(args, 3));
                    // The load action's DatabaseDescriptor output is both what Print reads and
                    // GenerateCodeAction's input, so the order of these three calls matters.
                    RunAction("CslaDBA.Actions.LoadDatabaseDescriptorAction", services);
                    Print((DatabaseDescriptor)arguments.GetValue("DatabaseDescriptor"));
                    RunAction("CslaDBA.Actions.GenerateCodeAction", services);
                    return 0;
                case "generate":
                    arguments.SetValue("DatabaseDescriptor", LoadModel(dte));
                    RunAction("CslaDBA.Actions.GenerateCodeAction", services);
                    return 0;
                case "wizard":
                    return ShowWizard(services);
                case "testcode":
                    arguments.SetValue("CslaDBARessourcePath", Resx(dte).get_FileNames(0));
                    RunAction("CslaDBA.Actions.GenerateTestCodeAction", services);
                    return 0;
                case "config":
                    // The item is looked up by file name only, as App.config.
                    string config = dte.Solution.FindProjectItem("App.config").get_FileNames(0);
                    arguments.SetValue("ConfigurationFilePath", config);
                    arguments.SetValue("ConnectionStringEntryName", Argument(args, 2));
                    arguments.SetValue("ConnectionStringEntryValue", Argument(args, 3));
                    // With no fifth argument the provider is System.Data.SqlClient.
                    arguments.SetValue("ProviderName", args.Length > 4 ? args[4] : "System.Data.SqlClient");
                    RunAction("CslaDBA.Actions.AddConnectionStringToConfigurationFileAction", services);
                    // Success is there only because RunAction copies the action's [Output]
                    // properties back into the arguments.
                    Console.WriteLine("Success: " + arguments.GetValue("Success"));
                    return 0;
                case "values":
                    Values(services, args);
                    return 0;
                case "rename":
                    arguments.SetValue("NewSolutionName", Argument(args, 2));
                    // Like every action, the type is looked up only in the assembly of
                    // CSLAConfigurationWizard.
                    RunAction("CallaRel.EnterpriseLibraryGuidance.Actions.RenameSolutionAction", services);
                    Console.WriteLine("Solution: " + dte.Solution.FullName);
                    return 0;
            }
            // An unknown command gets the usage text and exit code 1.
            Console.Error.WriteLine(Usage);
            return 1;
        }

        static string Argument(string[] args, int index)
        {
            // The exception's message is the whole usage text, which Main prints after "error: "
            // with exit code 2.
            if (index >= args.Length)
                throw new ArgumentException(Usage);
            return args[index];
        }

        static readonly Assembly Package = typeof(CSLAConfigurationWizard).Assembly;

        /// <summary>
        /// Runs an action of the package as a recipe does: its [Input]s from the recipe arguments,
        /// its [Output]s back into them for the next action.
        /// </summary>
        public static void RunAction(string typeName, IServiceProvider services)
        {
            IDictionaryService arguments = (IDictionaryService)services.GetService(typeof(IDictionaryService));
            // Passing true makes a missing type throw instead of returning null.
            Type type = Package.GetType(typeName, true);
            // The second argument lets a non-public parameterless constructor be used.
            Microsoft.Practices.RecipeFramework.Action action = (Microsoft.Practices.RecipeFramework.Action)Activator.CreateInstance(type, true);
            action.ServiceProvider = services;
            // Only properties marked [Input] are set, by argument of the same name; a null
            // argument leaves the property at its default, or throws when the input is required.
            foreach (PropertyInfo property in type.GetProperties())
            {
                InputAttribute input = (InputAttribute)Attribute.GetCustomAttribute(property, typeof(InputAttribute));
                object value = arguments.GetValue(property.Name);
                if (input != null && value == null && input.Required)
                    throw new ArgumentException("the recipe argument " + property.Name + " is required");
                if (input != null && value != null)
                    property.SetValue(action, value, null);
            }
            action.Execute();
            // Every [Output] property is written back after Execute, nulls included, replacing any
            // earlier argument of that name.
            foreach (PropertyInfo property in type.GetProperties())
                if (Attribute.IsDefined(property, typeof(OutputAttribute)))
                    arguments.SetValue(property.Name, property.GetValue(action, null));
        }

        /// <summary>The project's &lt;Namespace&gt;.resx, where GenerateCodeAction stores the model.</summary>
        static ProjectItem Resx(DTE dte)
        {
            // The name is the project's namespace plus .resx, so namespace Shop gives Shop.resx.
            string name = Microsoft.Practices.RecipeFramework.Library.DteHelper.GetProjectNamespace(
                Microsoft.Practices.RecipeFramework.Library.DteHelper.GetSelectedProject(dte)) + ".resx";
            ProjectItem resx = dte.Solution.FindProjectItem(name);
            if (resx == null)
                throw new ArgumentException("the project has no " + name);
            return resx;
        }

        static DatabaseDescriptor LoadModel(DTE dte)
        {
            // The first entry keyed DatabaseDescriptor is read as a byte array and deserialized;
            // the using statement disposes the reader on that early return too.
            using (System.Resources.ResXResourceReader reader = new System.Resources.ResXResourceReader(Resx(dte).get_FileNames(0)))
                foreach (DictionaryEntry entry in reader)
                    if ((string)entry.Key == "DatabaseDescriptor")
                        return DatabaseDescriptor.Load((byte[])entry.Value);
            throw new ArgumentException("no model in the project's resx: run the model command first");
        }

        static void Print(DatabaseDescriptor model)
        {
            // Prints nothing when the load action left no model.
            if (model == null)
                return;
            foreach (TableDescriptor table in model.TableDescriptors)
                Console.WriteLine("{0} {1}: {2} columns, {3} foreign keys", table.TableType, table.Name, table.ColumnDescriptors.Count, table.ForeignKeyDescriptors.Count);
            foreach (StoredProcedureDescriptor sproc in model.StoredProcedureDescriptors)
                Console.WriteLine("Procedure {0}", sproc.Name);
        }

        static int ShowWizard(ServiceContainer services)
        {
            // The form is built by hand here and given the services, so the page reaches the same
            // DTE and arguments.
            Application.EnableVisualStyles();
            WizardForm form = new WizardForm(services);
            form.Text = "CslaDBA";
            form.Size = new System.Drawing.Size(900, 650);
            CSLAConfigurationWizard page = new CSLAConfigurationWizard(form);
            page.Dock = DockStyle.Fill;
            Button finish = new Button();
            finish.Text = "Finish";
            finish.Dock = DockStyle.Bottom;
            finish.DialogResult = DialogResult.OK;
            // The Fill page is added before the Bottom button because docking is applied from the
            // last-added control back, so the button takes its strip first and the page fills the
            // rest.
            form.Controls.Add(page);
            form.Controls.Add(finish);
            // Closing the dialog any other way than Finish ends with exit code 1 and generates
            // nothing.
            if (form.ShowDialog() != DialogResult.OK)
                return 1;
            // Generation takes its inputs from whatever the wizard page left in the arguments.
            RunAction("CslaDBA.Actions.GenerateCodeAction", services);
            return 0;
        }

        static void Values(ServiceContainer services, string[] args)
        {
            IDictionaryService arguments = (IDictionaryService)services.GetService(typeof(IDictionaryService));
            object value;
            ValueProvider dateNow = new CslaDBA.ValueProviders.DateNowValueProvider();
            // Called with no action; the value comes back through the out parameter.
            dateNow.OnBeginRecipe(null, out value);
            Console.WriteLine("Date: " + value);

            ValueProvider connectionStrings = (ValueProvider)Activator.CreateInstance(Package.GetType("CslaDBA.ValueProviders.GetConnectionStringsProvider", true), true);
            connectionStrings.ServiceProvider = services;
            ((Microsoft.Practices.Common.IAttributesConfigurable)connectionStrings).Configure(new StringDictionary());
            if (connectionStrings.OnBeginRecipe(null, out value))
                Console.WriteLine("Connection strings: " + string.Join(" | ", (string[])value));
            else
                Console.WriteLine("Connection strings: the configuration file has fewer than two");

            // Strong naming is turned on exactly when a key file argument is given.
            arguments.SetValue("EnableStrongNaming", args.Length > 2);
            arguments.SetValue("KeyFileName", args.Length > 2 ? args[2] : null);
            arguments.SetValue("EnterpriseLibraryPath", args.Length > 3 ? args[3] : null);
            // Each entry maps a provider attribute to the argument name it reads from the
            // dictionary.
            StringDictionary attributes = new StringDictionary();
            attributes.Add("EnableStrongNamingArgument", "EnableStrongNaming");
            attributes.Add("KeyFileNameArgument", "KeyFileName");
            attributes.Add("EnterpriseLibraryPathArgument", "EnterpriseLibraryPath");
            ValueProvider keyFile = new CallaRel.EnterpriseLibraryGuidance.ValueProviders.KeyFilePathValueProvider();
            ValueProvider postBuild = new CallaRel.EnterpriseLibraryGuidance.ValueProviders.PostBuildCommandValueProvider();
            foreach (ValueProvider provider in new ValueProvider[] { keyFile, postBuild })
            {
                provider.ServiceProvider = services;
                ((Microsoft.Practices.Common.IAttributesConfigurable)provider).Configure(attributes);
            }
            // Called directly with the new value and a null current value, as when the named
            // argument changes in a recipe.
            keyFile.OnArgumentChanged("KeyFileName", arguments.GetValue("KeyFileName"), null, out value);
            Console.WriteLine("Key file path: " + value);
            postBuild.OnArgumentChanged("EnterpriseLibraryPath", arguments.GetValue("EnterpriseLibraryPath"), null, out value);
            Console.WriteLine("Post-build command: " + value);
        }

        /// <summary>Runs the installers of an assembly as InstallUtil does.</summary>
        static int Install(string assemblyPath)
        {
            // One state table is shared by every installer's Install and Commit.
            Hashtable state = new Hashtable();
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                // Only exported Installer types marked [RunInstaller(true)] run; the result is 0
                // even when none is found.
                if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Install(state);
                installer.Commit(state);
                Console.WriteLine("Installed: " + type.FullName);
            }
            return 0;
        }
    }
}
