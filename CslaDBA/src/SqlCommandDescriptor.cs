/*
 * Describes a SQL command through the table descriptor model, typed Cmd and always marked
 * read-only.
 */
using System;

namespace CslaDBA {
	
	[Serializable]
	public class SqlCommandDescriptor : TableDescriptor {

		/// <param name="name"></param>
		/// <param name="desc"></param>
		public SqlCommandDescriptor( string name, DatabaseDescriptor desc )
			: base( name, desc ) {
			TableType = TType.Cmd;
			ReadOnly = true;
		}

	}
}
