using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DatabaseLibrary;

namespace WindowsControlLibrary.Mandanten
{
	public class ParserEventArgs : EventArgs
	{
		public readonly int Wert;

		public ParserEventArgs(int Wert)
		{
			this.Wert = Wert;
		}
	}

	/// <summary>
	/// Runs update script files statement by statement on a database; a "$DLL_n$;" marker is not
	/// run but raised as Parsing with n.
	/// </summary>
	public class Generator
	{
		private static readonly Regex dllMarker = new Regex(@"^\$DLL_(\d+)\$$");
		// The file is read as code page 1252 and sent as the connection's own character set,
		// so the script's SET NAMES must not reach the connection.
		private static readonly Regex setNames = new Regex(@"^/\*!\d*\s*SET\s+NAMES\b", RegexOptions.IgnoreCase);

		protected DB_Connection dbc;
		public int max_lines = 0;
		public int line_count = 0;

		public event EventHandler<ParserEventArgs> Parsing;

		public Generator(DB_Connection DbConnection)
		{
			dbc = DbConnection;
		}

		/// <summary>
		/// Called with null for each line read.
		/// </summary>
		public virtual void OnProgress(EventArgs e)
		{
		}

		/// <summary>
		/// Returns the number of statements run, -1 when a statement failed.
		/// </summary>
		public int Start_Update(SortedList<string, string> Variablen, string[] Parameter, string[] paths)
		{
			int count = 0;
			foreach (string path in paths)
			{
				foreach (string statement in Split(File.ReadAllText(path, Encoding.GetEncoding(1252))))
				{
					Match m = dllMarker.Match(statement);
					if (m.Success)
					{
						if (Parsing != null)
							Parsing(this, new ParserEventArgs(Convert.ToInt32(m.Groups[1].Value)));
						continue;
					}
					if (setNames.IsMatch(statement))
						continue;
					try
					{
						dbc.EnableExceptions();
						dbc.nonquery(statement);
						count++;
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.Message + "\n" + statement, "Generator");
						return -1;
					}
				}
			}
			return count;
		}

		#region Zerlegen
		/// <summary>
		/// Splits a script at ';' outside quotes and comments. Plain comments are dropped; the
		/// version comments "/*!...*/" are statements the server runs and stay.
		/// </summary>
		private IEnumerable<string> Split(string script)
		{
			StringBuilder sb = new StringBuilder();
			int i = 0;
			while (i < script.Length)
			{
				char c = script[i];
				if (c == '\n')
				{
					line_count++;
					OnProgress(null);
				}
				if (c == '\'' || c == '"' || c == '`')
				{
					int end = i + 1;
					while (end < script.Length && script[end] != c)
						end += script[end] == '\\' && c != '`' ? 2 : 1;
					end = Math.Min(end + 1, script.Length);
					sb.Append(script, i, end - i);
					i = end;
				}
				else if (c == '#' || (At(script, i, "--") && (i + 2 == script.Length || char.IsWhiteSpace(script[i + 2]))))
				{
					while (i < script.Length && script[i] != '\n')
						i++;
				}
				else if (At(script, i, "/*!"))
				{
					int end = script.IndexOf("*/", i + 3);
					end = end < 0 ? script.Length : end + 2;
					sb.Append(script, i, end - i);
					i = end;
				}
				else if (At(script, i, "/*"))
				{
					int end = script.IndexOf("*/", i + 2);
					i = end < 0 ? script.Length : end + 2;
				}
				else if (c == ';')
				{
					string statement = sb.ToString().Trim();
					if (statement != "")
						yield return statement;
					sb.Length = 0;
					i++;
				}
				else
				{
					sb.Append(c);
					i++;
				}
			}
			string last = sb.ToString().Trim();
			if (last != "")
				yield return last;
		}

		private static bool At(string s, int i, string what)
		{
			return string.CompareOrdinal(s, i, what, 0, what.Length) == 0;
		}
		#endregion
	}
}
