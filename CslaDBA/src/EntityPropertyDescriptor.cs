/*
 * Property descriptor for data binding that wraps a reflected property. When TypeDescriptor knows
 * a property of the same name on the declaring type, most members delegate to that descriptor:
 * reading, writing, reset, type, name and read-only state. Otherwise they use the PropertyInfo
 * directly. GetValue also records, for a property that returns an IEntitySet, that set's entity
 * type in PropertyTypeHash under the component type and property name.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;

namespace CslaDBA
{
	/// <summary>
	/// Summary description for EntityPropertyDescriptor.
	/// </summary>
	public class EntityPropertyDescriptor :  PropertyDescriptor
	{
		/// <summary>
		/// The type a component must be assignable to before GetValue reads it. It is the declaring
		/// type by default, or the type passed to the second constructor.
		/// </summary>
		private Type _componentType;
		private PropertyInfo _pInfo;
		private PropertyDescriptor _originalPD;
		/// <summary>
		/// Attributes are copied from the property, inherited ones included, so settings such as
		/// category and browsability carry over.
		/// </summary>
		public EntityPropertyDescriptor(PropertyInfo pInfo):base(pInfo.Name, (Attribute[])pInfo.GetCustomAttributes(typeof(Attribute),true) ) {
			this._pInfo = pInfo;
			this._componentType = this._pInfo.DeclaringType;
			this._originalPD = FindOrigPropertyDescriptor(this._pInfo);
		}

		public EntityPropertyDescriptor(PropertyInfo pInfo, Type componentType) :base(pInfo.Name, (Attribute[])pInfo.GetCustomAttributes(typeof(Attribute),true) ) {
			this._pInfo = pInfo;
			this._componentType = componentType;
			this._originalPD = FindOrigPropertyDescriptor(this._pInfo);
		}

		private static PropertyDescriptor FindOrigPropertyDescriptor(PropertyInfo pInfo) {
			// The match is by exact, case-sensitive name among the declaring type's descriptors.
			// When nothing matches, the result is null and every member uses the reflection
			// fallback.
			PropertyDescriptorCollection props = TypeDescriptor.GetProperties(pInfo.DeclaringType);
			foreach(PropertyDescriptor pd in props)
			{
				if(pd.Name.Equals(pInfo.Name))
					return pd;
			}
			return null;
		}

		public override object GetValue(object component)
		{
			// A null component and a component of an unrelated type both read as null instead of
			// throwing.
			if(component == null)
				return null;

			StringWriter sw = new StringWriter();
			// The trace line reaches output only in debug builds, because Debug.WriteLine calls
			// are dropped otherwise.
			sw.Write("{0}.GetValue({1})",this.ToString(),component.GetType().ToString());
			Debug.WriteLine(sw.ToString());

			if(!this._componentType.IsAssignableFrom( component.GetType() ) ) {
				return null;
			}
			else {
				object result = null;
				try {
					result = (this._originalPD != null) 
						? this._originalPD.GetValue(component)
						: this._pInfo.GetValue(component,null);
				}
				catch {
					// If the getter throws, a fresh instance of the property type is returned
					// instead, which requires that type to have a parameterless constructor.
					if(this._originalPD != null)
						result = Activator.CreateInstance(this._originalPD.PropertyType);
					else
						result = Activator.CreateInstance(this._pInfo.PropertyType);
						
				}
				if(result != null) {
					IEntitySet entitySet = result as IEntitySet;
					// Set-valued properties register their item type, so it can later be looked up
					// by component type and property name.
					if(entitySet != null)
						PropertyTypeHash.Instance[this._componentType, this.Name] = entitySet.EntityType;
				}

				return result;
			}
		}

		public override void SetValue(object component, object value)
		{
			StringWriter sw = new StringWriter();
			sw.Write("SetValue({0})",component.GetType().ToString());
			Debug.WriteLine(sw.ToString());

			if(this._originalPD != null)
				this._originalPD.SetValue(component, value);
			else
				this._pInfo.SetValue(component,value,null);

			// Listeners registered through AddValueChanged are told after every write, whichever
			// path performed it.
			this.OnValueChanged(component, EventArgs.Empty);
		}

		public override Type PropertyType
		{
			get
			{
				return (this._originalPD != null) 
					? this._originalPD.PropertyType
					: this._pInfo.PropertyType;
			}
		}

		public override bool CanResetValue(object component)
		{
			// Without a TypeDescriptor descriptor, resetting is reported as unsupported and
			// ResetValue does nothing.
			return (this._originalPD != null) 
				? this._originalPD.CanResetValue(component)
				: false;
		}

		public override Type ComponentType
		{
			get
			{	return (this._originalPD != null) 
					? this._originalPD.ComponentType
					: this._pInfo.DeclaringType;
			}
		}

		public override void ResetValue(object component)
		{
			if(this._originalPD != null) 
				this._originalPD.ResetValue(component);
		}

		public override bool ShouldSerializeValue(object component)
		{		
			// Without a descriptor to ask, the value is always reported as worth serializing.
			if(this._originalPD == null)
				return true;
			else
				return this._originalPD.ShouldSerializeValue(component);
		}

		public override string DisplayName
		{
			get
			{
				if(this._originalPD == null)
					return this._pInfo.Name;
				else
					return this._originalPD.DisplayName;
			}
		}

		public override string Name
		{
			get
			{
				// base.Name is the PropertyInfo name given to the constructor.
				if(this._originalPD == null)
					return base.Name;
				else
					return this._originalPD.Name;
			}
		}

		public override bool IsReadOnly
		{
			get
			{
				// Through reflection, read-only means the property has no setter at all; a private
				// setter still makes CanWrite true.
				if(this._originalPD == null)
					return !this._pInfo.CanWrite;
				else
					return this._originalPD.IsReadOnly;
			}
		}
	}
}
