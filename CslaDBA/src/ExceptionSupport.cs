/*
 * Defines the library's own exception types, each derived from ApplicationException. They cover a
 * remoting connection failure, a missing security token, an unsupported connection type, an insert
 * batch that returned no data, and an invalid entity type. Two take the caller's message, and the
 * others build a fixed one.
 */
using System;

namespace CslaDBA
{
	/// <summary>
	/// Summary description for ExceptionSupport.
	/// </summary>
	public class RemotingConnectionException : ApplicationException
	{
		public RemotingConnectionException(string message):base(message){}
	}
	
	public class SecurityTokenNotFoundException : ApplicationException
	{   public SecurityTokenNotFoundException() : base("The security token was not found in the current context.") {}
    }
	
	/// <summary>
	/// The unsupported type number goes into the message, so type 3 gives "Connection type '3' not
	/// supported".
	/// </summary>
	public class ConnectionTypeNotSupportedException : ApplicationException
	{   public ConnectionTypeNotSupportedException(int type) : base("Connection type '" + type.ToString() + "' not supported") {}
	}

	public class InsertBatchStatmentExecutionException : ApplicationException
	{   public InsertBatchStatmentExecutionException() : base("An Insert/Select batch statment did not return data.") {}
	}

	public class InvalidEntityTypeException : ApplicationException
	{  
		public InvalidEntityTypeException(string message) : base(message) {}
	}
}
