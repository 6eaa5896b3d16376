// Stand-in for CSLA .NET (Csla.Core, Csla.Validation and the namespaces CslaDBA's usings name):
// a small working replacement written from CslaDBA's callers, not the real CSLA.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Csla.Core
{
	/// <summary>Deep copy through BinaryFormatter.</summary>
	public static class ObjectCloner
	{
		public static object Clone(object obj)
		{
			using (MemoryStream buffer = new MemoryStream())
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Serialize(buffer, obj);
				buffer.Position = 0;
				return formatter.Deserialize(buffer);
			}
		}
	}
}

namespace Csla.Validation
{
	/// <summary>Names the property a rule checks; the rule sets Description when it fails.</summary>
	[Serializable]
	public class RuleArgs
	{
		public RuleArgs(string propertyName) { PropertyName = propertyName; }
		public string PropertyName { get; private set; }
		public string Description { get; set; }
		public override string ToString() { return PropertyName; }
	}

	public delegate bool RuleHandler(object target, RuleArgs e);
	public delegate bool RuleHandler<T, R>(T target, R e) where R : RuleArgs;

	[Serializable]
	public class BrokenRule
	{
		internal BrokenRule(string ruleName, RuleArgs args)
		{
			RuleName = ruleName;
			Property = args.PropertyName;
			Description = args.Description;
		}
		public string RuleName { get; private set; }
		public string Property { get; private set; }
		public string Description { get; private set; }
	}

	[Serializable]
	public class BrokenRulesCollection : Collection<BrokenRule>
	{
		public override string ToString()
		{
			List<string> lines = new List<string>();
			foreach (BrokenRule rule in this)
				lines.Add(rule.Description);
			return string.Join(Environment.NewLine, lines.ToArray());
		}
	}

	[Serializable]
	public class ValidationException : Exception
	{
		public ValidationException(string message) : base(message) { }
	}

	/// <summary>The rules of one business object and the ones currently broken.</summary>
	public class ValidationRules
	{
		class Rule
		{
			public string Name;
			public RuleArgs Args;
			public Func<object, RuleArgs, bool> Check;
		}

		readonly object _target;
		readonly List<Rule> _rules = new List<Rule>();
		readonly BrokenRulesCollection _broken = new BrokenRulesCollection();

		public ValidationRules(object target) { _target = target; }

		public void AddRule(RuleHandler handler, string propertyName)
		{
			AddRule(handler, new RuleArgs(propertyName));
		}

		public void AddRule(RuleHandler handler, RuleArgs args)
		{
			Add(handler.Method.Name, args, (t, a) => handler(t, a));
		}

		public void AddRule<R>(RuleHandler<object, R> handler, R args) where R : RuleArgs
		{
			Add(handler.Method.Name, args, (t, a) => handler(t, (R)a));
		}

		public void AddRule<T, R>(RuleHandler<T, R> handler, R args) where R : RuleArgs
		{
			Add(handler.Method.Name, args, (t, a) => handler((T)t, (R)a));
		}

		void Add(string method, RuleArgs args, Func<object, RuleArgs, bool> check)
		{
			_rules.Add(new Rule { Name = "rule://" + method + "/" + args.PropertyName, Args = args, Check = check });
		}

		/// <summary>Checks every rule.</summary>
		public void CheckRules() { CheckRules(null); }

		/// <summary>Checks the rules of one property (all rules when propertyName is null).</summary>
		public void CheckRules(string propertyName)
		{
			// Rules run in the order they were added, every one of them and each time. CSLA
			// instead sorts rules by priority and lets a rule stop the ones after it through
			// RuleArgs.StopProcessing; this stub has neither.
			foreach (Rule rule in _rules)
			{
				if (propertyName != null && rule.Args.PropertyName != propertyName)
					continue;
				for (int i = _broken.Count - 1; i >= 0; i--)
					if (_broken[i].RuleName == rule.Name)
						_broken.RemoveAt(i);
				if (!rule.Check(_target, rule.Args))
					_broken.Add(new BrokenRule(rule.Name, rule.Args));
			}
		}

		/// <summary>
		/// Every broken rule makes the object invalid here. In CSLA only rules broken with Error
		/// severity do, while warnings and information do not; this stub has no severity.
		/// </summary>
		public bool IsValid { get { return _broken.Count == 0; } }

		public BrokenRulesCollection GetBrokenRules() { return _broken; }
	}
}

// Namespaces that CslaDBA's usings name but take nothing from.
namespace Csla.Data { internal static class NamespaceAnchor { } }
namespace Csla.Rules { internal static class NamespaceAnchor { } }
namespace Csla.Serialization.Mobile { internal static class NamespaceAnchor { } }
