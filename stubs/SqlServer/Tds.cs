// Stands in for Microsoft SQL Server's wire protocol (TDS 7.4): packets, the tokens of an answer and
// the encoding of column and parameter values, as far as Mono's System.Data.SqlClient needs them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
	// One result column or output parameter: TDS type and the key information SqlClient reads.
	class Col
	{
		public string Name, BaseSchema, BaseTable, BaseColumn;
		public byte Type;
		public int MaxLen;
		public byte Prec, Scale;
		public uint UserType;
		public bool Nullable = true, Identity, ReadOnly, Key;

		public bool Plp { get { return (Type == 0xE7 || Type == 0xA5) && MaxLen == 0xFFFF; } }

		// Columns from a SQL Server type name (as mssql.type_name gives it).
		public static Col Of(string name, string sqlType, bool nullable, int len, int prec, int scale)
		{
			var c = new Col { Name = name, Nullable = nullable };
			switch (sqlType)
			{
				case "int": c.Type = (byte)(nullable ? 0x26 : 0x38); c.MaxLen = 4; break;
				case "bigint": c.Type = (byte)(nullable ? 0x26 : 0x7F); c.MaxLen = 8; break;
				case "smallint": c.Type = (byte)(nullable ? 0x26 : 0x34); c.MaxLen = 2; break;
				case "tinyint": c.Type = (byte)(nullable ? 0x26 : 0x30); c.MaxLen = 1; break;
				case "bit": c.Type = (byte)(nullable ? 0x68 : 0x32); c.MaxLen = 1; break;
				case "float": c.Type = (byte)(nullable ? 0x6D : 0x3E); c.MaxLen = 8; break;
				// Every real column is flagged nullable here, whatever the nullable argument says;
				// SQL Server reports each column's own nullability.
				case "real": c.Type = 0x6D; c.MaxLen = 4; c.Nullable = true; break;
				// A date column is described as datetime here; SQL Server sends date columns with
				// the TDS date type 0x28.
				case "datetime": case "date": c.Type = (byte)(nullable ? 0x6F : 0x3D); c.MaxLen = 8; break;
				case "uniqueidentifier": c.Type = 0x24; c.MaxLen = 16; break;
				// Money columns are described as decimal(19,4) here, where SQL Server uses its own
				// money types 0x3C and 0x6E.
				case "money": c.Type = 0x6C; c.Prec = 19; c.Scale = 4; break;
				case "decimal": c.Type = 0x6C; c.Prec = (byte)(prec > 0 ? prec : 38); c.Scale = (byte)Math.Max(scale, 0); break;
				case "timestamp": c.Type = 0xAD; c.MaxLen = 8; c.UserType = 0x50; c.ReadOnly = true; break;
				case "varbinary": c.Type = 0xA5; c.MaxLen = 0xFFFF; break;
				// Every other type name, varchar and char included, is described as nvarchar here;
				// SQL Server sends varchar and char with their own single-byte types.
				default: c.Type = 0xE7; c.MaxLen = len > 0 && len <= 4000 ? len * 2 : 0xFFFF; break;
			}
			if (c.Type == 0x6C)
				c.MaxLen = c.Prec <= 9 ? 5 : c.Prec <= 19 ? 9 : c.Prec <= 28 ? 13 : 17;
			if (c.Type == 0x24 || c.Type == 0x6C || c.Type == 0xE7 || c.Type == 0xA5 || c.Type == 0xAD)
				c.Nullable = nullable;
			return c;
		}
	}

	class TdsWriter
	{
		public readonly MemoryStream Buf = new MemoryStream();
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		public void B(int v) { Buf.WriteByte((byte)v); }
		public void U16(int v) { B(v); B(v >> 8); }
		public void I32(int v) { Bytes(BitConverter.GetBytes(v)); }
		public void U32(uint v) { Bytes(BitConverter.GetBytes(v)); }
		public void I64(long v) { Bytes(BitConverter.GetBytes(v)); }
		public void Bytes(byte[] b) { Buf.Write(b, 0, b.Length); }
		public void Chars(string s) { Bytes(Encoding.Unicode.GetBytes(s)); }
		public void BVarChar(string s) { s = s ?? ""; B(s.Length); Chars(s); }
		public void USVarChar(string s) { s = s ?? ""; U16(s.Length); Chars(s); }

		// A token with a 2-byte length written after its body is known.
		public void Sized(int token, Action<TdsWriter> body)
		{
			var t = new TdsWriter();
			body(t);
			B(token);
			U16((int)t.Buf.Length);
			Bytes(t.Buf.ToArray());
		}

		public void EnvChange(int type, byte[] newValue, byte[] oldValue)
		{
			Sized(0xE3, t => { t.B(type); t.B(newValue.Length); t.Bytes(newValue); t.B(oldValue.Length); t.Bytes(oldValue); });
		}

		public void EnvChange(int type, string newValue, string oldValue)
		{
			Sized(0xE3, t => { t.B(type); t.BVarChar(newValue); t.BVarChar(oldValue); });
		}

		public void Done(int token, int status, int curCmd, long count)
		{
			B(token); U16(status); U16(curCmd); I64(count);
		}

		public void Error(int number, int cls, string message)
		{
			Sized(0xAA, t => { t.I32(number); t.B(1); t.B(cls); t.USVarChar(message); t.BVarChar("SqlServerStandIn"); t.BVarChar(""); t.I32(1); });
		}

		public void TypeInfo(Col c)
		{
			B(c.Type);
			switch (c.Type)
			{
				case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E: B(c.MaxLen); break;
				case 0x6A: case 0x6C: B(c.MaxLen); B(c.Prec); B(c.Scale); break;
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: U16(c.MaxLen); Bytes(Collation); break;
				case 0xA5: case 0xAD: U16(c.MaxLen); break;
			}
		}

		public void ColMetadata(List<Col> cols)
		{
			B(0x81); U16(cols.Count);
			foreach (var c in cols)
			{
				U32(c.UserType);
				U16((c.Nullable ? 0x01 : 0) | (c.ReadOnly ? 0 : 0x08) | (c.Identity ? 0x10 : 0));
				TypeInfo(c);
				BVarChar(c.Name);
			}
		}

		// TABNAME and COLINFO: base schema, table and column of each column, key and expression flags.
		public void KeyInfo(List<Col> cols)
		{
			var tables = new List<string>();
			foreach (var c in cols)
				if (c.BaseTable != null && !tables.Contains(c.BaseSchema + "." + c.BaseTable))
					tables.Add(c.BaseSchema + "." + c.BaseTable);
			Sized(0xA4, t => { foreach (var name in tables) { var parts = name.Split('.'); t.B(2); t.USVarChar(parts[0]); t.USVarChar(parts[1]); } });
			Sized(0xA5, t =>
			{
				for (int i = 0; i < cols.Count; i++)
				{
					var c = cols[i];
					int table = c.BaseTable == null ? 0 : tables.IndexOf(c.BaseSchema + "." + c.BaseTable) + 1;
					bool renamed = table != 0 && c.BaseColumn != c.Name;
					t.B(i + 1); t.B(table); t.B((c.Key ? 0x08 : 0) | (table == 0 ? 0x04 : 0) | (renamed ? 0x20 : 0));
					if (renamed) t.BVarChar(c.BaseColumn);
				}
			});
		}

		public void Value(Col c, object v)
		{
			if (v == null || v is DBNull)
			{
				if (c.Plp) I64(-1);
				else if (c.Type == 0xE7 || c.Type == 0xA5 || c.Type == 0xAD) U16(0xFFFF);
				else B(0);
				return;
			}
			bool fixedLen = c.Type == 0x38 || c.Type == 0x7F || c.Type == 0x34 || c.Type == 0x30 || c.Type == 0x32 || c.Type == 0x3E || c.Type == 0x3D;
			switch (c.Type)
			{
				case 0x26: case 0x38: case 0x7F: case 0x34: case 0x30:
					long l = Convert.ToInt64(v);
					if (!fixedLen) B(c.MaxLen);
					for (int i = 0; i < c.MaxLen; i++) B((int)(l >> (8 * i)));
					break;
				case 0x68: case 0x32:
					if (!fixedLen) B(1);
					B(Convert.ToBoolean(v) ? 1 : 0);
					break;
				case 0x6D: case 0x3E:
					if (!fixedLen) B(c.MaxLen);
					if (c.MaxLen == 4) Bytes(BitConverter.GetBytes(Convert.ToSingle(v))); else Bytes(BitConverter.GetBytes(Convert.ToDouble(v)));
					break;
				case 0x6F: case 0x3D:
					var d = v is DateTimeOffset o ? o.DateTime : v is DateOnly dd ? dd.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(v);
					int days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
					long ticks = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
					if (ticks >= 25920000) { days++; ticks -= 25920000; }
					if (!fixedLen) B(8);
					I32(days); U32((uint)ticks);
					break;
				case 0x24:
					B(16); Bytes(v is Guid g ? g.ToByteArray() : Guid.Parse(v.ToString()).ToByteArray());
					break;
				case 0x6C: case 0x6A:
					var m = Convert.ToDecimal(v);
					var digits = BigInteger.Parse(Math.Abs(Math.Round(m, c.Scale)).ToString("F" + c.Scale, System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));
					var mag = digits.ToByteArray();
					B(c.MaxLen); B(m < 0 ? 0 : 1);
					for (int i = 0; i < c.MaxLen - 1; i++) B(i < mag.Length ? mag[i] : 0);
					break;
				case 0xE7: case 0xA5: case 0xAD:
					byte[] data = v is byte[] b ? b : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
					if (c.Plp)
					{
						I64(data.Length);
						if (data.Length > 0) { I32(data.Length); Bytes(data); }
						I32(0);
					}
					else { U16(data.Length); Bytes(data); }
					break;
			}
		}
	}

	class TdsReader
	{
		readonly byte[] b;
		public int Pos;
		public TdsReader(byte[] data, int pos = 0) { b = data; Pos = pos; }
		public bool End { get { return Pos >= b.Length; } }
		public int B() { return b[Pos++]; }
		public int U16() { Pos += 2; return b[Pos - 2] | b[Pos - 1] << 8; }
		public int I32() { Pos += 4; return BitConverter.ToInt32(b, Pos - 4); }
		public long I64() { Pos += 8; return BitConverter.ToInt64(b, Pos - 8); }
		public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(b, Pos, r, 0, n); Pos += n; return r; }
		public string Chars(int n) { Pos += 2 * n; return Encoding.Unicode.GetString(b, Pos - 2 * n, 2 * n); }
		public void SkipAllHeaders() { int n = I32(); Pos += n - 4; }

		// An RPC parameter's TYPE_INFO and value; the value as a .NET object.
		public object Param(Col c)
		{
			c.Type = (byte)B();
			switch (c.Type)
			{
				case 0x30: c.MaxLen = 1; break;
				case 0x32: c.MaxLen = 1; break;
				case 0x34: c.MaxLen = 2; break;
				case 0x38: case 0x3B: c.MaxLen = 4; break;
				case 0x7F: case 0x3E: case 0x3D: case 0x3C: c.MaxLen = 8; break;
				case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E: c.MaxLen = B(); break;
				case 0x6A: case 0x6C: c.MaxLen = B(); c.Prec = (byte)B(); c.Scale = (byte)B(); break;
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: c.MaxLen = U16(); Pos += 5; break;
				case 0xA5: case 0xAD: c.MaxLen = U16(); break;
				// Parameters of types such as date, time, datetime2 or datetimeoffset throw here,
				// though SQL Server accepts them.
				default: throw new NotSupportedException("parameter type 0x" + c.Type.ToString("X2"));
			}
			bool fixedLen = c.Type == 0x30 || c.Type == 0x32 || c.Type == 0x34 || c.Type == 0x38 || c.Type == 0x3B || c.Type == 0x7F || c.Type == 0x3E || c.Type == 0x3D || c.Type == 0x3C;
			byte[] data;
			if (c.Plp)
			{
				if (I64() == -1) return null;
				var ms = new MemoryStream();
				for (int n = I32(); n != 0; n = I32()) ms.Write(Bytes(n), 0, n);
				data = ms.ToArray();
			}
			else if (c.Type >= 0xA5)
			{
				int n = U16();
				if (n == 0xFFFF) return null;
				data = Bytes(n);
			}
			else
			{
				int n = fixedLen ? c.MaxLen : B();
				if (n == 0) return null;
				data = Bytes(n);
			}
			switch (c.Type)
			{
				case 0xE7: case 0xEF: return Encoding.Unicode.GetString(data);
				case 0xA7: case 0xAF: return Encoding.Latin1.GetString(data);
				case 0xA5: case 0xAD: return data;
				case 0x24: return new Guid(data);
				case 0x32: case 0x68: return data[0] != 0;
				case 0x3B: return BitConverter.ToSingle(data, 0);
				case 0x3E: return BitConverter.ToDouble(data, 0);
				case 0x6D: return data.Length == 4 ? (double)BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
				case 0x3D: case 0x6F:
					var r = new TdsReader(data);
					if (data.Length == 4) return new DateTime(1900, 1, 1).AddDays(r.U16()).AddMinutes(r.U16());
					return new DateTime(1900, 1, 1).AddDays(r.I32()).AddTicks((long)Math.Round((uint)r.I32() * (TimeSpan.TicksPerSecond / 300.0)));
				case 0x3C: case 0x6E:
					long money = data.Length == 4 ? BitConverter.ToInt32(data, 0) : ((long)BitConverter.ToInt32(data, 0) << 32) | BitConverter.ToUInt32(data, 4);
					return money / 10000m;
				case 0x6A: case 0x6C:
					var mag = new BigInteger(data.AsSpan(1), isUnsigned: true);
					return (data[0] == 0 ? -1 : 1) * (decimal)mag / (decimal)Math.Pow(10, c.Scale);
				default:
					long l = 0;
					for (int i = data.Length - 1; i >= 0; i--) l = l << 8 | data[i];
					return data.Length == 2 ? (short)l : data.Length == 4 ? (int)l : data.Length == 1 ? (byte)l : l;
			}
		}
	}
}
