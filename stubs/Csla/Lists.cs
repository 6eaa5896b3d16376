// Stand-in for CSLA .NET (Csla.BusinessListBase, Csla.ReadOnlyListBase, Csla.EditableRootListBase):
// a small working replacement written from CslaDBA's callers, not the real CSLA.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Csla.Validation;

namespace Csla
{
	/// <summary>Editable list of child objects; removed children wait in DeletedList for the next save.</summary>
	[Serializable]
	public abstract class BusinessListBase<T, C> : BindingList<C>
		where T : BusinessListBase<T, C>
		where C : Core.BusinessBase
	{
		List<C> _deletedList;
		bool _isChild;

		protected List<C> DeletedList
		{
			get
			{
				if (_deletedList == null)
					_deletedList = new List<C>();
				return _deletedList;
			}
		}

		[Browsable(false)] public bool IsChild { get { return _isChild; } }
		protected void MarkAsChild() { _isChild = true; }

		[Browsable(false)]
		public virtual bool IsDirty
		{
			get
			{
				if (DeletedList.Count > 0)
					return true;
				foreach (C child in this)
					if (child.IsDirty)
						return true;
				return false;
			}
		}

		[Browsable(false)]
		public virtual bool IsValid
		{
			get
			{
				foreach (C child in this)
					if (!child.IsValid)
						return false;
				return true;
			}
		}

		[Browsable(false)] public virtual bool IsSavable { get { return IsDirty && IsValid; } }

		protected override void RemoveItem(int index)
		{
			C child = this[index];
			base.RemoveItem(index);
			child.DeleteChild();
			if (!child.IsNew)
				DeletedList.Add(child);
		}

		protected override void ClearItems()
		{
			while (Count > 0)
				RemoveItem(0);
			base.ClearItems();
		}

		/// <summary>
		/// CSLA's Save also refuses a list with a pending BeginEdit; this stub keeps no edit
		/// levels, so that check is absent.
		/// </summary>
		public virtual T Save()
		{
			if (IsChild)
				throw new NotSupportedException("Can not directly save a child list");
			if (!IsValid)
				throw new ValidationException("Object is not valid and can not be saved");
			return IsDirty ? DataPortal.Update<T>((T)this) : (T)this;
		}

		protected virtual void DataPortal_Create() { throw new NotSupportedException("Create not implemented"); }
		protected virtual void DataPortal_Fetch(object criteria) { throw new NotSupportedException("Fetch not implemented"); }
		protected virtual void DataPortal_Update() { throw new NotSupportedException("Update not implemented"); }
		protected virtual void DataPortal_Delete(object criteria) { throw new NotSupportedException("Delete not implemented"); }
		protected virtual void DataPortal_OnDataPortalInvoke(DataPortalEventArgs e) { }
		protected virtual void DataPortal_OnDataPortalInvokeComplete(DataPortalEventArgs e) { }
	}

	/// <summary>List that refuses changes while IsReadOnly is true.</summary>
	[Serializable]
	public abstract class ReadOnlyListBase<T, C> : BindingList<C> where T : ReadOnlyListBase<T, C>
	{
		bool _isReadOnly = true;

		[Browsable(false)]
		public bool IsReadOnly
		{
			get { return _isReadOnly; }
			protected set { _isReadOnly = value; }
		}

		void RefuseWhileReadOnly()
		{
			if (IsReadOnly)
				throw new NotSupportedException("Collection is read-only");
		}

		protected override void InsertItem(int index, C item) { RefuseWhileReadOnly(); base.InsertItem(index, item); }
		protected override void SetItem(int index, C item) { RefuseWhileReadOnly(); base.SetItem(index, item); }
		protected override void RemoveItem(int index) { RefuseWhileReadOnly(); base.RemoveItem(index); }
		protected override void ClearItems() { RefuseWhileReadOnly(); base.ClearItems(); }

		protected virtual void DataPortal_Fetch(object criteria) { throw new NotSupportedException("Fetch not implemented"); }
		protected virtual void DataPortal_OnDataPortalInvoke(DataPortalEventArgs e) { }
		protected virtual void DataPortal_OnDataPortalInvokeComplete(DataPortalEventArgs e) { }
	}

	/// <summary>List of root objects, each saved on its own.</summary>
	[Serializable]
	public abstract class EditableRootListBase<C> : BindingList<C> where C : Core.BusinessBase
	{
		/// <summary>
		/// Unlike CSLA's EditableRootListBase, which saves an item through the data portal when its
		/// edit is applied or it is removed, this plain BindingList sends nothing to the database.
		/// </summary>
		protected virtual void DataPortal_Fetch(object criteria) { throw new NotSupportedException("Fetch not implemented"); }
		protected virtual void DataPortal_OnDataPortalInvoke(DataPortalEventArgs e) { }
		protected virtual void DataPortal_OnDataPortalInvokeComplete(DataPortalEventArgs e) { }
	}
}
