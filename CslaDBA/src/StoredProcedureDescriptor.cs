/*
 * Describes a stored procedure as a read-only, table-like descriptor with return-value settings
 * and parameter descriptors. It can build its SQL text piecewise and create or drop the procedure
 * on a SQL Server database.
 */
using System;
using System.Data.SqlClient;
using System.ComponentModel;

namespace CslaDBA
{
	[Serializable]
	public class StoredProcedureDescriptor: TableDescriptor
	{
		/// <summary>
		/// TableType and ReadOnly go through notifying setters, so a new descriptor starts dirty.
		/// </summary>
		public StoredProcedureDescriptor(string name, DatabaseDescriptor desc): base(name, desc)
		{
			TableType = CslaDBA.TableDescriptor.TType.Sproc;
		    ReadOnly = true;
		}


		private Type _returnType = null;
		private string _returnVarName = "returnValue";
		private string _returnParamName = "returnValue";
		private bool _hasReturnValue = false;
		private bool _returnDataSet = false;
		private bool _returnEntitySet = false;
		private StoredProcedureParameterDescriptorCollection _params = new StoredProcedureParameterDescriptorCollection();

		public Type ReturnType
		{
			get{ return _returnType; }
			set {_returnType = value;}
		}

		public string ReturnVarName
		{
			get{return _returnVarName;}
			set{_returnVarName=value;}
		}

		public string ReturnParamName
		{
			get{return _returnParamName;}
			set{_returnParamName=value;}
		}

		public bool HasReturnValue
		{
			get{return _hasReturnValue;}
			set{_hasReturnValue = value;}
		}

		public bool ReturnDataSet
		{
			get{return _returnDataSet;}
			set{_returnDataSet = value;}
		}

		public bool ReturnEntitySet
		{
			get{return _returnEntitySet;}
			set{_returnEntitySet = value;}
		}

		public StoredProcedureParameterDescriptorCollection ParameterDescriptors
		{
			get{ return _params; }
			set {_params = value;}
		}

		/// <summary>
		/// Appends to the SQL text kept by the base class; the overload without arguments appends a
		/// CRLF line break.
		/// </summary>
		public void Add(string buf)
		{
			_sql.Append(buf);
		}

		public void Add()
		{
			Add("\r\n");
		}

		/// <summary>
		/// First drops any existing procedure with the same unqualified Name, ignoring failures
		/// such as the procedure not existing. It then runs Sql, which must hold the full create
		/// statement. The connection is closed in the finally block after the create command.
		/// </summary>
		public void Create(string connectionString)
		{
			SqlConnection conn = new SqlConnection(connectionString);
			conn.Open();
			string dropsql = "drop procedure " + this.Name;
			SqlCommand dropcmd = new SqlCommand(dropsql, conn);
			try
			{
				dropcmd.ExecuteNonQuery();
			}
			catch{}
			dropcmd.Dispose();

			SqlCommand cmd = new SqlCommand(Sql, conn);
			try
			{
				cmd.ExecuteNonQuery();
			}
			finally
			{
				cmd.Dispose();
				conn.Close();
			}
		}

		/// <summary>
		/// Unlike Create, a failing drop propagates to the caller.
		/// </summary>
		public void Drop(string connectionString)
		{
			SqlConnection conn = new SqlConnection(connectionString);
			conn.Open();
			string dropsql = "drop procedure " + this.Name;
			SqlCommand dropcmd = new SqlCommand(dropsql, conn);
			try
			{
				dropcmd.ExecuteNonQuery();
			}
			finally
			{
				dropcmd.Dispose();
				conn.Close();
			}
		}
	}
}
