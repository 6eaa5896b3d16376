/*
 * Holds an entity's field values by name in two dictionaries: the values as originally loaded, and
 * only the values changed since then. Reads prefer a changed value over the original and turn
 * DBNull into null. Writes store null as DBNull. Setting a value back to its original drops the
 * change, and the change dictionary is discarded once it is empty, which is the condition
 * HasChanged tests. Both dictionaries are created on demand when first read through their
 * properties.
 */
using System;
using System.Collections;
using Csla;

namespace CslaDBA
{
	[Serializable]
	public class EntityDTO : IEntityDTO, ICloneable
	{
		//////////////////////////////////////////////////////////////////////////////////////////////
		// Members 
		//////////////////////////////////////////////////////////////////////////////////////////////
		private IDictionary _valueDictionary					= null;
		/// <summary>
		/// Values as loaded. They may come from the constructor, and the field stays null until
		/// assigned or first read through OriginalDataDictionary.
		/// </summary>
		private IDictionary _originalValueDictionary			= null;

		//////////////////////////////////////////////////////////////////////////////////////////////
		// Constructors
		//////////////////////////////////////////////////////////////////////////////////////////////
		public EntityDTO(IDictionary origDict) {
			_originalValueDictionary = origDict;
		}
		public EntityDTO() {
		}

		//////////////////////////////////////////////////////////////////////////////////////////////
		// Properties 
		//////////////////////////////////////////////////////////////////////////////////////////////
		public IDictionary DataDictionary { 
			get {
				if(_valueDictionary == null)
					_valueDictionary = new Hashtable();
				return _valueDictionary;
			}
			set { 
				_valueDictionary = value; 
			}
		}

		public IDictionary OriginalDataDictionary { 
			get {
				if(_originalValueDictionary == null)
					_originalValueDictionary = new Hashtable();
				return _originalValueDictionary;
			}
			set { 
				_originalValueDictionary = value;
			}
		}
		//////////////////////////////////////////////////////////////////////////////////////////////
		// Methods 
		//////////////////////////////////////////////////////////////////////////////////////////////
		public object GetValue(string name) {
			if(_valueDictionary != null && _valueDictionary.Contains(name)) 
			{
				object o = _valueDictionary[name];
				// A DBNull stored for a null write comes back as null, so a database null cannot
				// be told apart from a missing name.
				return (o == DBNull.Value) ? null : o;
			}
			else if(_originalValueDictionary != null && _originalValueDictionary.Contains(name)) 
			{
				object o = _originalValueDictionary[name];
				return (o == DBNull.Value) ? null : o;
			}
			// A name found in neither dictionary also yields null.
			return null;
		}
		
		//////////////////////////////////////////////////////////////////////////////////////////////
		// Helper methods 
		//////////////////////////////////////////////////////////////////////////////////////////////
		private static object CopyValue(object value){
			if(value == null)
				return null;
			else if(value is ICloneable) {
				return ((ICloneable)value).Clone();
				}
				else if(value.GetType() == typeof(DBNull))
				{
					return DBNull.Value;
				}
				else if(value.GetType().IsValueType)
					return value;
				else
				return Csla.Core.ObjectCloner.Clone(value);
		}

		/// <summary>
		/// Decides whether a write equals a stored value. Null equals null or DBNull. Values of
		/// different runtime types never match, so 5 and 5L count as different. IComparable values
		/// are compared with CompareTo, and anything else by reference.
		/// </summary>
		private static bool CompareValue(object originalValue, object newValue) {
			if(newValue == null) 
				return originalValue == null || originalValue == DBNull.Value;
			else if(originalValue == null || originalValue.GetType() != newValue.GetType())
				return false;
			else if(newValue is IComparable) 
			{
				return ((IComparable) newValue).CompareTo(originalValue) == 0;
			}
			else 
			{
				if(originalValue == newValue) 
					return true;
				else  
					return false;
			}
		}

		//////////////////////////////////////////////////////////////////////////////////////////////
		// IDataTransferObject 
		//////////////////////////////////////////////////////////////////////////////////////////////
		public bool HasChanged(){
			// The changed dictionary is dropped when the last change is reverted, so only a
			// present, non-empty one means changes exist.
			if(_valueDictionary == null || _valueDictionary.Count == 0)
				return false;
			else
				return true;
		}

		/// <summary>
		/// Only the change dictionary is consulted, so a name present only among the originals
		/// returns false.
		/// </summary>
		public bool HasValueChanged(string name) {
			if(HasChanged()) 
				return _valueDictionary.Contains(name);
			else
				return false;
		}

		public bool SetValue(string name, object value){
			
			if(_valueDictionary == null)
			{
                // Reading OriginalDataDictionary first creates it if missing, so the direct field
                // use after it cannot see null. A write equal to the original returns false and
                // creates no change dictionary.
                if(OriginalDataDictionary.Contains(name) && CompareValue(_originalValueDictionary[name], value))
                    return false;
                else
				{
					// The change dictionary is created with the original dictionary's runtime
					// type, which therefore needs a public parameterless constructor. Null is
					// stored as DBNull, so Contains still finds the name.
					_valueDictionary = Activator.CreateInstance(_originalValueDictionary.GetType()) as IDictionary;
					_valueDictionary[name] = (value == null) ? DBNull.Value : value;
					return true;
				}
			}
			else // _valueDictionary != null
			{
				// Check if a original value exists
				if(OriginalDataDictionary.Contains(name) && CompareValue(_originalValueDictionary[name], value))
				{
					// Setting a value back to its original undoes the change. With original Age
					// 30, setting 31 and then 30 again leaves no entry. If that was the only
					// change, the dictionary returns to null and HasChanged is false.
					if(_valueDictionary.Contains(name)) {
						_valueDictionary.Remove(name);
						if(_valueDictionary.Count == 0)
							_valueDictionary = null;
					}
					// This branch returns true even when the name had no pending change.
					return true;
				}
				else	
				{
					// Writing the current pending value again returns false and leaves the
					// dictionary untouched.
					if(_valueDictionary.Contains(name) && CompareValue(_valueDictionary[name], value))
					{
						return false;
					}
					else
					{
						_valueDictionary[name] = (value == null) ? DBNull.Value : value;
						return true; 
					}
				}
			}
		}

        public int Count{
            get{
                // With pending changes the count covers changed names only; otherwise it covers
                // the original names.
                if(_valueDictionary == null && _originalValueDictionary == null)
                    return 0;
                else if(_valueDictionary == null)
                    return _originalValueDictionary.Count;
                else
                    return _valueDictionary.Count;
            }
		}

        public object Clone()
        {
            // A serialization-based deep copy through CSLA's ObjectCloner, which depends on the
            // class being marked Serializable.
            return Csla.Core.ObjectCloner.Clone(this);
        }

	}
}
