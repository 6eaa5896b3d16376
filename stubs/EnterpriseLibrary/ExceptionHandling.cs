// Stand-in for Microsoft Enterprise Library Exception Handling
// (Microsoft.Practices.EnterpriseLibrary.ExceptionHandling): policies with a post-handling action
// read from the application's configuration:
//   <section name="exceptionHandling" type="Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionHandlingSettingsHandler, EnterpriseLibrary"/>
//   <exceptionHandling><exceptionPolicies>
//     <add name="..." postHandlingAction="None|NotifyRethrow|ThrowNewException" exceptionMessage="..."/>
//   </exceptionPolicies></exceptionHandling>
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
	public enum PostHandlingAction { None, NotifyRethrow, ThrowNewException }

	[Serializable]
	public class ExceptionHandlingException : Exception
	{
		public ExceptionHandlingException(string message) : base(message) { }
	}

	public static class ExceptionPolicy
	{
		/// <summary>Returns true when the policy recommends rethrowing the original exception.</summary>
		public static bool HandleException(Exception exceptionToHandle, string policyName)
		{
			Exception exceptionToThrow;
			bool rethrow = HandleException(exceptionToHandle, policyName, out exceptionToThrow);
			if (exceptionToThrow != null)
				throw exceptionToThrow;
			return rethrow;
		}

		/// <summary>
		/// Returns true when the caller should throw: the original exception (exceptionToThrow null)
		/// for NotifyRethrow, a new one wrapping it for ThrowNewException.
		/// </summary>
		public static bool HandleException(Exception exceptionToHandle, string policyName, out Exception exceptionToThrow)
		{
			if (exceptionToHandle == null)
				throw new ArgumentNullException("exceptionToHandle");
			ExceptionHandlingSettingsHandler.PolicyData policy = Policy(policyName);
			exceptionToThrow = null;
			if (policy.Action == PostHandlingAction.ThrowNewException)
				exceptionToThrow = new Exception(policy.ExceptionMessage ?? exceptionToHandle.Message, exceptionToHandle);
			return policy.Action != PostHandlingAction.None;
		}

		static ExceptionHandlingSettingsHandler.PolicyData Policy(string policyName)
		{
			Dictionary<string, ExceptionHandlingSettingsHandler.PolicyData> policies =
				ConfigurationManager.GetSection("exceptionHandling") as Dictionary<string, ExceptionHandlingSettingsHandler.PolicyData>;
			ExceptionHandlingSettingsHandler.PolicyData policy;
			if (policyName == null || policies == null || !policies.TryGetValue(policyName, out policy))
				throw new ExceptionHandlingException("The policy '" + policyName + "' is not configured");
			return policy;
		}
	}

	/// <summary>Reads the exceptionHandling section into policy name -> post-handling action.</summary>
	public class ExceptionHandlingSettingsHandler : IConfigurationSectionHandler
	{
		public class PolicyData
		{
			public PostHandlingAction Action;
			public string ExceptionMessage;
		}

		public object Create(object parent, object configContext, XmlNode section)
		{
			Dictionary<string, PolicyData> policies = new Dictionary<string, PolicyData>();
			foreach (XmlNode node in section.SelectNodes("exceptionPolicies/add"))
			{
				XmlAttribute message = node.Attributes["exceptionMessage"];
				policies[node.Attributes["name"].Value] = new PolicyData
				{
					Action = (PostHandlingAction)Enum.Parse(typeof(PostHandlingAction), node.Attributes["postHandlingAction"].Value),
					ExceptionMessage = message == null ? null : message.Value
				};
			}
			return policies;
		}
	}
}
