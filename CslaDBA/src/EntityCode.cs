/*
 * Wraps one CodeDom type declaration with the namespace, imports and language provider needed to
 * turn it into source text. Callers fill _type with members and may merge members from other
 * instances with Add. They then get the text from Generate or write it to FilePath with Write.
 * GenerateInterface first rewrites the same declaration into an interface.
 */
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.IO;

namespace CslaDBA
{
	public class EntityCode
	{
		public string _name;
		public CodeTypeDeclaration _type;
		public CodeDomProvider _provider;
		private string _filePath;
		private string _nameSpace;
		private StringCollection _importedNamespaces;

		public EntityCode()
		{}

		public EntityCode(string name, CodeDomProvider provider, string nameSpace, StringCollection importedNamespaces, bool partial)
		{
			Initialize(name, provider, nameSpace, importedNamespaces, partial);

		}

		public EntityCode(string name, CodeDomProvider provider, string nameSpace, StringCollection importedNamespaces)
		{
			Initialize(name, provider, nameSpace, importedNamespaces, true);
		}

		/// <summary>
		/// _type.Name is set from name only here; later changes to ClassName leave the declared
		/// type name alone.
		/// </summary>
		public void Initialize(string name, CodeDomProvider provider, string nameSpace, StringCollection importedNamespaces, bool partial)
		{
			_name = name;
			_type = new CodeTypeDeclaration(name);
			_type.IsPartial = partial;
			_provider = provider;
			_nameSpace = nameSpace;
			_importedNamespaces = importedNamespaces;
		}

		/// <summary>
		/// The provider writes into a memory stream, which must be flushed and rewound before being
		/// read back as the returned source text, formatted with C-style bracing.
		/// </summary>
		public string Generate()
		{
			CodeCompileUnit unit = new CodeCompileUnit();
			CodeNamespace ns = new CodeNamespace();
			ns.Name = _nameSpace;
			ns.Types.Add(_type);
			foreach (string nsName in _importedNamespaces)
				ns.Imports.Add(new CodeNamespaceImport(nsName));
			unit.Namespaces.Add(ns);

			CodeGeneratorOptions options = new CodeGeneratorOptions();
			options.BracingStyle = "C";
			MemoryStream stream = new MemoryStream();
			StreamWriter writer = new StreamWriter(stream);
			_provider.GenerateCodeFromCompileUnit(unit, writer, options);
			writer.Flush();
			stream.Position = 0;
			StreamReader reader = new StreamReader(stream);
			string code = reader.ReadToEnd();
			stream.Close();
			return code;
		}

		/// <summary>
		/// Changes the declaration in place: a later Generate also emits the interface, and a
		/// second call prefixes again, giving e.g. "IIOrder".
		/// </summary>
		public string GenerateInterface()
		{
			_type.IsInterface = true;
			_type.Name = "I" + _type.Name;
			_type.Comments.Clear();
			foreach(CodeTypeMember member in _type.Members)
			{
				member.CustomAttributes.Clear();
				member.Comments.Clear();
			}
			return Generate();
		}

		public bool IsPartial 
		{
			get{return _type.IsPartial;}
			set{_type.IsPartial = value;}
		}

		public string ClassName
		{
			set{_name = value;}
			get{return _name;}
		}

		public string FilePath	
		{
			set{ _filePath = value;}
			get{ return _filePath;}
		}

		/// <summary>
		/// Overwrites any existing file at FilePath, which must be set first.
		/// </summary>
		public void Write()
		{
			string path = FilePath;
			FileStream stream = new FileStream(path, FileMode.Create);
			StreamWriter writer = new StreamWriter(stream);
			writer.Write(Generate());
			writer.Flush();
			stream.Close();
		}

		/// <summary>
		/// Member objects are added by reference, so both declarations share them afterwards.
		/// </summary>
		public void Add(EntityCode code)
		{
			foreach (CodeTypeMember member in code._type.Members)
			{
				_type.Members.Add(member);
			}
		}
	}
}
