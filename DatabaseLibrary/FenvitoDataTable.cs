/*
 * An in-memory table over one query. Load reads all rows through DB_Connection.Fill, and each
 * FenvitoDataRow keeps its current values and an original snapshot. A cursor selects the row used
 * by the getters and the indexer. Extra client columns follow the query columns, and only the
 * first dbColumns are compared or written. Update replays the queued deletes, then inserts new
 * rows and updates changed ones, locating stored rows by key values from the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace DatabaseLibrary
{
	/// <summary>
	/// One row of a FenvitoDataTable: its values, the values read from the database and its state.
	/// </summary>
	public class FenvitoDataRow
	{
		internal object[] values;
		/// <summary>
		/// A snapshot of values taken at load or after the last successful Update; rows added by
		/// AddRow have none until then.
		/// </summary>
		internal object[] original;
		internal bool isNew;
		/// <summary>
		/// Set only by the indexer, and only for query columns. IsTableModified reads it, while
		/// Update compares values with original instead.
		/// </summary>
		internal bool modified;

		internal FenvitoDataRow(int count)
		{
			values = new object[count];
		}
	}

	/// <summary>
	/// The rows of a query, read at once, with a cursor; changes are written back by Update
	/// through the key columns. The cursor starts on the first row.
	/// </summary>
	public class FenvitoDataTable
	{
		private DB_Connection dbc;
		private readonly string table;
		private readonly string sql;
		private readonly string[] keys;
		private readonly List<string> columns = new List<string>();
		private int dbColumns;
		private List<FenvitoDataRow> rows = new List<FenvitoDataRow>();
		private readonly List<FenvitoDataRow> deleted = new List<FenvitoDataRow>();
		/// <summary>
		/// Next and Prior keep it between -1 (BOF) and rows.Count (EOF); MoveTo can set any value.
		/// </summary>
		private int cursor = 0;

		#region Erzeugung
		public FenvitoDataTable(DB_Connection dbc, string table, string sql, ColumnDescriptor[] extra, params string[] keyColumns)
		{
			this.dbc = dbc;
			this.table = table;
			this.sql = sql;
			this.keys = keyColumns ?? new string[0];
			// Load runs before the extra columns are added, so dbColumns counts only query
			// columns. The loop below then widens every row, and the extra slots start as null.
			Load();
			if (extra != null)
			{
				foreach (ColumnDescriptor cd in extra)
					columns.Add(cd.Name);
			}
			foreach (FenvitoDataRow r in rows)
				Array.Resize(ref r.values, columns.Count);
		}

		/// <summary>
		/// Read only: Update writes nothing.
		/// </summary>
		public FenvitoDataTable(DB_Connection dbc, string sql) : this(dbc, null, sql, null)
		{
		}

		private FenvitoDataTable(FenvitoDataTable template, DB_Connection dbc)
		{
			this.dbc = dbc;
			table = template.table;
			sql = template.sql;
			keys = template.keys;
			columns.AddRange(template.columns);
			dbColumns = template.dbColumns;
		}

		private void Load()
		{
			List<string> names = new List<string>();
			List<object[]> data = dbc.Fill(sql, null, names);
			// Column names are taken only on the first load; Resync keeps them, extra ones
			// included. For example, query columns id and name plus extra sel give id, name, sel
			// with dbColumns 2.
			if (columns.Count == 0)
			{
				columns.AddRange(names);
				dbColumns = names.Count;
			}
			rows = new List<FenvitoDataRow>();
			foreach (object[] d in data)
			{
				FenvitoDataRow r = new FenvitoDataRow(columns.Count);
				for (int i = 0; i < dbColumns; i++)
					r.values[i] = DB_Connection.FromDb(d[i]);
				r.original = (object[])r.values.Clone();
				rows.Add(r);
			}
			// Reloading drops pending deletes and unsaved edits and puts the cursor on the first
			// row.
			deleted.Clear();
			cursor = 0;
		}

		/// <summary>
		/// An empty table with the same columns, used in memory.
		/// </summary>
		public FenvitoDataTable CreateTemplate(DB_Connection dbc)
		{
			return new FenvitoDataTable(this, dbc);
		}

		public void ChangeDbConnection(DB_Connection dbc)
		{
			this.dbc = dbc;
		}

		public void Resync()
		{
			Load();
		}
		#endregion

		#region Cursor
		public int RowCount
		{
			get { return rows.Count; }
		}

		public int Cursor
		{
			get { return cursor; }
		}

		public bool EOF
		{
			get { return cursor >= rows.Count; }
		}

		public bool BOF
		{
			get { return cursor < 0 || rows.Count == 0; }
		}

		public void First()
		{
			cursor = 0;
		}

		public void Last()
		{
			cursor = rows.Count - 1;
		}

		public void Next()
		{
			if (cursor < rows.Count)
				cursor++;
		}

		public void Prior()
		{
			if (cursor >= 0)
				cursor--;
		}

		public void MoveTo(int pos)
		{
			// There is no range check here; GetValue returns null while the cursor is outside the
			// rows.
			cursor = pos;
		}

		public bool Locate(string column, string value)
		{
			return LocateEx(new string[] { column }, new string[] { value });
		}

		public bool LocateEx(string column, string value)
		{
			return Locate(column, value);
		}

		/// <summary>
		/// Moves to the first row whose values, as text, equal the given ones.
		/// </summary>
		public bool LocateEx(string[] columns, string[] values)
		{
			// Compares through Text, so true matches "1" and null matches "". An unknown column
			// throws ArgumentException, and the cursor stays put when nothing matches.
			for (int i = 0; i < rows.Count; i++)
			{
				bool found = true;
				for (int c = 0; c < columns.Length && found; c++)
					found = Text(rows[i].values[GetOrdinal(columns[c])]) == values[c];
				if (found)
				{
					cursor = i;
					return true;
				}
			}
			return false;
		}
		#endregion

		#region Werte
		public int GetOrdinal(string name)
		{
			int i = columns.FindIndex(n => string.Compare(n, name, true) == 0);
			if (i < 0)
				throw new ArgumentException("Spalte nicht vorhanden: " + name);
			return i;
		}

		private static string Text(object o)
		{
			if (o is bool)
				return (bool)o ? "1" : "0";
			return Convert.ToString(o, CultureInfo.InvariantCulture);
		}

		public object GetValue(int ordinal)
		{
			return (cursor < 0 || cursor >= rows.Count) ? null : rows[cursor].values[ordinal];
		}

		public object GetValue(string name)
		{
			return GetValue(GetOrdinal(name));
		}

		public string GetString(string name)
		{
			return GetString(GetOrdinal(name));
		}

		public string GetString(int ordinal)
		{
			return Text(GetValue(ordinal)) ?? "";
		}

		public int GetInt32(string name)
		{
			return GetNullsafeInt(GetOrdinal(name));
		}

		public int GetInt32(int ordinal)
		{
			return GetNullsafeInt(ordinal);
		}

		public int GetNullsafeInt(int ordinal)
		{
			object o = GetValue(ordinal);
			return o == null ? 0 : Convert.ToInt32(o);
		}

		public byte GetByte(string name)
		{
			object o = GetValue(name);
			return o == null ? (byte)0 : Convert.ToByte(o);
		}

		public bool GetBoolean(string name)
		{
			object o = GetValue(name);
			// A string counts as true only if it is "1" or "true" in any case; other values go
			// through Convert.ToBoolean, so 2 is true and null is false.
			if (o is string)
				return (string)o == "1" || string.Compare((string)o, "true", true) == 0;
			return o != null && Convert.ToBoolean(o);
		}

		public object this[string name]
		{
			get { return GetValue(name); }
			set { this[GetOrdinal(name)] = value; }
		}

		public object this[int ordinal]
		{
			get { return GetValue(ordinal); }
			set
			{
				FenvitoDataRow r = rows[cursor];
				// DBNull is stored as null. Only query columns mark the row modified, so edits to
				// extra columns never count as changes.
				r.values[ordinal] = DB_Connection.FromDb(value);
				if (ordinal < dbColumns)
					r.modified = true;
			}
		}
		#endregion

		#region Zeilen
		public void AddRow()
		{
			FenvitoDataRow r = new FenvitoDataRow(columns.Count);
			r.isNew = true;
			rows.Add(r);
			cursor = rows.Count - 1;
		}

		public FenvitoDataRow CurrentDataRow
		{
			get { return rows[cursor]; }
		}

		/// <summary>
		/// Appends a copy of the row's values as a new row; the cursor goes to it.
		/// </summary>
		public void AddDataRow(FenvitoDataRow row)
		{
			AddRow();
			// Copies as many values as both layouts hold, so a row from a wider or narrower table
			// is cut or padded with nulls.
			Array.Copy(row.values, rows[cursor].values, Math.Min(row.values.Length, columns.Count));
		}

		public bool IsNew()
		{
			return rows[cursor].isNew;
		}

		public bool IsTableModified()
		{
			return deleted.Count > 0 || rows.Exists(r => r.isNew || r.modified);
		}

		/// <summary>
		/// Removes the current row; the cursor moves to the row before it (BOF for the first).
		/// </summary>
		public void DeleteRow()
		{
			DeleteRow(cursor);
			// For example, deleting row 3 of 5 leaves the cursor on row 2, and deleting row 0
			// leaves it at -1.
			cursor--;
		}

		public void DeleteRow(int pos)
		{
			// A new row was never stored, so it is simply dropped rather than queued for a DELETE.
			if (!rows[pos].isNew)
				deleted.Add(rows[pos]);
			rows.RemoveAt(pos);
		}
		#endregion

		#region Schreiben
		private string KeyCondition(FenvitoDataRow r)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string key in keys)
			{
				object o = r.original[GetOrdinal(key)];
				// Uses the original values, so a row whose key was edited is still found. Key id
				// with original 7 gives "`id`=7", a null key gives "`id` IS NULL", and several
				// keys are joined by AND.
				sb.Append(sb.Length > 0 ? " AND `" : "`").Append(columns[GetOrdinal(key)]).Append(o == null ? "` IS NULL" : "`=" + DbTools.ValueToDBValue(o));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Writes deletes, inserts and updates; new rows get their auto-increment key back.
		/// </summary>
		public bool Update()
		{
			// Without a table name or key columns, nothing is written and false is returned.
			if (table == null || keys.Length == 0)
				return false;
			try
			{
				foreach (FenvitoDataRow r in deleted)
				{
					// EnableExceptions before each statement makes a failure throw into the catch
					// below, which ends Update there. Statements already sent stay executed, and
					// later rows keep their pending state.
					dbc.EnableExceptions();
					dbc.DeleteRow(table, KeyCondition(r));
				}
				deleted.Clear();
				foreach (FenvitoDataRow r in rows)
				{
					List<Parameter> ps = new List<Parameter>();
					for (int i = 0; i < dbColumns; i++)
					{
						// New rows send only their non-null columns; stored rows send the columns
						// that differ from the snapshot. For example, original [7, "A"] and values
						// [7, "B"] send only the second column.
						bool changed = r.isNew ? r.values[i] != null : !object.Equals(r.values[i], r.original[i]);
						if (changed)
							ps.Add(new Parameter(columns[i], r.values[i]));
					}
					if (r.isNew)
					{
						dbc.EnableExceptions();
						int id = dbc.InsertValues_ID(table, ps.ToArray());
						// For example, with the single key id still null and the insert returning
						// 42, the row's id becomes 42.
						if (keys.Length == 1 && r.values[GetOrdinal(keys[0])] == null && id > 0)
							r.values[GetOrdinal(keys[0])] = id;
					}
					else if (ps.Count > 0)
					{
						dbc.EnableExceptions();
						dbc.UpdateValues(table, KeyCondition(r), ps.ToArray());
					}
					r.original = (object[])r.values.Clone();
					r.isNew = false;
					r.modified = false;
				}
				return true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "FenvitoDataTable.Update");
				return false;
			}
		}
		#endregion
	}
}
