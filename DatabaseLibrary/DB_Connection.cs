/*
 * One MySQL connection, opened in the constructor. Command binds each new command to the current
 * transaction, so statements between BeginTransaction and Commit or Rollback join it. Public
 * queries go through Run, which consumes the one-shot throwNext flag. On error, Run traces the
 * message with the SQL and either rethrows or returns that method's empty value. Fill reads
 * results completely into object arrays before the reader closes. Insert and update text is built
 * from Parameter names, and values travel as @pN parameters unless they are DBFunction
 * expressions, which are written inline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using MySqlConnector;

namespace DatabaseLibrary
{
	/// <summary>
	/// A connection to one database server. A failing statement is traced and its call returns
	/// the empty value, unless EnableExceptions was called just before: then that call throws.
	/// </summary>
	public class DB_Connection
	{
		/// <summary>
		/// Only "MySQL_Direct" passes the constructor's check, in any letter case, and it is kept
		/// as the caller spelled it.
		/// </summary>
		private readonly string iface;
		private readonly string server;
		private readonly uint port;
		private readonly string user;
		private readonly string password;
		private readonly string database;
		private MySqlConnection conn;
		private MySqlTransaction transaction;
		/// <summary>
		/// Set by EnableExceptions and cleared by the very next Run, whether that statement
		/// succeeds or fails.
		/// </summary>
		private bool throwNext = false;
		private readonly DBFunctions functions = new DBFunctions();

		#region Erzeugung
		public DB_Connection(string Database, string Server, uint Port, string User, string Password)
			: this("MySQL_Direct", Database, Server, Port, User, Password)
		{
		}

		public DB_Connection(string IFace, string Database, string Server, uint Port, string User, string Password)
		{
			if (string.Compare(IFace, "MySQL_Direct", true) != 0)
			{
				throw new ArgumentException("Unbekannte Schnittstelle: " + IFace);
			}
			iface = IFace;
			database = Database;
			server = Server;
			// Port 0 stands for the MySQL default 3306.
			port = Port == 0 ? 3306 : Port;
			user = User;
			password = Password;
			// Errors from opening are not routed through Run, so a failed connection throws out of
			// the constructor.
			Open();
		}

		private void Open()
		{
			MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder();
			csb.Server = server;
			csb.Port = port;
			csb.Database = database ?? "";
			csb.UserID = user ?? "";
			csb.Password = password ?? "";
			csb.SslMode = MySqlSslMode.None;
			// Without pooling, Close ends the server session, so Reconnect gets a new one.
			csb.Pooling = false;
			csb.AllowZeroDateTime = false;
			// Zero dates such as 0000-00-00 are read as DateTime.MinValue instead of failing.
			csb.ConvertZeroDateTime = true;
			csb.CharacterSet = "utf8mb4";
			// Lets SQL text use @name user variables that have no matching command parameter.
			csb.AllowUserVariables = true;
			conn = new MySqlConnection(csb.ConnectionString);
			conn.Open();
		}

		public void Close()
		{
			// The transaction is forgotten without Commit or Rollback, so statements after
			// Reconnect run outside any transaction.
			transaction = null;
			conn.Close();
		}

		public void Reconnect()
		{
			Close();
			Open();
		}
		#endregion

		#region Eigenschaften
		public string Database
		{
			get
			{
				if (conn.State == ConnectionState.Open)
				{
					// While the connection is open, the server's current default database is
					// reported. This query is not wrapped in Run, so its errors throw.
					object o = Command("SELECT DATABASE()", null).ExecuteScalar();
					return o is DBNull ? "" : (string)o;
				}
				return database;
			}
		}

		public string Server
		{
			get { return server; }
		}

		public uint Port
		{
			get { return port; }
		}

		public string getIFace
		{
			get { return iface; }
		}

		public DB_TYPE getDB_Type
		{
			get { return DB_TYPE.MySQL; }
		}

		public ConnectionState State
		{
			get { return conn.State; }
		}

		/// <summary>
		/// major*1000000 + minor*1000 + patch, so 5.0.0 gives 5000000.
		/// </summary>
		public long ServerVers
		{
			get
			{
				// For example, "8.0.32-log" keeps "8.0.32" and gives 8*1000000 + 0*1000 + 32 =
				// 8000032; "5.7" gives 5007000 because the missing patch counts as 0.
				string[] v = conn.ServerVersion.Split('-')[0].Split('.');
				long ret = 0;
				for (int i = 0; i < 3; i++)
				{
					ret = ret * 1000 + (i < v.Length ? Convert.ToInt64(v[i]) : 0);
				}
				return ret;
			}
		}

		public DBFunctions Functions
		{
			get { return functions; }
		}
		#endregion

		#region Transaktionen
		public void BeginTransaction()
		{
			transaction = conn.BeginTransaction();
		}

		public void Commit()
		{
			if (transaction != null)
				transaction.Commit();
			transaction = null;
		}

		public void Rollback()
		{
			if (transaction != null)
				transaction.Rollback();
			transaction = null;
		}
		#endregion

		#region Fehlerbehandlung
		/// <summary>
		/// The next statement throws its error instead of returning the empty value.
		/// </summary>
		public void EnableExceptions()
		{
			throwNext = true;
		}

		private T Run<T>(string sql, Func<T> action, T empty)
		{
			// The flag is taken and cleared before the action runs, so it applies to exactly one
			// statement even when that statement throws.
			bool bThrow = throwNext;
			throwNext = false;
			try
			{
				return action();
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message + "\n" + sql, "DB_Connection");
				if (bThrow)
					throw;
				return empty;
			}
		}

		private MySqlCommand Command(string sql, Parameter[] parameters)
		{
			MySqlCommand cmd = new MySqlCommand(sql, conn, transaction);
			if (parameters != null)
			{
				// '?' marks positional parameters; otherwise they are named '@Name'.
				bool positional = sql.IndexOf('?') >= 0;
				foreach (Parameter p in parameters)
				{
					// Positional parameters stay unnamed and bind in array order; named ones
					// become "@" + Name, so Parameter("id", 5) binds @id.
					MySqlParameter mp = positional ? new MySqlParameter() : new MySqlParameter("@" + p.Name, null);
					mp.Value = p.Value ?? DBNull.Value;
					cmd.Parameters.Add(mp);
				}
			}
			return cmd;
		}

		internal static object FromDb(object o)
		{
			return o is DBNull ? null : o;
		}
		#endregion

		#region Abfragen
		public int nonquery(string sql, params Parameter[] parameters)
		{
			return Run(sql, () => Command(sql, parameters).ExecuteNonQuery(), -1);
		}

		public string gettext(string sql)
		{
			return Run(sql, () =>
			{
				using (MySqlDataReader r = Command(sql, null).ExecuteReader())
				{
					if (!r.Read())
						return null;
					// Returns null when there is no row; otherwise the first column as invariant
					// text, so 1.5 gives "1.5" and a DB NULL gives an empty string.
					return Convert.ToString(r.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
				}
			}, null);
		}

		public object getScalar(string sql, Parameter[] parameters)
		{
			// Gives DBNull.Value for a NULL first cell, and null when there is no row or the
			// statement fails.
			return Run(sql, () => Command(sql, parameters).ExecuteScalar(), null);
		}

		/// <summary>
		/// Every row as an ArrayList, DB NULL as null.
		/// </summary>
		public IList getmore(string sql)
		{
			return Run(sql, () =>
			{
				ArrayList ret = new ArrayList();
				foreach (object[] row in Fill(sql, null, null))
				{
					ArrayList al = new ArrayList(row.Length);
					foreach (object o in row)
						al.Add(FromDb(o));
					ret.Add(al);
				}
				return (IList)ret;
			}, null);
		}

		/// <summary>
		/// The values of the first row, DB NULL as null; an empty list when there is no row.
		/// </summary>
		public IList getSingleRow_Raw(string sql, params Parameter[] parameters)
		{
			return Run(sql, () =>
			{
				ArrayList ret = new ArrayList();
				List<object[]> rows = Fill(sql, parameters, null);
				if (rows.Count > 0)
				{
					foreach (object o in rows[0])
						ret.Add(FromDb(o));
				}
				return (IList)ret;
			}, null);
		}

		/// <summary>
		/// The first column of every row; DB NULL stays DBNull.Value.
		/// </summary>
		public IList getSingleColumn_Raw(string sql)
		{
			return Run(sql, () =>
			{
				ArrayList ret = new ArrayList();
				foreach (object[] row in Fill(sql, null, null))
					ret.Add(row[0]);
				return (IList)ret;
			}, null);
		}

		public DataReaderEx getResultReaderEx(string sql)
		{
			return Run(sql, () =>
			{
				List<string> names = new List<string>();
				List<object[]> rows = Fill(sql, null, names);
				// On failure the empty reader is returned, so a caller's first Read returns false.
				return new DataReaderEx(names, rows);
			}, new DataReaderEx(new List<string>(), new List<object[]>()));
		}

		/// <summary>
		/// Reads all rows at once, so no reader stays open on the connection.
		/// </summary>
		internal List<object[]> Fill(string sql, Parameter[] parameters, List<string> names)
		{
			List<object[]> rows = new List<object[]>();
			// Fill is not wrapped in Run: its callers either are, or, like FenvitoDataTable, let
			// errors propagate. names is filled even when the result has no rows.
			using (MySqlDataReader r = Command(sql, parameters).ExecuteReader())
			{
				if (names != null)
				{
					for (int i = 0; i < r.FieldCount; i++)
						names.Add(r.GetName(i));
				}
				while (r.Read())
				{
					object[] row = new object[r.FieldCount];
					r.GetValues(row);
					rows.Add(row);
				}
			}
			return rows;
		}

		public DateTime GetDateTime()
		{
			return GetDateTime(false);
		}

		/// <summary>
		/// The server's time.
		/// </summary>
		public DateTime GetDateTime(bool bReload)
		{
			// Returns DateTime.MinValue when the query fails.
			return Run("SELECT NOW()", () => Convert.ToDateTime(Command("SELECT NOW()", null).ExecuteScalar()), DateTime.MinValue);
		}

		public DateTime GetSpecialDateTime()
		{
			return GetDateTime(true);
		}
		#endregion

		#region Schreiben
		private string Values(Parameter[] parameters, List<Parameter> sent, bool bAssign)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < parameters.Length; i++)
			{
				Parameter p = parameters[i];
				if (i > 0)
					sb.Append(',');
				if (bAssign)
					sb.Append('`').Append(p.Name).Append("`=");
				if (p.Value is DBFunction)
				{
					sb.Append(((DBFunction)p.Value).Sql);
				}
				else
				{
					// Command prefixes "@" to this name, which matches the @pN text written here.
					sent.Add(new Parameter("p" + sent.Count, p.Value));
					sb.Append("@p").Append(sent.Count - 1);
				}
			}
			return sb.ToString();
		}

		private string InsertSql(string table, Parameter[] parameters, List<Parameter> sent)
		{
			StringBuilder cols = new StringBuilder();
			foreach (Parameter p in parameters)
				cols.Append(cols.Length > 0 ? ",`" : "`").Append(p.Name).Append('`');
			// Columns and values come from the same array in the same order, so each placeholder
			// lines up with its column.
			return "INSERT INTO " + table + " (" + cols + ") VALUES (" + Values(parameters, sent, false) + ")";
		}

		public int InsertValues(string table, params Parameter[] parameters)
		{
			List<Parameter> sent = new List<Parameter>();
			string sql = InsertSql(table, parameters, sent);
			return Run(sql, () => Command(sql, sent.ToArray()).ExecuteNonQuery(), -1);
		}

		/// <summary>
		/// Returns the new auto-increment id, -1 on failure.
		/// </summary>
		public int InsertValues_ID(string table, params Parameter[] parameters)
		{
			List<Parameter> sent = new List<Parameter>();
			string sql = InsertSql(table, parameters, sent);
			return Run(sql, () =>
			{
				MySqlCommand cmd = Command(sql, sent.ToArray());
				cmd.ExecuteNonQuery();
				// The auto-increment id of this command's insert, narrowed to int.
				return (int)cmd.LastInsertedId;
			}, -1);
		}

		public int UpdateValues(string table, string where, params Parameter[] parameters)
		{
			List<Parameter> sent = new List<Parameter>();
			// where is inserted as SQL text; only the SET values become parameters.
			string sql = "UPDATE " + table + " SET " + Values(parameters, sent, true) + " WHERE " + where;
			return Run(sql, () => Command(sql, sent.ToArray()).ExecuteNonQuery(), -1);
		}

		public int DeleteRow(string table, string where)
		{
			// LIMIT 1 removes at most one row, even when where matches several.
			return nonquery("DELETE FROM " + table + " WHERE " + where + " LIMIT 1");
		}

		public int DeleteMultipleRows(string table, string where)
		{
			return nonquery("DELETE FROM " + table + " WHERE " + where);
		}
		#endregion
	}
}
