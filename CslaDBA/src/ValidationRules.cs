/*
 * Provides a CSLA validation rule that checks a foreign key value by loading the referenced entity
 * through reflection and failing when no data comes back.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Csla;
using Csla.Data;
using Csla.Validation;

namespace CslaDBA
{
	#region ForeignKeyProperty
	/// <summary>
	/// Carries the referenced entity type and the name of the property on it that receives the key
	/// value.
	/// </summary>
	public class CheckForeignKeyRulesArg : RuleArgs
	{
		public string _foreignPropertyName;
		public Type _foreignType;

		public CheckForeignKeyRulesArg(string propertyName, Type targetType, string foreignPropertyName) : base(propertyName)
		{	
			_foreignType = targetType;
			_foreignPropertyName = foreignPropertyName;
		}
	}

	public static class EntityValidationRoles
	{
		/// <summary>
		/// The foreign type needs a public parameterless constructor and must implement IEntity,
		/// with a writable property of the given name and a public parameterless Fetch method. The
		/// target's value is copied onto a new instance, Fetch is invoked, and empty EntityData
		/// fails the rule.
		/// </summary>
		public static bool CheckForeignKeyValue(object t, CheckForeignKeyRulesArg r)
		{
			IEntity e = Activator.CreateInstance(r._foreignType) as IEntity ;
			
			// value form target class
			object val = t.GetType().GetProperty(r.PropertyName).GetValue(t,null);

			// init instance
			r._foreignType.GetProperty(r._foreignPropertyName).SetValue( e, //instance
				val, //value
				null //additional params
				);

			// fetch instance
			e.GetType().InvokeMember("Fetch",BindingFlags.InvokeMethod,Type.DefaultBinder, e, new object[]{});

			// check for data
			if(e.EntityData.Count == 0)
			{
				r.Description = "Foreign key not exist! existiert nicht!";
				return false;
			}
			else 
				return true;		
		}
	}
	#endregion

}
