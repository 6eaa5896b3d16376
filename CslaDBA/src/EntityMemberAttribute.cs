/*
 * Marks a property as an entity member; the instance-values criteria use its presence to choose
 * filter properties. It holds an optional display name, read-only flag and size, which default to
 * null, false and -1.
 */
using System;

namespace CslaDBA
{
	// Property
	[AttributeUsage(AttributeTargets.Property, AllowMultiple=false)]
	public class EntityMemberAttribute : Attribute
	{
		string _displayName = null;
		bool _readOnly = false;
		long _size = -1;

        public EntityMemberAttribute() 
        {
        }

		public EntityMemberAttribute(string displayName, bool readOnly, long size) 
		{
            this._displayName = displayName;
            this._readOnly = readOnly;
            this._size = size;
		}

		public string DisplayName 
		{ 
			get { return this._displayName; } 
			set { this._displayName = value; } 
		}

		public bool ReadOnly 
		{ 
			get { return this._readOnly; } 
			set { this._readOnly = value; } 
		}

		public long Size 
		{ 
			get { return this._size; } 
			set { this._size = value; } 
		}
	}
}
