/*
 * Runs the host program's recipe commands in-process, each test on its own copy of example/Shop:
 * the constructor copies the top-level files into a unique temp folder and Dispose deletes it. Run
 * redirects Console.Out to capture what a command prints and asserts exit code 0. The assembly
 * attribute turns off parallel tests for the whole assembly, which these tests need because
 * Console.SetOut is process-wide and the database tests share the adapter's static cache and the
 * same rows.
 */
using System;
using System.Collections;
using System.ComponentModel.Design;
using System.IO;
using System.Resources;
using System.Linq;
using System.Xml.Linq;
using CslaDBA;
using CslaDBAHost;
using Microsoft.Practices.RecipeFramework.Library.Services;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CslaDBA.Tests.Host
{
	// The recipe commands of the example host, run in-process on a fresh copy of example/Shop.
	public class HostTests : IDisposable
	{
		public const string ConnectionString = "Data Source=127.0.0.1,14330;Initial Catalog=Example;User ID=sa;Password=example;Encrypt=false";

		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets a fresh Guid and its own
		/// folder.
		/// </summary>
		readonly string _folder = Path.Combine(Path.GetTempPath(), "csladba-" + Guid.NewGuid().ToString("N"));

		public HostTests()
		{
			string source = Path.Combine(Repository, "example", "Shop");
			Directory.CreateDirectory(_folder);
			// GetFiles does not recurse, so only the top-level files of example/Shop are copied.
			foreach (string file in Directory.GetFiles(source))
				File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		public static string Repository
		{
			// CallerFilePath records this file's path at compile time, so the repository root is
			// two folders above it, and the sources must still be at that path when the tests run.
			get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "..")); }
		}

		static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = null)
		{
			return path;
		}

		string Project { get { return Path.Combine(_folder, "Shop.csproj"); } }

		string Run(params string[] args)
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(output);
			try
			{
				Assert.Equal(0, Program.Run(args));
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		[Fact]
		public void ConfigWritesTheConnectionStringThatTheValueProviderOffers()
		{
			// The second config call differs only in the case of the name and leaves a single
			// entry, named as in that last call.
			Assert.DoesNotContain(ConnectionString, Run("values", Project));
			Assert.Contains("Success: True", Run("config", Project, "Example", ConnectionString));
			Run("config", Project, "example", ConnectionString + ";Pooling=false");

			XElement entry = XDocument.Load(Path.Combine(_folder, "App.config")).Descendants("connectionStrings").Elements("add").Single();
			Assert.Equal("example", (string)entry.Attribute("name"));
			Assert.Contains("Pooling=false", Run("values", Project, "Shop.snk", "/opt/lib"));
		}

		[Fact]
		public void ValuesGiveKeyFileAndPostBuildCommand()
		{
			string output = Run("values", Project, "Shop.snk", "/opt/lib");
			Assert.Contains("Key file path: ..\\Shop.snk", output);
			Assert.Contains("Post-build command: COPY /Y \"$(TargetPath)\" \"/opt/lib\"", output);
			// Without a key file argument the line ends empty; removing App.config from the
			// project makes values report the missing connection strings.
			Assert.Contains("Key file path: " + Environment.NewLine, Run("values", Project));

			File.WriteAllText(Project, File.ReadAllText(Project).Replace("<None Include=\"App.config\" />", ""));
			Assert.Contains("Connection strings: the configuration file has fewer than two", Run("values", Project));
		}

		[Fact]
		public void RenameMovesTheSolution()
		{
			// A second rename to the same name must still return 0 and leave Store.sln in place.
			Run("rename", Project, "Store.sln");
			Assert.True(File.Exists(Path.Combine(_folder, "Store.sln")));
			Assert.False(File.Exists(Path.Combine(_folder, "Shop.sln")));
			Run("rename", Project, "Store.sln");
			Assert.True(File.Exists(Path.Combine(_folder, "Store.sln")));
		}

		[Fact]
		public void InstallRunsThePackageInstaller()
		{
			string assembly = typeof(CslaDBAGuidancePackageInstaller.InstallerClass).Assembly.Location;
			Assert.Contains("Installed: CslaDBAGuidancePackageInstaller.InstallerClass", Run("install", assembly));
		}

		[Fact]
		public void ModelGeneratesTheCodeAndExcludedTablesLoseTheirFiles()
		{
			Run("config", Project, "Example", ConnectionString);
			string output = Run("model", Project, ConnectionString, "Example");
			Assert.Contains("Table SalesOrder: 5 columns, 1 foreign keys", output);
			Assert.Contains("Procedure GetOrderCount", output);
			Assert.Contains("<Compile Include=\"SalesOrderSet.cs\" />", File.ReadAllText(Project));

			// The wizard page hands the edited model on to the same action
			DatabaseDescriptor model = LoadModel();
			model.TableDescriptors.FindByName("Product").IncludeInModel = false;
			DictionaryService arguments = new DictionaryService();
			arguments.SetValue("DatabaseDescriptor", model);
			Program.RunAction("CslaDBA.Actions.GenerateCodeAction", Services(arguments));
			Assert.DoesNotContain("Product.cs", File.ReadAllText(Project));
			Assert.False(LoadModel().TableDescriptors.FindByName("Product").IncludeInModel);

			Run("testcode", Project);
			Assert.Contains("<Compile Include=\"SalesOrderTest.cs\" />", File.ReadAllText(Project));
			Assert.DoesNotContain("ProductTest.cs", File.ReadAllText(Project));
		}

		/// <summary>
		/// Returns the first entry of Shop.resx, whose value must be the serialized model bytes or
		/// the cast throws; returns null if the file has no entries.
		/// </summary>
		DatabaseDescriptor LoadModel()
		{
			using (ResXResourceReader reader = new ResXResourceReader(Path.Combine(_folder, "Shop.resx")))
				foreach (DictionaryEntry entry in reader)
					return DatabaseDescriptor.Load((byte[])entry.Value);
			return null;
		}

		/// <summary>
		/// Registers a DTE built over the copied project and the argument dictionary under their
		/// service types.
		/// </summary>
		IServiceProvider Services(DictionaryService arguments)
		{
			ServiceContainer services = new ServiceContainer();
			services.AddService(typeof(EnvDTE.DTE), Automation.CreateDte(Project));
			services.AddService(typeof(IDictionaryService), arguments);
			return services;
		}

		[Fact]
		public void GenerateWithoutAModelIsRefused()
		{
			// Calls Main directly because Run would assert 0; both commands given only the project
			// must return 2.
			Assert.Equal(2, Program.Main(new[] { "generate", Project }));
			Assert.Equal(2, Program.Main(new[] { "model", Project }));
		}
	}
}
