/*
 * A forward-only reader over names and rows that were read in full beforehand. pos starts at -1,
 * so the first Read moves to row 0, or returns false on an empty result. GetInt32(name) matches
 * the column name ignoring case, and Dispose moves past the last row.
 */
using System;
using System.Collections.Generic;

namespace DatabaseLibrary
{
	/// <summary>
	/// Forward-only reader over a result that was read completely.
	/// </summary>
	public class DataReaderEx : IDisposable
	{
		private readonly List<string> names;
		private readonly List<object[]> rows;
		private int pos = -1;

		internal DataReaderEx(List<string> names, List<object[]> rows)
		{
			this.names = names;
			this.rows = rows;
		}

		public bool Read()
		{
			return ++pos < rows.Count;
		}

		public int GetInt32(int index)
		{
			return Convert.ToInt32(rows[pos][index]);
		}

		public int GetInt32(string name)
		{
			return GetInt32(names.FindIndex(n => string.Compare(n, name, true) == 0));
		}

		public DateTime GetDateTime(int index)
		{
			return Convert.ToDateTime(rows[pos][index]);
		}

		public void Dispose()
		{
			pos = rows.Count;
		}
	}
}
