/*
 * Keeps a read-only, bindable list of ReadOnlyBusinessEntity items that is filled through a data
 * portal fetch. While a portal call runs, the read-only flag and list-changed events are switched
 * off so the fetch criteria can add items, and both are restored once the call completes.
 */
using System;
using System.Collections;
using System.ComponentModel;

using Csla;
using Csla.Data;


namespace CslaDBA {

	[Serializable()]
	public abstract class ReadOnlyBusinessEntitySet<SetType, ContainingType> : 
				ReadOnlyListBase<ReadOnlyBusinessEntitySet<SetType, ContainingType>, ContainingType>, IReadOnlyBusinessEntitySet, ITypedList
				where SetType : ReadOnlyBusinessEntitySet<SetType, ContainingType> 
				where ContainingType : ReadOnlyBusinessEntity<ContainingType> {

 			#region Datamembers
		string _dbCommand;
		int _pageSize;
		int _pageNumber;
		int _totalRowCount;

			#endregion
			#region Datamethods

		public string SqlCommand { 
			get { return _dbCommand; }
			set { _dbCommand = value; }
		}

		public int PageSize {
			get{return _pageSize;}
			set { _pageSize = value;
			}
		}

		public int PageNumber {
			get { return _pageNumber; }
			set { 
				_pageNumber = value; }
		}

		public int TotalRowCount  {
			get {
				return _totalRowCount;
			
			}set {
				_totalRowCount = value; 
			}
		}

		#endregion
		#region Interace IEntitySet

		/// <summary>
		/// Returns the type of the entity class associated with this entityset
		/// </summary>
		[ Bindable (false) ]
		public Type EntityType {
			get {
				return typeof (ContainingType);
			}set{
			}
		}

		/// <summary>
		/// Data binding reads IList.IsReadOnly, so this reports the CSLA read-only flag that the
		/// portal hooks below toggle.
		/// </summary>
		bool IList.IsReadOnly {
			get { return base.IsReadOnly; }
		}
		#endregion


		#region Datamethods - AddNew (OLD)

		protected override object AddNewCore() {
			ContainingType item = CreateEntity() as ContainingType;
			Add( item );
			return item;
		}

		#endregion

			#region Datamethods - DependencyInjection

		public IEntity CreateEntity ()
		{
			// Unlike the editable set, this uses ContainingType's parameterless constructor.
			return Activator.CreateInstance (EntityType) as IEntity;
		}

		#endregion
		#region Datamethods - DataPortal

		protected override void DataPortal_OnDataPortalInvoke(DataPortalEventArgs e) 
		{
			base.DataPortal_OnDataPortalInvoke (e);
			// ReadOnlyListBase refuses changes while IsReadOnly is true, so the flag is lifted
			// here to let the criteria fill the list.
			IsReadOnly = false;
			RaiseListChangedEvents = false;
		}

		protected override void DataPortal_OnDataPortalInvokeComplete  (DataPortalEventArgs e) 
		{
			base.DataPortal_OnDataPortalInvokeComplete(e);
			// Restored here so that callers cannot change the list after the portal call has
			// completed.
			IsReadOnly = true;
			RaiseListChangedEvents = true;
		}


			#endregion
			#region Datamethods - CRUD methods

			#region Fetch
		protected override void DataPortal_Fetch(object criteria) {
			IEntitySetFetchCriteria getCriteria = criteria as IEntitySetFetchCriteria;
			// Criteria that does not implement IEntitySetFetchCriteria is ignored without an
			// exception, and the list stays as it was.
			if (getCriteria != null)
				getCriteria.Fetch(this);
		}

			#endregion
		#endregion

		#region Interface ITypedList

		/// <summary>
		/// Data binding asks here for the item properties it shows.
		/// </summary>
		PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors) {
			return EntityTypeDescriptor.GetProperties(typeof(ContainingType));
		}

		string ITypedList.GetListName(PropertyDescriptor[] listAccessors) {
			return typeof(ContainingType).Name;
		}

		#endregion
	}
}
