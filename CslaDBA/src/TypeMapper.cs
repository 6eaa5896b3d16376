using System;
using System.ComponentModel;
using System.Data;

namespace CslaDBA
{
	/// <summary>
	/// Map Database column types to CLR types and vice versa for .NET 2.0.
	/// This code can be used with any database, eg. a Generic Validator
	/// </summary>
	public class TypeMapper
	{
		public TypeMapper()
		{
		}

		public static object ChangeType(object value, Type conversionType)
		{
			if (conversionType == null)
			{
				throw new ArgumentNullException("conversionType");
			}

			if (conversionType.IsGenericType &&
				 conversionType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
			{
				// Null maps to null only for Nullable<T> targets; for other value types null
				// reaches Convert.ChangeType and fails there.
				if (value == null)
				{
					return null;
				}
				NullableConverter nullableConverter = new NullableConverter(conversionType);
				conversionType = nullableConverter.UnderlyingType;
			}
			// For a Nullable<T> target the value is converted to T and boxed; the boxed T unboxes
			// as T?. Convert.ChangeType itself throws for a null value with a value-type target,
			// so the null check above must come first.
			return Convert.ChangeType(value, conversionType);
		}
	
		public static T ChangeType<T>(object value)
		{
			Type conversionType = typeof(T);
			if (conversionType.IsGenericType &&
				 conversionType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
			{
				if (value == null)
				{
					// default(T) for a Nullable<T> is the null value.
					return default(T);
				}

				NullableConverter nullableConverter = new NullableConverter(conversionType);
				conversionType = nullableConverter.UnderlyingType;
			}
			// The cast succeeds for Nullable<T> because a boxed T unboxes to T?. Example:
			// ChangeType<int?>("42") converts "42" to Int32 42, then unboxes it as int? 42.
			return (T)Convert.ChangeType(value, conversionType);
		}

		/// <summary>
		/// Map a T-SQL type from a string to the corresponding CLR type
		/// </summary>
		/// <param name="sqlTypeString">Type of database data in string</param>
		/// <returns>CLR type</returns>
		public static Type MapSqlTypeStringToCLRType(String sqlTypeString)
		{	
			// Matching ignores case, so "INT" and "int" give the same type. Bracketed names like
			// "[int]" are not stripped here, unlike in MapSqlTypeStringToDbType, and fall to the
			// default case.
			switch (sqlTypeString.ToLower())
			{
				case "int":
					return typeof(Int32);
				case "smallint":
					return typeof(Int16);
				case "tinyint":
					return typeof(Byte);
				case "bigint":
					return typeof(Int64);
				// "float" is the 8-byte type (Double) and "real" the 4-byte one (Single).
				case "float":
					return typeof(Double);	
				case "real":
					return typeof(Single);
				case "decimal":
				case "money":
				case "smallmoney":
				case "numeric":
					return typeof(Decimal);
				case "char":
				case "varchar":
				case "nchar":
				case "nvarchar":
				case "text":
				case "ntext":
				case "xml":
					return typeof(String);
				case "datetime":
					return typeof(DateTime);
				case "varbinary":
				case "binary":
				case "image":
				case "timestamp":
					return typeof(byte[]);
				case "uniqueidentifier":
					return typeof(Guid);
				case "bit":
					return typeof(Boolean);
				case "variant":
				case "object":
					return typeof(object);
				default:
					// Unknown names, including "smalldatetime", throw here rather than falling
					// back to object.
					throw new System.ArgumentOutOfRangeException("SqlTypeString", "Data type '" + sqlTypeString + "' not supported!");
			}
		}

		/// <summary>
		/// Map a T-SQL type from a string to the corresponding CLR Nullable type
		/// </summary>
		/// <param name="sqlTypeString">Type of database data in string</param>
		/// <returns>CLR type</returns>
		public static Type MapSqlTypeStringToCLRNullableType(String sqlTypeString)
		{
			// Same cases as MapSqlTypeStringToCLRType, with value types wrapped in Nullable<>; any
			// case added to one should be added to the other.
			switch (sqlTypeString.ToLower())
			{
				case "int":
					return typeof(Nullable<Int32>);
				case "smallint":
					return typeof(Nullable<Int16>);
				case "tinyint":
					return typeof(Nullable<Byte>);
				case "bigint":
					return typeof(Nullable<Int64>);
				case "float":
					return typeof(Nullable<Double>);
				case "real":
					return typeof(Nullable<Single>);
				case "decimal":
				case "money":
				case "smallmoney":
				case "numeric":
					return typeof(Nullable<Decimal>);
				case "char":
				case "varchar":
				case "nchar":
				case "nvarchar":
				case "text":
				case "ntext":
				case "xml":
					// String and byte[] are reference types and already accept null, so they are
					// returned unchanged rather than wrapped in Nullable<>.
					return typeof(String);
				case "datetime":
					return typeof(Nullable<DateTime>);
				case "varbinary":
				case "binary":
				case "image":
				case "timestamp":
					return typeof(byte[]);
				case "uniqueidentifier":
					return typeof(Nullable<Guid>);
				case "bit":
					return typeof(Nullable<Boolean>);
				case "variant":
				case "object":
					return typeof(object);
				default:
					throw new System.ArgumentOutOfRangeException("SqlTypeString", "Data type '" + sqlTypeString + "' not supported!");
			}
		}

		/// <summary>
		/// Map a type to the corresponding Nullable type
		/// </summary>
		/// <param name="type">Type</param>
		/// <returns>Nullable CLR type</returns>
		public static Type MapCLRToCLRNullableType(Type type)
		{
			// Types not listed, such as String, byte[] or an already nullable type, are
			// returned unchanged.
			if (type == typeof(Int32))
				return typeof(Nullable<Int32>);

			else if (type == typeof(Int16))
				return typeof(Nullable<Int16>);

			else if (type == typeof(Byte))
				return typeof(Nullable<Byte>);

			else if (type == typeof(Int64))
				return typeof(Nullable<Int64>);

			else if (type == typeof(Single))
				return typeof(Nullable<Single>);

			else if (type == typeof(Double))
				return typeof(Nullable<Double>);

			else if (type == typeof(Decimal))
				return typeof(Nullable<Decimal>);

			else if (type == typeof(DateTime))
				return typeof(Nullable<DateTime>);

			else if (type == typeof(Boolean))
				return typeof(Nullable<Boolean>);

			else if (type == typeof(Guid))
				return typeof(Nullable<Guid>);

			else
				return type;
		}

		/// <summary>
		/// Map a T-SQL type from a string to the DbType type
		/// </summary>
		/// <param name="sqlTypeString">Type of database data in string</param>
		/// <returns>DbType</returns>
		public static DbType MapSqlTypeStringToDbType(String sqlTypeString)
		{
			// fix trailing chars - eg: [int] -> int
			sqlTypeString = sqlTypeString.Replace("[", "");
			// Brackets are removed anywhere in the name, so "[int]" and "in[t]" both become "int".
			// Case is ignored after that.
			sqlTypeString = sqlTypeString.Replace("]", "");

			switch (sqlTypeString.ToLower())
			{
				case "smallint":
					return DbType.Int16;
				case "integer":
				case "int":
					return DbType.Int32;
                case "bigint":
                    return DbType.Int64;
				case "tinyint":
					return DbType.Byte;
				case "float":
				case "real":
					return DbType.Double;
				case "numeric":
				case "decimal":
					return DbType.Decimal;
				case "money":
				case "smallmoney":
					return DbType.Currency;
				case "char":
				case "varchar":
				case "nchar":
				case "nvarchar":
				case "text":
				case "ntext":
					return DbType.String;
				case "datetime":
				case "smalldatetime":
					return DbType.DateTime;
				case "timestamp":	// depracated - applications should use rowversion
					// A rowversion is binary, as in MapSqlTypeStringToCLRType (byte[]).
					return DbType.Binary;
				case "image":
				case "binary":
				case "varbinary":
					return DbType.Binary;
				case "bit":
				// "integer" and "flag" are accepted here but not in the string-to-CLR-type maps.
				case "flag":
					return DbType.Boolean;
				case "uniqueidentifier":	// guid
					return DbType.Guid;
                // "xml" is accepted here, but "variant" and "object" are not, unlike the
                // string-to-CLR-type maps.
                case "xml":
                    return DbType.Xml;
				default:
					throw new System.ArgumentOutOfRangeException("SqlTypeString", "Data type '" + sqlTypeString + "' not supported!");
			}
		}

		/// <summary>
		/// Map a SQLDbType type to the corresponding CLR type
		/// </summary>
		/// <param name="type">SQLDbType type</param>
		/// <returns>CLR type</returns>
		public static Type MapSqlTypeToCLRType(SqlDbType type)
		{
			// Any SqlDbType not listed, such as Date, Time, DateTime2 or DateTimeOffset, throws.
			switch (type)
			{
				case SqlDbType.Int:
					return typeof(Int32);
				case SqlDbType.SmallInt:
					return typeof(Int16);
				case SqlDbType.TinyInt:
					return typeof(Byte);
				case SqlDbType.BigInt:
					return typeof(Int64);
				case SqlDbType.Float:
					return typeof(Double);
				case SqlDbType.Real:
					return typeof(Single);
				case SqlDbType.Decimal:
				case SqlDbType.Money:
				case SqlDbType.SmallMoney:
					return typeof(Decimal);
				case SqlDbType.Char:
				case SqlDbType.NChar:
				case SqlDbType.NText:
				case SqlDbType.NVarChar:
				case SqlDbType.Text:
				case SqlDbType.VarChar:
				case SqlDbType.Xml:
					return typeof(String);
				case SqlDbType.Bit:
					return typeof(Boolean);
				case SqlDbType.Binary:
				case SqlDbType.Image:
				case SqlDbType.Timestamp:
				case SqlDbType.VarBinary:
					return typeof(byte[]);
				case SqlDbType.DateTime:
				case SqlDbType.SmallDateTime:
					return typeof(DateTime);
				case SqlDbType.Variant:
					return typeof(object);
				case SqlDbType.UniqueIdentifier:
					return typeof(Guid);
				default:
					throw new System.ArgumentOutOfRangeException("SqlDbType", "Data type '" + type.ToString() + "' not supported!");
			}
		}

		/// <summary>
		/// Map a DbType type to the corresponding CLR type
		/// </summary>
		/// <param name="type">DbType type</param>
		/// <returns>CLR type</returns>
		public static Type MapDbTypeToCLRType(DbType type)
		{
			// UInt32 widens to Int64. UInt16 is not listed and throws.
			switch (type)
			{
				case DbType.Int32:
					return typeof(Int32);
				case DbType.Int16:
					return typeof(Int16);
				case DbType.Byte:
					return typeof(Byte);
				case DbType.SByte:
					return typeof(SByte);
				case DbType.Int64:
				case DbType.UInt32:
					return typeof(Int64);
				case DbType.UInt64:
					return typeof(UInt64);
				case DbType.Double:
					return typeof(Double);
				case DbType.Single:
					return typeof(Single);
				case DbType.Currency:
				case DbType.Decimal:
					return typeof(Decimal);
				case DbType.AnsiString:
				case DbType.String:
				// VarNumeric maps to String here but returns 0 in DefaultValue.
				case DbType.VarNumeric:
				case DbType.AnsiStringFixedLength:
				case DbType.StringFixedLength:
				case DbType.Xml:
					return typeof(String);
				case DbType.Boolean:
					return typeof(Boolean);
				case DbType.Binary:
					return typeof(byte[]);
				case DbType.Date:
				case DbType.DateTime:
				case DbType.DateTime2:
					return typeof(DateTime);
				case DbType.DateTimeOffset:
					return typeof(DateTimeOffset);
				case DbType.Object:
					return typeof(object);
				case DbType.Guid:
					return typeof(Guid);
				default:
					throw new System.ArgumentOutOfRangeException("DbType", "Data type '" + type.ToString() + "' not supported!");
			}
		}

		/// <summary>
		/// Map a T-SQL type from a type to the SQLDbType type
		/// </summary>
		/// <param name="type">CLR type</param>
		/// <returns>SQLDbType</returns>
		public static SqlDbType MapCLRToSqlType(Type type)
		{
            // Matching uses the full lowercased type name, so Nullable<Int32>
            // ("system.nullable`1[system.int32]") is not matched and throws. Callers must unwrap
            // nullable types first.
            switch (type.ToString().ToLower())
            {
                case "system.int16":
                    return SqlDbType.SmallInt;
                case "system.int32":
                    return SqlDbType.Int;
                case "system.int64":
                    return SqlDbType.BigInt;
                case "system.decimal":
                    return SqlDbType.Decimal;
                case "system.double":
                case "system.single":
                    return SqlDbType.Float;
                case "system.char":
                case "system.string":
                    // Both Char and String map to VarChar, not NVarChar.
                    return SqlDbType.VarChar;
                case "system.datetime":
                    return SqlDbType.DateTime;
                case "system.byte[]":
                    return SqlDbType.VarBinary;
                case "system.byte":
                    return SqlDbType.TinyInt;
                case "system.boolean":
                    return SqlDbType.Bit;
                case "system.guid":
                    return SqlDbType.UniqueIdentifier;
                case "system.object":
                    return SqlDbType.Variant;
                default:
                    throw new System.ArgumentOutOfRangeException("CLRType", "Data type '" + type.ToString() + "' not supported!");
            }
		}

		/// <summary>
		/// Map a CLR type from a type to the DbType type
		/// </summary>
		/// <param name="type">CLR type</param>
		/// <returns>DbType</returns>
		public static DbType MapCLRToDbType(Type type)
		{
			// As in MapCLRToSqlType, nullable types are not matched and throw; Double and Single
			// keep separate DbTypes here.
			switch (type.ToString().ToLower())
			{
				case "system.int16":
					return DbType.Int16;
				case "system.int32":
					return DbType.Int32;
				case "system.int64":
					return DbType.Int64;
				case "system.decimal":
					return DbType.Decimal;
				case "system.double":
                    return DbType.Double;
				case "system.single":
					return DbType.Single;
				case "system.char":
				case "system.string":
					return DbType.String;
				case "system.datetime":
					return DbType.DateTime;
				case "system.byte[]":
					return DbType.Binary;
				case "system.byte":
					return DbType.Byte;
				case "system.boolean":
                    return DbType.Boolean;
				case "system.guid":
					return DbType.Guid;
				case "system.object":
					return DbType.Object;
				default:
					throw new System.ArgumentOutOfRangeException("CLRType", "Data type '" + type.ToString() + "' not supported!");
			}
		}

		/// <summary>
		/// Map a T-SQL type from a SQLDbType type to the DbType type
		/// </summary>
		/// <param name="type">SQLDbType type</param>
		/// <returns>DbType</returns>
		public static DbType MapSqlTypeToDbType(SqlDbType type)
		{
			switch (type)
			{
				case SqlDbType.Int:
					return DbType.Int32;
				case SqlDbType.SmallInt:
					return DbType.Int16;
				case SqlDbType.TinyInt:
					return DbType.Byte;
				case SqlDbType.BigInt:
					return DbType.Int64;
				case SqlDbType.Float:
					return DbType.Double;
				case SqlDbType.Real:
					return DbType.Single;
				case SqlDbType.Decimal:
				case SqlDbType.Money:
				case SqlDbType.SmallMoney:
					return DbType.Decimal;
				case SqlDbType.Char:
				case SqlDbType.NChar:
				case SqlDbType.NText:
				case SqlDbType.NVarChar:
				case SqlDbType.Text:
				case SqlDbType.VarChar:
				case SqlDbType.Xml:
					return DbType.String;
				case SqlDbType.Bit:
					return DbType.Boolean;
				case SqlDbType.Binary:
				case SqlDbType.Image:
				case SqlDbType.Timestamp:
				case SqlDbType.VarBinary:
					return DbType.Binary;
				case SqlDbType.DateTime:
				case SqlDbType.SmallDateTime:
					return System.Data.DbType.DateTime;
				case SqlDbType.Variant:
					return DbType.Object;
				case SqlDbType.UniqueIdentifier:
					return DbType.Guid;
				default:
					throw new System.ArgumentOutOfRangeException("SqlDbType", "Data type '" + type.ToString() + "' not supported!");
			}
		}

		/// <summary>
		/// Generate a default value for the given DbType type
		/// </summary>
		/// <param name="type">T-SQL type</param>
		/// <returns>Default initial value</returns>
		public static object DefaultValue(DbType type)
		{
			// Every numeric case returns a boxed Int32 0, which a parameter of that DbType converts;
			// Binary returns an empty byte array.
			switch (type)
			{
				case DbType.Byte:
				case DbType.Currency:
				case DbType.Decimal:
				case DbType.Double:
				case DbType.Int16:
				case DbType.Int32:
				case DbType.Int64:
				case DbType.SByte:
				case DbType.Single:
				case DbType.UInt16:
				case DbType.UInt32:
				case DbType.UInt64:
				case DbType.VarNumeric:
					return 0;
				case DbType.Binary:
					return new byte[0];
				case DbType.AnsiString:
				case DbType.String:
				case DbType.AnsiStringFixedLength:
				case DbType.StringFixedLength:				
				case DbType.Xml:
					return String.Empty;
				
				case DbType.Guid:
					// Each call returns a new Guid, so two defaults for Guid columns never compare
					// equal.
					return Guid.NewGuid();

				case DbType.Boolean:
					return false;

				// Date and time types, Object and Time throw here instead of giving a default.
				default:
					throw new System.ArgumentOutOfRangeException("DbType", "Data type '" + type.ToString() + "' not supported!");
			}
		}


		/// <summary>
		/// Identify columns that are sized by their parameters
		/// </summary>
		/// <param name="type">T-SQL type</param>
		/// <returns>true if it uses a size attribute</returns>
		public static bool HasSize(DbType type)
		{
			// Any DbType that MapDbTypeToCLRType rejects makes this throw instead of returning
			// false.
			return HasSize(MapDbTypeToCLRType(type));
		}
		public static bool HasSize(Type type)
		{
			// Only String and byte[] count as sized. Nullable or other types always return false.
			if (type == typeof(String) || type == typeof(byte[]))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
