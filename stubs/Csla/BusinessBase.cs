// Stand-in for CSLA .NET (Csla.BusinessBase, Csla.ReadOnlyBase, Csla.CriteriaBase and the
// data portal attributes): a small working replacement written from CslaDBA's callers, not the real CSLA.
using System;
using System.ComponentModel;
using System.Reflection;
using Csla.Validation;

namespace Csla
{
	public enum TransactionalTypes { Manual, TransactionScope }

	/// <summary>The data portal runs a method carrying this attribute inside a TransactionScope.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class TransactionalAttribute : Attribute
	{
		public TransactionalAttribute(TransactionalTypes transactionType) { TransactionType = transactionType; }
		public TransactionalTypes TransactionType { get; private set; }
	}

	public enum DataPortalOperations { Create, Fetch, Update, Delete }

	public class DataPortalEventArgs : EventArgs
	{
		public DataPortalEventArgs(Type objectType, DataPortalOperations operation)
		{
			ObjectType = objectType;
			Operation = operation;
		}
		public Type ObjectType { get; private set; }
		public DataPortalOperations Operation { get; private set; }
	}

	/// <summary>Criteria naming the type of business object they are for.</summary>
	[Serializable]
	public abstract class CriteriaBase
	{
		protected CriteriaBase(Type type) { ObjectType = type; }
		public Type ObjectType { get; private set; }
	}

	[Serializable]
	public abstract class BusinessBase<T> : Core.BusinessBase where T : BusinessBase<T>
	{
		/// <summary>Saves a root object through the data portal and returns the saved object.</summary>
		public virtual T Save()
		{
			if (IsChild)
				throw new NotSupportedException("Can not directly save a child object");
			// Unlike CSLA, whose Save also refuses an object still inside BeginEdit (an open edit
			// level) with a ValidationException, this stub saves it.
			if (!IsValid && !IsDeleted)
				throw new ValidationException("Object is not valid and can not be saved");
			return IsDirty ? DataPortal.Update<T>((T)this) : (T)this;
		}
	}

	[Serializable]
	public abstract class ReadOnlyBase<T> where T : ReadOnlyBase<T>
	{
		protected virtual object GetIdValue() { return null; }

		// No authorization rules exist in this stand-in, so every property may be read.
		public bool CanReadProperty(string propertyName, bool throwOnFalse) { return true; }

		protected virtual void DataPortal_Fetch(object criteria) { throw new NotSupportedException("Fetch not implemented"); }
		protected virtual void DataPortal_OnDataPortalInvoke(DataPortalEventArgs e) { }
		protected virtual void DataPortal_OnDataPortalInvokeComplete(DataPortalEventArgs e) { }

		public override bool Equals(object obj) { return Core.BusinessBase.IdEquals(this, GetIdValue(), obj); }
		public override int GetHashCode() { object id = GetIdValue(); return id == null ? base.GetHashCode() : id.GetHashCode(); }
		public override string ToString() { object id = GetIdValue(); return id == null ? base.ToString() : id.ToString(); }
	}
}

namespace Csla.Core
{
	/// <summary>State of an editable business object: new, dirty, deleted, child, valid.</summary>
	[Serializable]
	public abstract class BusinessBase : IEditableObject, INotifyPropertyChanged
	{
		bool _isNew = true;
		bool _isDirty = true;
		bool _isDeleted;
		bool _isChild;
		[NonSerialized] ValidationRules _validationRules;
		[NonSerialized] object _editSnapshot;
		[NonSerialized] PropertyChangedEventHandler _propertyChanged;

		public event PropertyChangedEventHandler PropertyChanged
		{
			add { _propertyChanged += value; }
			remove { _propertyChanged -= value; }
		}

		[Browsable(false)] public virtual bool IsNew { get { return _isNew; } }
		[Browsable(false)] public virtual bool IsDirty { get { return _isDirty; } }
		[Browsable(false)] public virtual bool IsDeleted { get { return _isDeleted; } }
		[Browsable(false)] public bool IsChild { get { return _isChild; } }
		[Browsable(false)] public virtual bool IsValid { get { return ValidationRules.IsValid; } }
		[Browsable(false)] public virtual bool IsSavable { get { return IsDirty && IsValid; } }
		[Browsable(false)] public virtual BrokenRulesCollection BrokenRulesCollection { get { return ValidationRules.GetBrokenRules(); } }

		/// <summary>Rules are added by AddBusinessRules once per instance, on first use.</summary>
		protected ValidationRules ValidationRules
		{
			get
			{
				if (_validationRules == null)
				{
					_validationRules = new ValidationRules(this);
					AddBusinessRules();
				}
				return _validationRules;
			}
		}

		protected virtual void AddBusinessRules() { }

		// No authorization rules exist in this stand-in, so every property may be read and written.
		public bool CanReadProperty(string propertyName, bool throwOnFalse) { return true; }
		public bool CanWriteProperty(string propertyName, bool throwOnFalse) { return true; }

		protected virtual void PropertyHasChanged(string propertyName)
		{
			ValidationRules.CheckRules(propertyName);
			MarkDirty();
			if (_propertyChanged != null)
				_propertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		protected internal void MarkNew() { _isNew = true; _isDeleted = false; MarkDirty(); }
		protected internal void MarkOld() { _isNew = false; MarkClean(); }
		protected void MarkDirty() { _isDirty = true; }
		protected void MarkClean() { _isDirty = false; }
		protected void MarkAsChild() { _isChild = true; }
		protected void MarkDeleted() { _isDeleted = true; MarkDirty(); }

		/// <summary>Marks a root object for deletion on its next Save.</summary>
		public void Delete()
		{
			if (IsChild)
				throw new NotSupportedException("Can not directly mark a child object for deletion - use its parent collection");
			MarkDeleted();
		}

		internal void DeleteChild() { MarkDeleted(); }

		protected virtual object GetIdValue() { return null; }

		public override bool Equals(object obj) { return IdEquals(this, GetIdValue(), obj); }
		public override int GetHashCode() { object id = GetIdValue(); return id == null ? base.GetHashCode() : id.GetHashCode(); }
		public override string ToString() { object id = GetIdValue(); return id == null ? base.ToString() : id.ToString(); }

		internal static bool IdEquals(object self, object id, object other)
		{
			if (id == null || other == null || other.GetType() != self.GetType())
				return ReferenceEquals(self, other);
			MethodInfo getId = other.GetType().GetMethod("GetIdValue", BindingFlags.Instance | BindingFlags.NonPublic);
			return id.Equals(getId.Invoke(other, null));
		}

		// IEditableObject: BeginEdit keeps a deep copy of the fields, CancelEdit puts it back.
		public void BeginEdit()
		{
			if (_editSnapshot == null)
				_editSnapshot = ObjectCloner.Clone(this);
		}

		public void CancelEdit()
		{
			if (_editSnapshot == null)
				return;
			for (Type t = GetType(); t != typeof(object); t = t.BaseType)
				foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!field.IsNotSerialized)
						field.SetValue(this, field.GetValue(_editSnapshot));
			_editSnapshot = null;
		}

		public void EndEdit() { _editSnapshot = null; }

		protected virtual void DataPortal_Create() { throw new NotSupportedException("Create not implemented"); }
		protected virtual void DataPortal_Fetch(object criteria) { throw new NotSupportedException("Fetch not implemented"); }
		protected virtual void DataPortal_Insert() { throw new NotSupportedException("Insert not implemented"); }
		protected virtual void DataPortal_Update() { throw new NotSupportedException("Update not implemented"); }
		protected virtual void DataPortal_Delete(object criteria) { throw new NotSupportedException("Delete not implemented"); }
		protected virtual void DataPortal_DeleteSelf() { throw new NotSupportedException("DeleteSelf not implemented"); }
		protected virtual void DataPortal_OnDataPortalInvoke(DataPortalEventArgs e) { }
		protected virtual void DataPortal_OnDataPortalInvokeComplete(DataPortalEventArgs e) { }
	}
}
