// Stands in for a SQL Server connection: login, SQL batches, RPC (sp_executesql, stored procedures by
// name, sp_sproc_columns), transactions, SET FMTONLY / NO_BROWSETABLE; each statement runs on PostgreSQL.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
	class Param
	{
		public string Name;
		public bool Output;
		public Col Col = new Col();
		public object Value;
	}

	class Session
	{
		readonly Stream stream;
		readonly string pgConnectionString;
		NpgsqlConnection pg;
		NpgsqlTransaction tx;
		long txId;
		bool fmtOnly, browse;
		byte packetId;

		public Session(TcpClient client, string pgConnectionString)
		{
			stream = client.GetStream();
			this.pgConnectionString = pgConnectionString;
		}

		public void Run()
		{
			try
			{
				for (;;)
				{
					int type, status;
					var data = Read(out type, out status);
					if (data == null) break;
					if ((status & 0x08) != 0) Reset();
					var w = new TdsWriter();
					switch (type)
					{
						case 0x12: Prelogin(w); break;
						case 0x10: Login(data, w); break;
						case 0x01: var r = new TdsReader(data); r.SkipAllHeaders(); RunSql(r.Chars((data.Length - r.Pos) / 2), null, w, 0xFD); w.Done(0xFD, 0, 0, 0); break;
						case 0x03: Rpc(data, w); break;
						case 0x0E: Transaction(data, w); break;
						case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
					}
					Send(w.Buf.ToArray());
				}
			}
			catch (IOException) { }
			finally
			{
				if (pg != null) pg.Dispose();
				stream.Dispose();
			}
		}

		byte[] Read(out int type, out int status)
		{
			var msg = new MemoryStream();
			var header = new byte[8];
			type = status = 0;
			do
			{
				if (!Fill(header)) return null;
				type = header[0];
				status = header[1];
				var body = new byte[(header[2] << 8 | header[3]) - 8];
				if (!Fill(body)) return null;
				msg.Write(body, 0, body.Length);
			} while ((header[1] & 0x01) == 0);
			return msg.ToArray();
		}

		bool Fill(byte[] b)
		{
			for (int n = 0, r; n < b.Length; n += r)
				if ((r = stream.Read(b, n, b.Length - n)) == 0) return false;
			return true;
		}

		void Send(byte[] data)
		{
			const int size = 8000 - 8;
			for (int pos = 0; pos < data.Length || pos == 0; pos += size)
			{
				int n = Math.Min(size, data.Length - pos);
				bool last = pos + n >= data.Length;
				var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0 };
				stream.Write(header, 0, 8);
				stream.Write(data, pos, n);
				if (last) break;
			}
			stream.Flush();
		}

		void Reset()
		{
			// A connection reset here clears only the FMTONLY and NO_BROWSETABLE flags and rolls
			// back an open transaction, while SQL Server also restores its other session state
			// such as SET options and temporary tables.
			fmtOnly = browse = false;
			if (tx != null) { tx.Rollback(); tx = null; }
		}

		void Prelogin(TdsWriter w)
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
			byte[][] options = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				w.B(i); w.B(offset >> 8); w.B(offset); w.B(0); w.B(options[i].Length);
				offset += options[i].Length;
			}
			w.B(0xFF);
			foreach (var o in options) w.Bytes(o);
		}

		void Login(byte[] data, TdsWriter w)
		{
			// The login's user name and password are never read: any login succeeds once the
			// PostgreSQL connection opens, where SQL Server checks the credentials.
			var r = new TdsReader(data, 68);
			int offset = r.U16(), length = r.U16();
			string database = new TdsReader(data, offset).Chars(length);
			var b = new NpgsqlConnectionStringBuilder(pgConnectionString);
			if (database.Length > 0) b.Database = database;
			if (string.IsNullOrEmpty(b.SearchPath)) b.SearchPath = "dbo,public";
			try
			{
				pg = new NpgsqlConnection(b.ConnectionString);
				pg.Open();
			}
			catch (Exception e)
			{
				w.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. " + e.Message);
				w.Done(0xFD, 0x02, 0, 0);
				return;
			}
			w.Sized(0xAD, t => { t.B(1); t.Bytes(new byte[] { 0x74, 0, 0, 4 }); t.BVarChar("Microsoft SQL Server"); t.Bytes(new byte[] { 11, 0, 0x0C, 0x38 }); });
			w.EnvChange(1, b.Database, "master");
			w.EnvChange(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[0]);
			w.EnvChange(4, "8000", "4096");
			w.Done(0xFD, 0, 0, 0);
		}

		void Transaction(byte[] data, TdsWriter w)
		{
			var r = new TdsReader(data);
			r.SkipAllHeaders();
			int request = r.U16();
			var old = BitConverter.GetBytes(txId);
			if (request == 5)
			{
				int iso = r.B();
				// TDS isolation level 5, snapshot, falls to ReadCommitted here; SQL Server would
				// begin a snapshot transaction.
				var level = iso == 1 ? IsolationLevel.ReadUncommitted : iso == 3 ? IsolationLevel.RepeatableRead : iso == 4 ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted;
				tx = pg.BeginTransaction(level);
				w.EnvChange(8, BitConverter.GetBytes(++txId), new byte[0]);
			}
			else if (request == 7 || request == 8)
			{
				if (tx != null) { if (request == 7) tx.Commit(); else tx.Rollback(); }
				tx = null;
				w.EnvChange(request == 7 ? 9 : 10, new byte[0], old);
			}
			// Requests other than begin (5), commit (7) and rollback (8), such as a save point,
			// are answered with this DONE alone, where SQL Server acts on them.
			w.Done(0xFD, 0, 0, 0);
		}

		void Rpc(byte[] data, TdsWriter w)
		{
			var r = new TdsReader(data);
			r.SkipAllHeaders();
			int nameLength = r.U16();
			// Of the numbered procedures only 10, sp_executesql, is known; others such as
			// sp_prepare or sp_execute become "?" and fail as an unknown procedure.
			string name = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
			r.U16();
			var ps = new List<Param>();
			// Reading stops at a batch separator (0xFF or 0x80), so further RPCs in the same
			// message are not run, unlike SQL Server, which runs each of them.
			while (!r.End && r.B() is int n && n != 0xFF && n != 0x80)
			{
				r.Pos--;
				var p = new Param { Name = r.Chars(r.B()) };
				p.Output = (r.B() & 0x01) != 0;
				p.Value = r.Param(p.Col);
				ps.Add(p);
			}
			var outputs = new List<Param>();
			name = name.Split('.').Last().Trim('[', ']');
			if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
			{
				bool f = fmtOnly, k = browse;
				RunSql((string)ps[0].Value, ps.Skip(2).ToList(), w, 0xFF);
				fmtOnly = f; browse = k;
			}
			else
				CallProcedure(name, ps, outputs, w);
			// The return status is always 0; SQL Server sends the procedure's own return value.
			w.B(0x79); w.I32(0);
			for (int i = 0; i < outputs.Count; i++)
			{
				var p = outputs[i];
				w.B(0xAC); w.U16(ps.IndexOf(p)); w.BVarChar(p.Name); w.B(1); w.U32(0); w.U16(0x09);
				w.TypeInfo(p.Col);
				w.Value(p.Col, p.Value);
			}
			w.Done(0xFE, 0, 0, 0);
		}

		// A stored procedure is a PostgreSQL function in a user schema (or mssql for sp_sproc_columns):
		// functions with OUT parameters answer through output parameters, others return rows.
		void CallProcedure(string name, List<Param> ps, List<Param> outputs, TdsWriter w)
		{
			string schema = null, proc = null;
			string[] argNames = null;
			string modes = "";
			using (var cmd = new NpgsqlCommand("SELECT n.nspname, p.proname, p.proargnames, coalesce(array_to_string(p.proargmodes, ''), '') FROM pg_proc p " +
				"JOIN pg_namespace n ON n.oid = p.pronamespace WHERE lower(p.proname) = lower(@name) " +
				"AND (n.nspname = 'mssql' OR mssql.is_user_schema(n.nspname)) ORDER BY n.nspname = 'mssql' LIMIT 1", pg))
			{
				cmd.Parameters.AddWithValue("name", name);
				using (var rd = cmd.ExecuteReader())
					if (rd.Read()) { schema = rd.GetString(0); proc = rd.GetString(1); argNames = rd.IsDBNull(2) ? new string[0] : (string[])rd.GetValue(2); modes = rd.GetString(3); }
			}
			if (proc == null)
			{
				w.Error(2812, 16, "Could not find stored procedure '" + name + "'.");
				w.Done(0xFF, 0x02, 0, 0);
				return;
			}
			// SQL Server refuses a call that leaves out an output parameter.
			for (int i = 0; i < modes.Length; i++)
				if (modes[i] == 'o' && !ps.Any(p => string.Equals(p.Name.TrimStart('@'), argNames[i], StringComparison.OrdinalIgnoreCase)))
				{
					w.Error(201, 16, "Procedure or function '" + name + "' expects parameter '@" + argNames[i] + "', which was not supplied.");
					w.Done(0xFF, 0x02, 0, 0);
					return;
				}
			bool hasOutput = modes.Contains('o') || modes.Contains('b');
			var args = new List<string>();
			var call = new List<Param>();
			foreach (var p in ps)
			{
				string arg = argNames.FirstOrDefault(a => string.Equals(a, p.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase)) ?? p.Name.TrimStart('@');
				int idx = Array.IndexOf(argNames, arg);
				if (idx >= 0 && idx < modes.Length && modes[idx] == 'o') continue;
				args.Add("\"" + arg + "\" => @p" + call.Count);
				call.Add(new Param { Name = "@p" + call.Count, Value = p.Value });
			}
			string sql = "SELECT * FROM \"" + schema + "\".\"" + proc + "\"(" + string.Join(", ", args) + ")";
			if (!hasOutput)
			{
				Execute(sql, sql, call, w, 0xFF);
				return;
			}
			if (fmtOnly) return;
			try
			{
				using (var cmd = Command(sql, call))
				using (var rd = cmd.ExecuteReader())
				{
					rd.Read();
					foreach (var p in ps.Where(x => x.Output))
					{
						int i = Enumerable.Range(0, rd.FieldCount).FirstOrDefault(c => string.Equals(rd.GetName(c), p.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase), -1);
						if (i < 0) continue;
						p.Value = rd.GetValue(i);
						outputs.Add(p);
					}
				}
				w.Done(0xFF, 0x11, 0xC1, 1);
			}
			catch (PostgresException e) { Error(e, w, 0xFF); }
		}

		static readonly Regex SetRx = new Regex(@"^\s*SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?\s*$", RegexOptions.IgnoreCase);
		static readonly Regex LeadingSet = new Regex(@"^\s*SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;", RegexOptions.IgnoreCase);
		static readonly Regex TrailingSet = new Regex(@"\s*SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?\s*$", RegexOptions.IgnoreCase);

		void ApplySet(Match m)
		{
			bool on = m.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
			if (m.Groups[1].Value.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase)) fmtOnly = on; else browse = on;
		}

		// A batch (or sp_executesql statement): SET FMTONLY / NO_BROWSETABLE before and after the text
		// set the session's flags; the statements between run one by one.
		void RunSql(string text, List<Param> ps, TdsWriter w, int doneToken)
		{
			Match m;
			while ((m = LeadingSet.Match(text)).Success) { ApplySet(m); text = text.Substring(m.Length); }
			var trailing = new List<Match>();
			while ((m = TrailingSet.Match(text)).Success && m.Index > 0) { trailing.Insert(0, m); text = text.Substring(0, m.Index); }
			var tr = new Translator();
			try
			{
				foreach (var stmt in Translator.Split(text))
				{
					if ((m = SetRx.Match(stmt)).Success) { ApplySet(m); continue; }
					// Any other SET statement, such as SET NOCOUNT, is dropped without effect,
					// where SQL Server would apply it.
					if (Regex.IsMatch(stmt, @"^\s*SET\s", RegexOptions.IgnoreCase)) continue;
					string sql;
					try { sql = tr.Translate(stmt); }
					catch (Exception e) { w.Error(102, 15, "Incorrect syntax: " + e.Message); w.Done(doneToken, 0x02, 0, 0); return; }
					if (sql != null && !Execute(stmt, sql, ps, w, doneToken)) return;
				}
			}
			finally
			{
				foreach (var t in tr.TableVars.Keys)
					try { using (var c = new NpgsqlCommand("DROP TABLE IF EXISTS \"" + t + "\"", pg)) c.ExecuteNonQuery(); } catch (PostgresException) { }
			}
			foreach (var t in trailing) ApplySet(t);
		}

		NpgsqlCommand Command(string sql, List<Param> ps)
		{
			var cmd = new NpgsqlCommand(sql, pg);
			if (ps != null)
				foreach (var p in ps)
					if (Regex.IsMatch(sql, Regex.Escape(p.Name) + @"\b", RegexOptions.IgnoreCase))
						cmd.Parameters.Add(new NpgsqlParameter(p.Name.TrimStart('@'), NpgsqlDbType.Unknown) { Value = PgText(p.Value) });
			return cmd;
		}

		static object PgText(object v)
		{
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			switch (v)
			{
				case null: return DBNull.Value;
				case bool b: return b ? "true" : "false";
				case byte[] bytes: return "\\x" + Convert.ToHexString(bytes);
				case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", inv);
				case double d: return d.ToString("R", inv);
				default: return Convert.ToString(v, inv);
			}
		}

		void Error(PostgresException e, TdsWriter w, int doneToken)
		{
			int number;
			switch (e.SqlState)
			{
				case "42P01": number = 208; break;
				case "42703": number = 207; break;
				case "42601": number = 102; break;
				case "23505": number = 2627; break;
				case "23503": number = 547; break;
				case "23502": number = 515; break;
				// Other PostgreSQL errors get number 50000, which SQL Server uses for messages
				// raised by RAISERROR without a message number, not for its own errors.
				default: number = 50000; break;
			}
			w.Error(number, 16, e.MessageText);
			w.Done(doneToken, 0x02, 0, 0);
		}

		// One statement; false after an error.
		bool Execute(string original, string sql, List<Param> ps, TdsWriter w, int doneToken)
		{
			string first = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
			bool query = first == "SELECT" || first == "WITH";
			if (fmtOnly && !query && first != "CREATE")
			{
				w.Done(doneToken, 0x01, 0, 0);
				return true;
			}
			try
			{
				using (var cmd = Command(sql, ps))
				{
					var rows = new List<object[]>();
					List<Col> cols;
					using (var rd = cmd.ExecuteReader(fmtOnly && query ? CommandBehavior.SchemaOnly : CommandBehavior.Default))
					{
						if (rd.FieldCount == 0)
						{
							bool dml = first == "INSERT" || first == "UPDATE" || first == "DELETE";
							w.Done(doneToken, dml ? 0x11 : 0x01, first == "INSERT" ? 0xC3 : first == "UPDATE" ? 0xC5 : first == "DELETE" ? 0xC4 : 0, dml ? rd.RecordsAffected : 0);
							return true;
						}
						cols = Columns(rd, original);
						while (rd.Read())
						{
							var values = new object[rd.FieldCount];
							rd.GetValues(values);
							rows.Add(values);
						}
					}
					Describe(cols, rows);
					w.ColMetadata(cols);
					if (browse) w.KeyInfo(cols);
					foreach (var row in rows)
					{
						w.B(0xD1);
						for (int i = 0; i < cols.Count; i++) w.Value(cols[i], row[i]);
					}
					w.Done(doneToken, 0x11, 0xC1, rows.Count);
					return true;
				}
			}
			catch (PostgresException e)
			{
				Console.Error.WriteLine(e.MessageText + " in: " + sql);
				Error(e, w, doneToken);
				return false;
			}
		}

		class Field { public uint Table; public int Attnum; public string Type; }
		readonly Dictionary<Col, Field> fields = new Dictionary<Col, Field>();

		// Result columns with their PostgreSQL type; names written in lower case by PostgreSQL get the
		// spelling of the statement (SQL Server keeps it).
		List<Col> Columns(NpgsqlDataReader rd, string original)
		{
			var schema = rd.GetColumnSchema();
			var cols = new List<Col>();
			for (int i = 0; i < rd.FieldCount; i++)
			{
				string name = rd.GetName(i);
				if (name == "?column?") name = "";
				if (name == name.ToLowerInvariant() && name.Length > 0)
				{
					var m = Regex.Match(original, @"(?<![\w@])" + Regex.Escape(name) + @"(?!\w)", RegexOptions.IgnoreCase);
					if (m.Success) name = m.Value;
				}
				var c = new Col { Name = name };
				fields[c] = new Field { Table = schema[i].TableOID, Attnum = schema[i].ColumnAttributeNumber ?? 0, Type = rd.GetDataTypeName(i) };
				cols.Add(c);
			}
			return cols;
		}

		// TDS types and key information: base columns from PostgreSQL's catalog, others from the value type.
		void Describe(List<Col> cols, List<object[]> rows)
		{
			var bases = cols.Where(c => fields[c].Table != 0).Select(c => "(" + fields[c].Table + "," + fields[c].Attnum + ")").Distinct().ToList();
			var info = new Dictionary<string, object[]>();
			if (bases.Count > 0)
			{
				string sql = "SELECT a.attrelid::int8 || ',' || a.attnum, n.nspname::text, c.relname::text, a.attname::text, mssql.type_name(a.atttypid), " +
					"a.attnotnull, a.attidentity <> '', EXISTS (SELECT FROM pg_constraint k WHERE k.conrelid = a.attrelid AND k.contype = 'p' AND a.attnum = ANY (k.conkey)), " +
					"coalesce(mssql.max_length(a.atttypid, a.atttypmod), 0), coalesce(nullif(a.atttypmod, -1), t.typtypmod) " +
					"FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_type t ON t.oid = a.atttypid " +
					"WHERE (a.attrelid::int8, a.attnum::int) IN (" + string.Join(",", bases) + ")";
				using (var cmd = new NpgsqlCommand(sql, pg))
				using (var rd = cmd.ExecuteReader())
					while (rd.Read())
					{
						var v = new object[10];
						rd.GetValues(v);
						info[(string)v[0]] = v;
					}
			}
			for (int i = 0; i < cols.Count; i++)
			{
				var f = fields[cols[i]];
				fields.Remove(cols[i]);
				object[] a;
				Col c;
				if (f.Table != 0 && info.TryGetValue(f.Table + "," + f.Attnum, out a))
				{
					int typmod = (int)a[9] - 4;
					c = Col.Of(cols[i].Name, (string)a[4], !(bool)a[5], (int)a[8], typmod > 0 ? typmod >> 16 : 0, typmod > 0 ? typmod & 0xFFFF : Scale(rows, i));
					c.BaseSchema = (string)a[1]; c.BaseTable = (string)a[2]; c.BaseColumn = (string)a[3];
					c.Identity = (bool)a[6]; c.Key = (bool)a[7];
				}
				else
				{
					// Columns with no base table get a type from PostgreSQL's type name alone, are
					// reported nullable, and any type not listed becomes nvarchar, where SQL
					// Server gives the expression's own type and nullability.
					string t = f.Type;
					string sqlType = t == "integer" ? "int" : t == "bigint" || t == "smallint" || t == "real" ? t : t == "boolean" ? "bit"
						: t == "double precision" ? "float" : t == "numeric" ? "decimal" : t.StartsWith("timestamp") || t == "date" ? "datetime"
						: t == "uuid" ? "uniqueidentifier" : t == "bytea" ? "varbinary" : "nvarchar";
					c = Col.Of(cols[i].Name, sqlType, true, 0, 0, Scale(rows, i));
				}
				cols[i] = c;
			}
		}

		static int Scale(List<object[]> rows, int i)
		{
			return rows.Select(r => r[i] is decimal d ? (decimal.GetBits(d)[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max();
		}
	}
}
