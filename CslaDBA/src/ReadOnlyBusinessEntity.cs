/*
 * Base for read-only CSLA business objects whose field values live in an IEntityDTO rather than in
 * typed fields. Loading goes through DataPortal_Fetch, which hands the object to an
 * IEntityFetchCriteria that fills it, either through SetValue or by replacing EntityData. The
 * protected getters then read values by name and convert them to nullable typed results, with
 * missing and database-null values becoming null.
 */
using System;
using System.ComponentModel;
using System.Data;
using Csla;
using Csla.Data;

namespace CslaDBA
{
	/// <summary>
	/// Root base class for read only (selection only) business entities 
	/// </summary>
	/// <typeparam name="BusinessType">The managed type of the BusinessEntity</typeparam>
	[Serializable]
	public class ReadOnlyBusinessEntity<BusinessType> : ReadOnlyBase<BusinessType>, IReadOnlyBusinessEntity, IEntity where BusinessType : ReadOnlyBase<BusinessType> {
		
		//////////////////////////////////////////////////////////////////////////////////////////////
		// Instance fields 
		//////////////////////////////////////////////////////////////////////////////////////////////
		private string					dbCommand;
		/// <summary>
		/// Each instance gets a new Guid as its CSLA id value, so identity follows the instance
		/// rather than the loaded data.
		/// </summary>
		private Guid                    _id = Guid.NewGuid();
		/// <summary>
		/// Starts empty with no original dictionary; EntityDTO creates one when it is first needed.
		/// </summary>
		private IEntityDTO              _entityData = new EntityDTO(null);

		//////////////////////////////////////////////////////////////////////////////////////////////
		// Public properties
		//////////////////////////////////////////////////////////////////////////////////////////////

		// Constructors
		public ReadOnlyBusinessEntity() {}

		public ReadOnlyBusinessEntity(bool asChild) {
		}


		protected override object GetIdValue() {
			return _id;
		}

		[Browsable(false),
		Bindable(false),
		EditorBrowsable(EditorBrowsableState.Advanced)]
		public string SqlCommand {
			get {
				return dbCommand;
			}
			set {
				dbCommand = value;
			}
		}

		[Browsable(false),
		Bindable(false),
		EditorBrowsable(EditorBrowsableState.Advanced)]
		public IEntityDTO EntityData
		{ 
			get   {
				return _entityData;
			}
			set	{
				// The data portal's fetch and procedure calls hand the loaded data in here.
				_entityData = value;
			}
		}



		//////////////////////////////////////////////////////////////////////////////////////////////
		// Data retrieval 
		//////////////////////////////////////////////////////////////////////////////////////////////
		/// Fetches the data into the business object based on a
		/// read-only data transfer object criteria
		protected override void DataPortal_Fetch(Object criteria) 
		{
			// Any criteria that does not implement IEntityFetchCriteria raises ArgumentException
			// before any loading starts.
			IEntityFetchCriteria theCriteria = criteria as IEntityFetchCriteria;
			if(theCriteria == null)
				throw new ArgumentException("Parameter does not implement 'CslaDBAGenerator.IEntityFetchCriteria'");
			
			// Let the criteria fill the object
			theCriteria.Fetch(this);
		}

		//////////////////////////////////////////////////////////////////////////////////////////////
		// DTO load helper methods 
		//////////////////////////////////////////////////////////////////////////////////////////////
		protected bool SetValue(string name, object value) {
			// The value goes through the DTO's change tracking, and the DTO's result is returned
			// unchanged.
			return EntityData.SetValue(name, value);
		}

		//////////////////////////////////////////////////////////////////////////////////////////////
		// Value property helper methods 
		//////////////////////////////////////////////////////////////////////////////////////////////

		protected bool IsDBNull(string index) {
			// GetValue hands DBNull back as null, so the stored value is read.
			System.Collections.IDictionary data = EntityData.HasValueChanged(index) ? EntityData.DataDictionary : EntityData.OriginalDataDictionary;
			return data != null && Convert.IsDBNull(data[index]);
		}

		protected void SetDBNull(string index) {
			// DBNull is stored explicitly. With EntityDTO it counts as equal to a null original,
			// so no change is recorded in that case.
			EntityData.SetValue(index, DBNull.Value);
		}

		protected byte? GetByte(string index) {
			object o = EntityData.GetValue(index);
			// Values that are not already numbers go through Convert, so "12" becomes 12 and an
			// out-of-range value such as 300 throws OverflowException.
			if(o == null || o is DBNull) 
				return null;
			else
				return Convert.ToByte(o);
		}

		protected byte[] GetBytes(string index)	{
			// A direct cast: null passes through, and any value that is not a byte array throws
			// InvalidCastException.
			return (byte[])EntityData.GetValue(index);
		}

		protected short? GetInt16(string index)	{
			object o = EntityData.GetValue(index);
			if(o == null || o is DBNull) 
				return null;
			else
				return Convert.ToInt16(o);
		}

		protected int? GetInt32(string index)	{
			object o = EntityData.GetValue(index);
			if(o == null || o is DBNull) 
				return null;
			else
				return Convert.ToInt32(o);
		}

		protected long? GetInt64(string index)	{
			object o = EntityData.GetValue(index);
			if(o == null || o is DBNull) 
				return null;
			else
				return Convert.ToInt64(o);
		}

		protected decimal? GetDecimal(string index)	{
			object o = EntityData.GetValue(index);
			if(o == null || o is DBNull) 
				return null;
			else
				return Convert.ToDecimal(o);
		}

		protected Single? GetSingle(string index)	{
			object o = EntityData.GetValue(index);
			if(o == null || o is DBNull) 
				return null;
			else
				return Convert.ToSingle(o);
		}

		protected double? GetDouble(string index)	{
			object o = EntityData.GetValue(index);
			if(o == null || o is DBNull) 
				return null;
			else
				return Convert.ToDouble(o);
		}

		protected DateTime? GetDateTime(string index) {
			try {
				object o = EntityData.GetValue(index);
				if(o == null || o is DBNull) 
					return null;
				else
					return Convert.ToDateTime(o);
			}
			catch {
				// Unlike the other getters, a failed conversion here returns DateTime.MinValue
				// instead of throwing, so callers cannot tell it from a stored minimum date.
				return new DateTime(DateTime.MinValue.Ticks);
			}
		}

		protected bool? GetBoolean(string index) {
			object o = EntityData.GetValue(index);
			// Convert.ToBoolean accepts numbers, with any nonzero value giving true, and the
			// strings "True" and "False".
			if(o == null || o is DBNull)
				return null;
			else
				return Convert.ToBoolean(o);
		}

		protected char? GetChar(string index) {
			object o = EntityData.GetValue(index);
			if(o == null || o is DBNull)
				return null;
			else
				return Convert.ToChar(o);
		}

        protected string GetString(string index) {
            object o = EntityData.GetValue(index);
            // Only null is checked. Any other value, numbers included, is turned into text, so 42
            // becomes "42".
            if(o == null)
                return null;
            else
                return Convert.ToString(o);
        }

        protected Guid? GetGuid(string index) {
            object o = EntityData.GetValue(index);
            // An unboxing cast, so the stored value must already be a Guid; a Guid held as a
            // string throws InvalidCastException.
            if(o == null || o is DBNull)
                return null;
            else
                return (Guid)o;
        }
	}
}
