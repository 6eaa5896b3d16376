// Stand-in for CSLA .NET (Csla.DataPortal, run locally): a small working replacement written
// from CslaDBA's callers, not the real CSLA.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Transactions;

namespace Csla
{
	/// <summary>
	/// Creates, fetches, updates and deletes business objects by running their DataPortal_XYZ
	/// methods in this process.
	/// </summary>
	public static class DataPortal
	{
		public static T Create<T>() { return (T)Server.SimpleDataPortal.Create(typeof(T), null, false); }
		public static T Create<T>(object criteria) { return (T)Server.SimpleDataPortal.Create(typeof(T), criteria, true); }
		public static object Create(object criteria) { return Server.SimpleDataPortal.Create(ObjectType(criteria), criteria, true); }

		public static T Fetch<T>() { return (T)Server.SimpleDataPortal.Fetch(typeof(T), null, false); }
		public static T Fetch<T>(object criteria) { return (T)Server.SimpleDataPortal.Fetch(typeof(T), criteria, true); }
		public static object Fetch(object criteria) { return Server.SimpleDataPortal.Fetch(ObjectType(criteria), criteria, true); }

		public static T Update<T>(T obj) { return (T)Server.SimpleDataPortal.Update(obj); }
		public static object Update(object obj) { return Server.SimpleDataPortal.Update(obj); }

		public static void Delete<T>(object criteria) { Server.SimpleDataPortal.Delete(typeof(T), criteria); }
		public static void Delete(object criteria) { Server.SimpleDataPortal.Delete(ObjectType(criteria), criteria); }

		static Type ObjectType(object criteria)
		{
			CriteriaBase typed = criteria as CriteriaBase;
			if (typed == null)
				throw new ArgumentException("Criteria must derive from Csla.CriteriaBase to name the object type");
			return typed.ObjectType;
		}
	}
}

namespace Csla.Server
{
	internal static class SimpleDataPortal
	{
		const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		internal static object Create(Type type, object criteria, bool hasCriteria)
		{
			object obj = Activator.CreateInstance(type, true);
			Run(obj, DataPortalOperations.Create, "DataPortal_Create", criteria, hasCriteria);
			Core.BusinessBase business = obj as Core.BusinessBase;
			if (business != null)
				business.MarkNew();
			return obj;
		}

		internal static object Fetch(Type type, object criteria, bool hasCriteria)
		{
			object obj = Activator.CreateInstance(type, true);
			Run(obj, DataPortalOperations.Fetch, "DataPortal_Fetch", criteria, hasCriteria);
			Core.BusinessBase business = obj as Core.BusinessBase;
			if (business != null)
				business.MarkOld();
			return obj;
		}

		/// <summary>Insert, update or delete-self by the object's state; lists get DataPortal_Update.</summary>
		internal static object Update(object obj)
		{
			Core.BusinessBase business = obj as Core.BusinessBase;
			if (business == null)
				Run(obj, DataPortalOperations.Update, "DataPortal_Update", null, false);
			else if (business.IsDeleted)
			{
				if (!business.IsNew)
					Run(obj, DataPortalOperations.Update, "DataPortal_DeleteSelf", null, false);
				business.MarkNew();
			}
			else
			{
				Run(obj, DataPortalOperations.Update, business.IsNew ? "DataPortal_Insert" : "DataPortal_Update", null, false);
				business.MarkOld();
			}
			return obj;
		}

		internal static void Delete(Type type, object criteria)
		{
			Run(Activator.CreateInstance(type, true), DataPortalOperations.Delete, "DataPortal_Delete", criteria, true);
		}

		static void Run(object obj, DataPortalOperations operation, string methodName, object criteria, bool hasCriteria)
		{
			MethodInfo method = Find(obj.GetType(), methodName, criteria, hasCriteria);
			if (method == null)
				throw new NotSupportedException(methodName + " is not implemented by " + obj.GetType().FullName);
			object[] args = method.GetParameters().Length == 0 ? null : new object[] { criteria };
			TransactionalAttribute transactional = (TransactionalAttribute)Attribute.GetCustomAttribute(method, typeof(TransactionalAttribute));
			if (transactional != null && transactional.TransactionType == TransactionalTypes.TransactionScope)
			{
				using (TransactionScope scope = new TransactionScope())
				{
					RunBracketed(obj, operation, method, args);
					scope.Complete();
				}
			}
			else
				RunBracketed(obj, operation, method, args);
		}

		static void RunBracketed(object obj, DataPortalOperations operation, MethodInfo method, object[] args)
		{
			DataPortalEventArgs e = new DataPortalEventArgs(obj.GetType(), operation);
			Invoke(obj, Find(obj.GetType(), "DataPortal_OnDataPortalInvoke", e, true), new object[] { e });
			Invoke(obj, method, args);
			Invoke(obj, Find(obj.GetType(), "DataPortal_OnDataPortalInvokeComplete", e, true), new object[] { e });
		}

		static void Invoke(object obj, MethodInfo method, object[] args)
		{
			if (method == null)
				return;
			try
			{
				method.Invoke(obj, args);
			}
			catch (TargetInvocationException ex)
			{
				// Unlike CSLA, whose data portal wraps a failure from a DataPortal_XYZ method in a
				// DataPortalException, this stub rethrows the method's own exception, with its
				// original stack trace.
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
			}
		}

		/// <summary>
		/// The most derived method of that name taking the criteria (when there are criteria),
		/// else the one taking no argument.
		/// </summary>
		static MethodInfo Find(Type type, string name, object criteria, bool hasCriteria)
		{
			MethodInfo withCriteria = null, withoutCriteria = null;
			for (Type t = type; t != null; t = t.BaseType)
				foreach (MethodInfo method in t.GetMethods(AllInstance))
				{
					if (method.Name != name)
						continue;
					ParameterInfo[] parameters = method.GetParameters();
					if (parameters.Length == 0 && withoutCriteria == null)
						withoutCriteria = method;
					else if (hasCriteria && parameters.Length == 1 && Accepts(parameters[0].ParameterType, criteria)
						&& (withCriteria == null || (withCriteria.DeclaringType == t
							&& withCriteria.GetParameters()[0].ParameterType.IsAssignableFrom(parameters[0].ParameterType))))
						withCriteria = method;
				}
			return withCriteria ?? withoutCriteria;
		}

		static bool Accepts(Type parameterType, object criteria)
		{
			return criteria == null ? !parameterType.IsValueType : parameterType.IsInstanceOfType(criteria);
		}
	}
}
