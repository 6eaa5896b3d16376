using Csla;
using System.ComponentModel;
using System;
using System.Data;


namespace CslaDBA {
	// Clean BussinessObject - EntitiyCreation/Load/Update
	// Handles no DataReader
	[Serializable()]
	public class BusinessEntity<BusinessType> : BusinessBase<BusinessType>, IBusinessEntity, IEditableObject
		where BusinessType : BusinessEntity<BusinessType> {
 

			#region DataMembers						

		private string _dbCommand;
		/// <summary>
		/// Field initializers run for every constructor, so even the parameterless one gets a fresh
		/// id and an empty EntityDTO.
		/// </summary>
		private Guid _id = System.Guid.NewGuid ();
		private IEntityDTO _entityData = new EntityDTO();
			#endregion


			#region Defaults constructor for Web Data

		public BusinessEntity() {
		}

		/// <summary>
		/// Default constructor for use by DataBinding, LinqToCsla Serialization.
		///
		/// Dont call the constructor yourself. 
		/// </summary>
		/// <param name="createAsChild">
		/// A parameter is used to prevent the data portal from executing this constructor.
		/// No logic in the constructor is executed when the data portal creates a new object automatically.
		/// Must be protected because otherwise the data portal would use it when creating a new object --> recursion.
		/// </param>

		protected internal BusinessEntity(bool createAsChild) {
			_id = Guid.NewGuid();
			_entityData = new EntityDTO();

			// Only the bool constructor can mark the entity as a child; the parameterless one
			// never does.
			if (createAsChild)
				MarkAsChild ();
		}

		#endregion
			#region Business Properties


		[ Bindable (BindableSupport.No), 
			EditorBrowsable (EditorBrowsableState.Advanced), 
			Browsable(false) ] 
		public string SqlCommand { 
			get { return _dbCommand; }
			set { _dbCommand = value; }
		}
	

		[ Bindable (BindableSupport.No), 
			EditorBrowsable (EditorBrowsableState.Advanced), 
			Browsable(false) ] 
		public IEntityDTO EntityData {
			get { return _entityData; }
			set {	
				_entityData = value; 
				// After this the entity counts as existing and clean (not new, not dirty). Assign
				// loaded data here; don't use it to start a new record.
				MarkOld();
			}

		}

		/// <summary>
		/// The identity is a Guid made per instance, not the database key. Two objects loaded from
		/// the same row therefore have different ids.
		/// </summary>
		protected override object GetIdValue ()	 {
			return _id;
		}
		#endregion
				#region Interface IBusinessEntity

		IEntity IBusinessEntity.Save (){
			// BusinessType must implement IEntity, or this cast throws.
			return (IEntity) Save();
		}

		bool IBusinessEntity.IsDirty		{ get { return base.IsDirty; } }
		bool IBusinessEntity.IsNew		{ get { return base.IsNew; } }
		bool IBusinessEntity.IsDeleted	{ get { return base.IsDeleted; } } 
		bool IBusinessEntity.IsValid		{ get { return base.IsValid; } }
		bool IBusinessEntity.IsSavable	{ get { return base.IsSavable; } }
		#endregion

		#region CRUD CSLA DataPortal share/static Override/verwont nicht


	#region Data methods - Fetch

		/// <summary>
		/// Fetches data depending on the fetchmethod.
		/// </summary>
		/// <param name="criteria"></param>
		/// <exception cref="Exception">Throws an exception if the fetch in the dataaccess layer failed.</exception>
		/// <exception cref="ArgumentException">Throws an argument exception if the criteria parameter does not implement
		/// the interface IEntityFetchCriteria </exception>
		/// <remarks>this operation is called by the Webdataobject</remarks>
		protected override void DataPortal_Fetch(object criteria){
			// Null criteria, or criteria of any other type, raise ArgumentException.
			IEntityFetchCriteria fcriteria  = criteria as IEntityFetchCriteria;

			if (fcriteria == null) 
				throw new ArgumentException("Criteria Parameter does not implement 'CslaDBAGenerator.IEntityFetchCriteria'");

			fcriteria.Fetch(this);			

		}

	#endregion
	#region Create

		/// <summary>
		/// Create, Insert, Update is using a Command-Object and can be Interuppted by the BusinessRules Active/Compensating-Transaction
		/// </summary>
		protected override void DataPortal_Create() {
			// Reached from the static Create(), which passes no criteria.
			EntitySqlAdapter.CreateEntity(this);
		}

		/// <summary>
		/// The purpose of this method is to create new data/objects from the createXXXEntity or createXXXEntityFromParent method in the parent object.
		/// </summary>
		/// <param name="criteria"></param>
		/// <CSLAWPF>This is called from  the parent to create an entity!</CSLAWPF>
		protected void DataPortal_Create(object criteria) {
			IEntityInsertCriteria createCriteria = criteria as IEntityInsertCriteria;

			if (createCriteria == null) 
				throw new ArgumentException("Criteria paramenter does not implement 'CslaDBAGenerator.IEntityInsertCriteria'");

			// Insert() arrives here through DataPortal.Create with an EntityInsertCriteria built
			// from this entity. The portal runs it on a new instance.
			createCriteria.Insert(this);			
		}
	#endregion
	#region Insert

		/// <summary>
		/// Calls the InsertEntity core-method.
		/// </summary>
		/// <exception cref="Exception">Throws an exception if the insert in the dataaccess layer failed.</exception>
		protected override void DataPortal_Insert() {
			EntitySqlAdapter.InsertEntity (this);
		}


#endregion
	#region Update

			/// <summary>
			/// Calls the UpdateEntity core-method.
			/// </summary>
			/// <exception cref="Exception">Throws an exception if the update in the dataaccess failed.</exception>   
		protected override void DataPortal_Update(){
			EntitySqlAdapter.UpdateEntity (this);
		}

	#endregion
	#region Delete

		/// <summary>
		/// Calls the delete criteria object.
		/// </summary>
		/// <param name="criteria">This parameter must implement the interface IEntityDeleteCriteria.</param>
		/// <exception cref="ArgumentException">Throws an exception if the criteria object does not implement the interface IEntityDeleteCriteria.</exception>
		protected override void DataPortal_Delete(object criteria) {
			IEntityDeleteCriteria deleteCriteria = criteria as IEntityDeleteCriteria;
			if (deleteCriteria == null) 
				throw new ArgumentException("Criteria Parameter does not implement 'CslaDBAGenerator.IEntityDeleteCriteria'");
			// This entity is handed to the criteria, unlike the set's Delete.
			deleteCriteria.Delete(this);
		}


		/// <summary>
		///  Calls the DeleteEntity core-method.
		/// </summary>
		/// <exception cref="Exception">Throws an exception if the delete in the dataaccess layer failed.</exception>
		protected override void DataPortal_DeleteSelf() {
			// The portal calls this when an entity marked as deleted is saved.
			EntitySqlAdapter.DeleteEntity(this);
		}


		#endregion
		#endregion
		#region Datamethods - CRUD CompensatingTransactions

			[DataObjectMethod(DataObjectMethodType.Insert, true)]
			public virtual BusinessType Insert() {			
				EntityInsertCriteria criteria = new EntityInsertCriteria(this);
				// Callers must keep the returned instance; this one is not the object the portal
				// filled.
				BusinessType retVal = DataPortal.Create<BusinessType>(criteria);			
				return retVal;
			}


			[DataObjectMethod(DataObjectMethodType.Update, true)]
			public virtual BusinessType Update() {
				// The portal picks insert, update or delete-self from the entity's IsNew and
				// IsDeleted state.
				BusinessType retval =  DataPortal.Update<BusinessType>((BusinessType)this);
				return retval;
			}


			[DataObjectMethod(DataObjectMethodType.Delete, true)]
			public virtual void DeleteSelf() {


				EntityDeleteCriteria  crit = new EntityDeleteCriteria(this);
				// This goes to DataPortal_Delete with criteria, not to DataPortal_DeleteSelf.
				DataPortal.Delete<BusinessType>( crit );
			}


			#endregion
			#region Datamethods - create (ENTWURF)

		public static BusinessType Create(){
			return DataPortal.Create<BusinessType>();
		}


	#endregion

		#region Datamethods - protected

		/// <summary>
		/// Do no call ForceProperty yourself.
		/// In a BusinessObject the PropertiesArray is set by
		/// the DataPortal_FetchByXXXX method
		/// BusinessAdapter.LoadProperty(PropertyName, value);
		/// </summary>
		/// <param name="Name">index as string</param>
		/// <param name="value">value to write</param>
		protected bool SetValue(string name, object value ) {
			
			// Writes straight into EntityData. This method itself neither marks the entity dirty
			// nor checks rules.
			return EntityData.SetValue(name, value); 
		}

		
		/// <summary>
		/// Checks if a value is System.DBNull
		/// </summary>
		/// <param name="index">index as string </param>
		/// <returns>true if the value is DBNull</returns>
		protected bool IsDBNull(string index) {
			// A missing (null) value gives false; only DBNull gives true.
			// GetValue hands DBNull back as null, so the stored value is read.
			System.Collections.IDictionary data = EntityData.HasValueChanged(index) ? EntityData.DataDictionary : EntityData.OriginalDataDictionary;
			return data != null && Convert.IsDBNull(data[index]);
		}


		/// <summary>
		/// Sets DBNull to the specified value in the property array
		/// </summary>
		/// <param name="index"></param>
		protected void SetDBNull(string index) {
			EntityData.SetValue(index, System.DBNull.Value );
		}

		/// <summary>
		/// Returns nullable byte value from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>nullable byte value from the property array</returns>
		protected byte? GetByte(string index) {
			// Null and DBNull both map to null. Other values go through Convert, so the string
			// "12" works but 300 throws OverflowException.
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return Convert.ToByte(d);
		}

		/// <summary>
		/// Returns a byte array from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>byte array from the property array</returns>
		protected byte[] GetBytes(string index) {
				// There is no null handling here: null passes through, and DBNull throws
				// InvalidCastException.
				return (byte[]) EntityData.GetValue(index);
		}

		/// <summary>
		/// Returns nullable int16 value from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>nullable int16 value from the property array</returns>
		protected short? GetInt16(string index) {
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return Convert.ToInt16(d);
		}

		/// <summary>
		/// Returns nullable int32 value from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>nullable int32 value from the property array</returns>
		protected int? GetInt32(string index) {
			// Convert rounds to even rather than truncating: 2.5 gives 2 and 3.5 gives 4.
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return Convert.ToInt32(d);
		}

		/// <summary>
		/// Returns nullable int64 value from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>nullable int64 value from the property array</returns>
		protected long? GetInt64(string index) {
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return Convert.ToInt64(d);
		}

		/// <summary>
		/// Returns nullable decimal value from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>nullable decimal value from the property array</returns>
		protected decimal? GetDecimal(string index) {
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return Convert.ToDecimal(d);
		}

		/// <summary>
		/// Returns nullable float value from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>nullable float value from the property array</returns>
		protected float? GetSingle(string index) {
			// Values wider than float lose precision, for example a double 0.1 read back as 0.1f.
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return Convert.ToSingle(d);
		}

		/// <summary>
		/// Returns nullable double value from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>nullable double value from the property array</returns>
		protected double? GetDouble(string index) {
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return Convert.ToDouble(d);
		}

		/// <summary>
		/// Returns nullable datetime from the property array
		/// </summary>
		/// <remarks>Returns DateTime.MinValue if the value cannot be read or converted. </remarks>
		/// <param name="index">index as string</param>
		/// <returns>nullable datetime from the property array</returns>
		protected DateTime? GetDateTime(string index) {
			object d;
			try{
				d = EntityData.GetValue(index);
				// Null and DBNull give null.
				if ( d == null || d is System.DBNull)
					return null;
				else
					return Convert.ToDateTime(d);
			}catch {
				// Any failure, in the read or the conversion, returns DateTime.MinValue rather
				// than null or an exception. Callers cannot tell bad data from a stored MinValue.
				return new DateTime(DateTime.MinValue.Ticks);
			}
		}

		/// <summary>
		/// Returns nullable bool from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>nullable bool from the property array</returns>
		protected bool? GetBoolean(string index) {
			// Numbers map as 0 to false and any other value to true. Strings must read "true" or
			// "false"; "1" throws FormatException.
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return Convert.ToBoolean(d);
		}

		/// <summary>
		/// Returns nullable char from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>nullable char from the property array</returns>
		protected char? GetChar(string index) {
			// A string converts only if it is exactly one character long.
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return Convert.ToChar(d);
		}

		/// <summary>
		/// Returns a string from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>a string from the property array</returns>
		protected string GetString(string index) {
			// Only null maps to null here. DBNull goes through Convert.ToString like any other
			// value, and the value is read twice.
			if (EntityData.GetValue(index) == null)
				return null;
			else
				return Convert.ToString(EntityData.GetValue(index));        
		}
		/// <summary>
		/// Returns nullable guid value from the property array
		/// </summary>
		/// <param name="index">index as string</param>
		/// <returns>get nullable guid value from the property array</returns>
		protected Guid? GetGuid(string index) {
			// Unboxes directly, so the stored value must already be a Guid. A Guid in string form
			// throws InvalidCastException.
			object d = EntityData.GetValue(index);
			if ( d == null || d is System.DBNull)
				return null;
			else
				return (Guid) d;
		}

		#endregion
	}
}
