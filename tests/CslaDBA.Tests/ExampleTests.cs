/*
 * Builds the library example into an executable and runs it: tables and procedures are loaded from
 * the example database, entity and set source is generated for each, and the serialized model is
 * embedded as a resource. Everything is compiled with the CodeDOM C# compiler, the entry point is
 * invoked with console output captured, and the printed lines are checked.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization.Formatters.Binary;
using CslaDBA;
using CslaDBA.Tests.Host;
using Microsoft.CSharp;
using Xunit;

namespace CslaDBA.Tests.Example
{
	// The library's example (example/Shop/Program.cs) over the entity classes that the package
	// generates for the example database, run against the SQL Server stand-in.
	public class ExampleTests
	{
		[Fact]
		public void LibraryExampleFetchesChangesAndDeletesThroughTheGeneratedEntities()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			DatabaseDescriptor model = new DatabaseDescriptor(HostTests.ConnectionString, "Example", folder, ".cs", "Shop", 0);
			DatabaseDescriptorProvider.LoadTableDescriptors(model, null);
			DatabaseDescriptorProvider.LoadStoredProcedureDescriptors(model, null);

			List<string> sources = new List<string>();
			sources.Add(File.ReadAllText(Path.Combine(HostTests.Repository, "example/Shop/Program.cs")));
			foreach (TableDescriptor table in model.TableDescriptors)
			{
				// Each table and each procedure yields two sources, an entity and a set, all
				// compiled into one assembly together with Program.cs.
				sources.Add(TableCodeModel.GenerateEntityCode(table, model).Generate());
				sources.Add(TableCodeModel.GenerateEntitySetCode(table, model).Generate());
			}
			foreach (StoredProcedureDescriptor sproc in model.StoredProcedureDescriptors)
			{
				sources.Add(TableCodeModel.GenerateEntityCode(sproc, model).Generate());
				sources.Add(TableCodeModel.GenerateEntitySetCode(sproc, model).Generate());
			}

			// The model travels in the assembly's resources, as the package stores it in Shop.resx
			string resources = Path.Combine(folder, "ShopExample.Shop.resources");
			MemoryStream bytes = new MemoryStream();
			// BinaryFormatter requires DatabaseDescriptor and everything it holds to be
			// serializable; the bytes are stored under the name DatabaseDescriptor.
			new BinaryFormatter().Serialize(bytes, model);
			// Disposing the writer writes the file out, and it must exist before the compiler
			// embeds it.
			using (ResourceWriter writer = new ResourceWriter(resources))
				writer.AddResource("DatabaseDescriptor", bytes.ToArray());

			CompilerParameters parameters = new CompilerParameters(new string[] { "System.dll", "System.Data.dll", "System.Xml.dll",
				"System.Configuration.dll", "System.Windows.Forms.dll", typeof(TableCodeModel).Assembly.Location, typeof(Csla.DataPortal).Assembly.Location });
			parameters.OutputAssembly = Path.Combine(folder, "ShopExample.exe");
			parameters.GenerateExecutable = true;
			parameters.EmbeddedResources.Add(resources);
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, sources.ToArray());
			// On failure the message shows the first compiler error.
			Assert.False(results.Errors.HasErrors, results.Errors.Count > 0 ? results.Errors[0].ToString() : "");

			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			// Console.Out is process-wide, so it is restored in finally even if the example
			// throws.
			Console.SetOut(output);
			try
			{
				// Invoke with null arguments requires the example's Main to take no parameters.
				Assembly.LoadFrom(parameters.OutputAssembly).EntryPoint.Invoke(null, null);
			}
			finally
			{
				Console.SetOut(console);
			}
			string printed = output.ToString();
			Assert.Contains("All customers:" + Environment.NewLine + "  1 Alpha Ltd <info@alpha.example>", printed);
			Assert.Contains("Customer 2: Beta GmbH", printed);
			Assert.Contains("By instance values: 3 gamma@gamma.example", printed);
			// A pattern rather than a literal, because the key of the inserted customer varies
			// from run to run.
			Assert.Matches("Updated: (\\d+) <sales@delta.example>", printed);
			Assert.Contains("Order by timestamp: 1/2", printed);
			Assert.Contains("Set inserted and updated: Bolt stock 450", printed);
			Assert.Contains("Order line for customer 99 valid: False", printed);
			Assert.Contains("view: 2/1 Beta GmbH", printed);
			Assert.Contains("Procedure output: customer 1 has 2 orders", printed);
			Assert.Contains("Factory: 4 entity set types", printed);
			// through the sets' ITypedList and EntityTypeDescriptor, which keeps the entity's own SqlCommand and IsChild
			Assert.Contains("Data binding sees: CustomerId Name Email IsActive Rating Balance Notes SqlCommand IsChild" + Environment.NewLine, printed);
			Assert.Contains("DatabaseSet dbo.SalesOrder:", printed);
		}
	}
}
