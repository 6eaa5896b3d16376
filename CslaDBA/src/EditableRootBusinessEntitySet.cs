/*
 * Base for editable root collections of BusinessEntity items, built on CSLA's
 * EditableRootListBase. Loading goes through the data portal: DataPortal_Fetch hands the set to an
 * IEntitySetFetchCriteria object, which fills it. List-changed events are off for the whole portal
 * call and come back on when it completes. Rows added through data binding come from CreateEntity.
 * Through ITypedList, the item type's properties are reported via EntityTypeDescriptor, so bound
 * views get their columns from the type rather than from items.
 */
using System;
using System.ComponentModel;
using Csla;
using Csla.Data;

namespace CslaDBA
{
	/// <summary>
	/// Collection Base class for CslaDBA business collections
	/// </summary>
	[Serializable]
	public abstract class EditableRootBusinessEntitySet<ContainingType> : EditableRootListBase<ContainingType>, IEntitySet, ITypedList where ContainingType : BusinessEntity<ContainingType> {

		//////////////////////////////////////////////////////////////////////////////////////////////
		// Instance fields 
		//////////////////////////////////////////////////////////////////////////////////////////////
		private int     _pageSize;
		private string  _dbCommand;
		private int	    _pageNumber;
		private int     _totalRowCount;


		//////////////////////////////////////////////////////////////////////////////////////////////
		// Public properties
		//////////////////////////////////////////////////////////////////////////////////////////////

		// Bindable & Visible properties
		[Bindable(false), 
		 Browsable(false), 
		 EditorBrowsable(EditorBrowsableState.Advanced)]
		public string SqlCommand {
			get {
				return _dbCommand;
			}
			set {
				_dbCommand = value;
			}
		}

		public int PageSize { 
			get  { 
				return this._pageSize; 
			} 
			set { 
				this._pageSize = value; 
			} 
		}

		public int PageNumber { 
			get  { 
				return this._pageNumber; 
			} 
			set { 
				this._pageNumber = value; 
			} 
		}

		public int TotalRowCount { 
			get  { 
				return this._totalRowCount; 
			} 
			set { 
				this._totalRowCount = value; 
			} 
		}

		[Bindable(false)]		
		public Type EntityType { get {
										return typeof(ContainingType);
									}
								set{
	
								}
		}

		/// <summary>
		/// Called when data binding adds a row. The new entity is put into the list before it is
		/// returned, so the binding and the list agree.
		/// </summary>
		protected override object AddNewCore()
		{
			ContainingType newChild = this.CreateEntity() as ContainingType;
			this.Add(newChild);
			return newChild;
		}
		public virtual IEntity CreateEntity()
		{
			// Activator needs EntityType, which is ContainingType, to have a public parameterless
			// constructor. Being virtual, this lets a subclass build entities another way.
			return Activator.CreateInstance(EntityType) as IEntity;
		}

		protected override void DataPortal_OnDataPortalInvoke(DataPortalEventArgs e) {
			base.DataPortal_OnDataPortalInvoke(e);
			// List-changed events are suppressed while the portal operation runs, so filling the
			// list does not raise one notification per item.
			base.RaiseListChangedEvents = false;
		}

		protected override void DataPortal_OnDataPortalInvokeComplete(DataPortalEventArgs e) {
			base.DataPortal_OnDataPortalInvokeComplete(e);
			// Events come back on only after the base completion handling has run.
			base.RaiseListChangedEvents = true;
		}

		protected override void DataPortal_Fetch(Object criteria) 
		{
			// The criteria object does the loading itself. Any other criteria type raises
			// ArgumentException before any data access.
			IEntitySetFetchCriteria theCriteria = criteria as IEntitySetFetchCriteria;
			if(theCriteria == null)
				throw new ArgumentException("Criteria Parameter does not implement 'CslaDBA.IEntitySetFetchCriteria'");
			
			// Let the criteria fill the collection
			theCriteria.Fetch(this);
		}



		//////////////////////////////////////////////////////////////////////////////////////////////
		// Constructors 
		//////////////////////////////////////////////////////////////////////////////////////////////
		protected EditableRootBusinessEntitySet() {}

		#region Interface ITypedList

		/// <summary>
		/// Data binding asks here for the item properties it shows.
		/// </summary>
		PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors) {
			// listAccessors is ignored, so the same item properties are returned at any nesting
			// level.
			return EntityTypeDescriptor.GetProperties(typeof(ContainingType));
		}

		string ITypedList.GetListName(PropertyDescriptor[] listAccessors) {
			// The list name is the simple item type name, such as "Customer".
			return typeof(ContainingType).Name;
		}

		#endregion
	}
}
