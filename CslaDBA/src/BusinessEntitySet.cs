/*
 * Keeps an editable, bindable list of BusinessEntity items and sends its persistence through the
 * CSLA data portal. Insert, Update and Delete wrap the set in insert or delete criteria, or pass
 * the set itself, and call the portal, which comes back into the matching DataPortal_ method;
 * those hand the work to the criteria object or to EntitySqlAdapter. List-changed events stay off
 * while each portal call runs. Data binding gets the item columns from ITypedList instead of from
 * the list's own type.
 */
using System;
using System.ComponentModel;

using Csla;
using Csla.Data;

using Microsoft.Practices.EnterpriseLibrary.Data;  // enterpriselibrary


namespace CslaDBA {
    [Serializable()]
    public abstract class BusinessEntitySet<SetType, ContainingType> : BusinessListBase<BusinessEntitySet<SetType, ContainingType>, ContainingType>, IBusinessEntitySet, ITypedList
    where SetType : BusinessEntitySet<SetType, ContainingType>
		where ContainingType : BusinessEntity<ContainingType> {


			#region Datamembers

		string _dbCommand;
		/// <summary>
		/// The paging values and the row count are stored as given, with no range check, and
		/// nothing in this class reads them.
		/// </summary>
		int _pageSize;
		int _pageNumber;
		int _totalRowCount;

			#endregion
			#region Datamembers

		[ Bindable (BindableSupport.No), 
			EditorBrowsable (EditorBrowsableState.Advanced), 
			Browsable (false) ] 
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
			// The type always comes from ContainingType, so assigning this property has no effect.
			get {
				return typeof (ContainingType);
			}set{
			}
		}


			#endregion
			#region  Interface IBusinessEntitySet

			bool IBusinessEntitySet.IsDirty { get { return base.IsDirty; } }
			bool IBusinessEntitySet.IsValid { get { return IsValid; } }
			bool IBusinessEntitySet.IsSavable { get { return base.IsSavable; } }
			

			IBusinessEntitySet IBusinessEntitySet.Save () {
				return (IBusinessEntitySet)Save();
			}
			#endregion
			#region Datamethods - DependencyInjection

		/// <summary>
		/// Data binding's add-new goes through CreateEntity, so a subclass that overrides
		/// CreateEntity also changes the items added here.
		/// </summary>
		protected override object AddNewCore() {
			ContainingType item = CreateEntity() as ContainingType;
			Add( item );
			return item;
		}


		/// <summary>
		/// Create an item 
		/// </summary>
		/// <returns>newly created item</returns>
		public virtual IEntity CreateEntity ()
		{
			// Picks a constructor of ContainingType that takes one bool and passes true; with
			// BusinessEntity's bool constructor, this marks the new item as a child of this list.
			return Activator.CreateInstance (EntityType, new Object[] {true}) as IEntity;
		}

			#endregion
			#region Datamethods - DataPortal

		protected override void DataPortal_OnDataPortalInvoke(DataPortalEventArgs e)  
		{
			base.DataPortal_OnDataPortalInvoke(e);
			// Fetch or create may add many items in one call; with events off, bound controls are
			// not told of each one, and events come back on when the call completes.
			RaiseListChangedEvents = false;
		}

		protected override void DataPortal_OnDataPortalInvokeComplete(DataPortalEventArgs e) 
		{
			base.DataPortal_OnDataPortalInvokeComplete(e);
			RaiseListChangedEvents = true;
		}


			#endregion
			#region Datamethods - CRUD methods

			#region Fetch
		protected override void DataPortal_Fetch(object criteria) {
			IEntitySetFetchCriteria getCriteria = criteria as IEntitySetFetchCriteria;
			if (getCriteria == null)
				throw new ArgumentException("Criteria Parameter does not implement 'CslaDBA.IEntitySetFetchCriteria'");
			// The criteria object does the reading and fills this list itself.
			getCriteria.Fetch(this);
		}

			#endregion
			#region Create
		/// <summary>
		/// Create - there is no fetch criteria
		/// </summary>
		protected override void DataPortal_Create() 
		{
			EntitySqlAdapter.CreateEntitySet(this);
		}


		/// <summary>
		/// Create short cut entityset with a Create Set procedure is used.
		/// </summary>
		/// <param name="criteria"></param>
		protected void DataPortal_Create(object criteria) {
			IEntitySetInsertCriteria createCriteria = criteria as IEntitySetInsertCriteria;
			if (createCriteria == null)
				throw new ArgumentException("Criteria Parameter does not implement 'CslaDBA.IEntitySetCreateCriteria'");

			createCriteria.Insert(this);
		}


			#endregion
			#region Update

		/// <summary>
		/// Update() and Save() arrive here through DataPortal.Update.
		/// </summary>
		protected override void DataPortal_Update()
		{
			EntitySqlAdapter.UpdateEntitySet(this);
		}

			#endregion
			#region Delete
	
		/// <summary>
		/// CSLA runs this method inside a System.Transactions TransactionScope.
		/// </summary>
		[Transactional(TransactionalTypes.TransactionScope)]
		protected override void DataPortal_Delete(object criteria) {
			IEntitySetDeleteCriteria deleteCriteria = criteria as IEntitySetDeleteCriteria;
			if (deleteCriteria == null)
				throw new ArgumentException("Criteria Parameter does not implement 'CslaDBA.IEntitySetDeleteCriteria'");
			
			// Unlike Fetch and Insert, the criteria gets no reference to the list.
			deleteCriteria.Delete();
		}

		#endregion


			#endregion
		#region Data methods - CRUD CompensatingTransactions

		/// <summary>
		/// Insertes the bos core object list to the persistance layer as new items.
		/// </summary>
		[DataObjectMethod(DataObjectMethodType.Insert, true)]
		public virtual SetType Insert()
		{
			EntitySetInsertCriteria criteria = new EntitySetInsertCriteria(this);
			// DataPortal.Create with a criteria argument lands in DataPortal_Create(object) above,
			// which calls Insert on the criteria; the caller gets a set created by the portal, not
			// this instance.
			SetType retVal = DataPortal.Create<SetType>(criteria);
			
			return retVal;
		}


		/// <summary>
		/// Updates the modified items in the bos core object list.
		/// </summary>
		[DataObjectMethod(DataObjectMethodType.Update, true)]
		public virtual SetType Update()
		{
			// Callers should go on working with the returned set, which is the one the data portal
			// hands back.
			SetType retVal = DataPortal.Update<SetType>((SetType) this); 
			return retVal;
		}


		/// <summary>
		/// Deletes the bos core object list from the persistence layer.
		/// </summary>
		[DataObjectMethod(DataObjectMethodType.Delete, true)]
		public virtual void Delete()
		{
			EntitySetDeleteCriteria criteria = new EntitySetDeleteCriteria(this);
			DataPortal.Delete(criteria);
		}


		#endregion
		#region  Save OperatorOverloads

		public virtual SetType Save(){
			// The base Save returns the closed base list type; the cast to SetType holds because
			// SetType is constrained to derive from this class.
			return (SetType) base.Save();
		}

		#endregion

		#region Interface ITypedList

		/// <summary>
		/// Data binding asks here for the item properties it shows.
		/// </summary>
		PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors) {
			return EntityTypeDescriptor.GetProperties(typeof(ContainingType));
		}

		string ITypedList.GetListName(PropertyDescriptor[] listAccessors) {
			// The list name is the entity class's simple name, without its namespace.
			return typeof(ContainingType).Name;
		}

		#endregion
	}
}
