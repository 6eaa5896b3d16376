// Stand-in for Visual Studio's automation object (EnvDTE.DTE), not available here: a solution
// with one project, the project file given on the command line. The project items are the
// items of that project file; only the members that the package calls are answered.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml.Linq;
using EnvDTE;

namespace CslaDBAHost
{
    /// <summary>
    /// Transparent proxy that poses as any interface T: every call on it, property getters
    /// included, reaches Invoke, which asks the answer delegate by member name.
    /// </summary>
    public class Automation : RealProxy
    {
        readonly Func<string, object[], object> _answer;

        Automation(Type type, Func<string, object[], object> answer) : base(type)
        {
            _answer = answer;
        }

        public static T Create<T>(Func<string, object[], object> answer)
        {
            return (T)new Automation(typeof(T), answer).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            object result = _answer(call.MethodName, call.Args);
            // An unanswered member becomes a thrown NotImplementedException naming it; exceptions
            // thrown inside the delegate, such as the ArgumentException for an unknown property,
            // leave Invoke as they are.
            if (result is NotImplementedException)
                throw new NotImplementedException("DTE stand-in: " + call.MethodName);
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        /// <summary>A DTE whose solution holds the given project, which is the selected one.</summary>
        public static DTE CreateDte(string projectFile)
        {
            // Made absolute first because the folder is joined with Include values and is also the
            // prefix AddFromFile strips from added paths.
            projectFile = Path.GetFullPath(projectFile);
            string folder = Path.GetDirectoryName(projectFile);
            // Takes the first .sln in the project folder; with none, the project path with a new
            // extension, so C:\p\Shop.csproj gives C:\p\Shop.sln whether or not that file exists.
            string solutionFile = Directory.GetFiles(folder, "*.sln").FirstOrDefault() ?? Path.ChangeExtension(projectFile, ".sln");
            XDocument xml = XDocument.Load(projectFile);
            // Takes the first RootNamespace element's text, else the file name, so Shop.csproj
            // gives Shop.
            string nameSpace = xml.Descendants("RootNamespace").Select(e => e.Value).FirstOrDefault()
                ?? Path.GetFileNameWithoutExtension(projectFile);

            // Each call wraps one element of the loaded XML in a new ProjectItem proxy; Remove
            // detaches it and saves the project file at once.
            Func<XElement, ProjectItem> item = element => Create<ProjectItem>((name, args) =>
            {
                switch (name)
                {
                    // The index argument is ignored: Include Data\Order.cs under C:\p gives
                    // C:\p\Data\Order.cs.
                    case "get_FileNames": return Path.Combine(folder, (string)element.Attribute("Include"));
                    case "get_Name": return Path.GetFileName((string)element.Attribute("Include"));
                    case "Remove": element.Remove(); xml.Save(projectFile); return null;
                }
                return new NotImplementedException();
            });
            ProjectItems items = Create<ProjectItems>((name, args) =>
            {
                if (name != "AddFromFile")
                    return new NotImplementedException();
                string path = (string)args[0];
                // A path inside the folder is stored relative to it (C:\p\Data\Order.cs becomes
                // Data\Order.cs); any other path is stored as given.
                string include = path.StartsWith(folder + Path.DirectorySeparatorChar) ? path.Substring(folder.Length + 1) : path;
                // Case-sensitive: Order.cs and Order.vb become Compile items, Order.CS or
                // App.config become None.
                string kind = include.EndsWith(".cs") || include.EndsWith(".vb") ? "Compile" : "None";
                XElement element = new XElement(kind, new XAttribute("Include", include));
                // Joins the first ItemGroup already holding that kind, else a new ItemGroup
                // appended to the root; the file is saved before the item is returned.
                XElement group = xml.Root.Elements("ItemGroup").FirstOrDefault(g => g.Elements(kind).Any());
                if (group == null)
                    xml.Root.Add(group = new XElement("ItemGroup"));
                group.Add(element);
                xml.Save(projectFile);
                return item(element);
            });
            // Item(key) yields a Property whose Value is the given value; Item with any other name
            // throws.
            Func<string, object, Properties> properties = (key, value) => Create<Properties>((name, args) =>
            {
                if (name == "Item" && (string)args[0] == key)
                    return Create<Property>((n, a) => n == "get_Value" ? value : new NotImplementedException());
                if (name == "Item")
                    throw new ArgumentException("No property " + args[0]);
                return new NotImplementedException();
            });
            Project project = Create<Project>((name, args) =>
            {
                switch (name)
                {
                    case "get_FullName": return projectFile;
                    case "get_Name": return Path.GetFileNameWithoutExtension(projectFile);
                    case "get_Kind":
                        return File.Exists(Path.Combine(folder, "Web.config"))
                            ? "{E24C65DC-7377-472B-9ABA-BC803B73C61A}" : "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
                    case "get_Properties": return properties("DefaultNamespace", nameSpace);
                    case "get_ProjectItems": return items;
                }
                return new NotImplementedException();
            });
            Solution solution = Create<Solution>((name, args) =>
            {
                switch (name)
                {
                    case "get_FullName": return solutionFile;
                    case "get_Properties": return properties("Path", solutionFile);
                    case "FindProjectItem":
                        // by file name, or by full path
                        XElement element = xml.Root.Elements("ItemGroup").Elements()
                            .FirstOrDefault(e => string.Equals(Path.IsPathRooted((string)args[0]) ? Path.Combine(folder, (string)e.Attribute("Include") ?? "")
                                : Path.GetFileName((string)e.Attribute("Include") ?? ""), (string)args[0], StringComparison.OrdinalIgnoreCase));
                        return element == null ? null : item(element);
                    case "SaveAs":
                        // Copies, overwriting, only when the target differs; afterwards FullName
                        // and the Path property report the new path as passed.
                        if (Path.GetFullPath((string)args[0]) != solutionFile)
                            File.Copy(solutionFile, (string)args[0], true);
                        solutionFile = (string)args[0];
                        return null;
                }
                return new NotImplementedException();
            });
            StatusBar statusBar = Create<StatusBar>((name, args) =>
            {
                // Arguments are in-progress flag, label, amount completed: Progress(true,
                // "Tables", 40, 100) prints " 40% Tables", and a false flag prints nothing.
                if (name == "Progress" && (bool)args[0])
                    Console.WriteLine("{0,3}% {1}", args[2], args[1]);
                return name == "Progress" ? null : new NotImplementedException();
            });
            return Create<DTE>((name, args) =>
            {
                switch (name)
                {
                    case "get_Solution": return solution;
                    case "get_ActiveSolutionProjects": return new object[] { project };
                    case "get_StatusBar": return statusBar;
                }
                return new NotImplementedException();
            });
        }
    }
}
