using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using DatabaseLibrary;

namespace UpdateLibrary
{
	/// <summary>
	/// The tables and views of one database, read from a live database or from a package file.
	/// </summary>
	[Serializable]
	public class DatabaseDef
	{
		public TableDef[] tblDef;
		public ViewDef[] viewDef;
		[NonSerialized]
		public SortedList<string, TableDef> sl_tblDef;
		[NonSerialized]
		public SortedList<string, ViewDef> sl_viewDef;

		/// <summary>
		/// Raised for each table or view read.
		/// </summary>
		public static event EventHandler Progress2;

		/// <summary>
		/// Reads every base table and view that the statement (SHOW FULL TABLES) lists.
		/// </summary>
		public void Build(DB_Connection dbc, string sql)
		{
			List<TableDef> tables = new List<TableDef>();
			List<ViewDef> views = new List<ViewDef>();
			dbc.EnableExceptions();
			foreach (ArrayList row in dbc.getmore(sql))
			{
				string name = row[0].ToString();
				string type = row.Count > 1 ? row[1].ToString() : "BASE TABLE";
				if (type == "VIEW")
					views.Add(new ViewDef(dbc, name));
				else if (type == "BASE TABLE")
					tables.Add(new TableDef(dbc, name));
				else
					continue;
				if (Progress2 != null)
					Progress2(this, EventArgs.Empty);
			}
			tblDef = tables.ToArray();
			viewDef = views.ToArray();
			SortLists();
		}

		private void SortLists()
		{
			sl_tblDef = new SortedList<string, TableDef>(tblDef.Length, new StringIComparer<string>());
			foreach (TableDef td in tblDef)
				sl_tblDef.Add(td.Name, td);
			sl_viewDef = new SortedList<string, ViewDef>(viewDef.Length, new StringIComparer<string>());
			foreach (ViewDef vd in viewDef)
				sl_viewDef.Add(vd.Name, vd);
		}

		private static string FileName(string path, string version, char kind)
		{
			return path + "DBUpdate_" + Database_Pair.FileVersion(version) + "_" + kind + Toolz.FileExtension(version);
		}

		public void SaveStream(string path, string version, char kind)
		{
			MemoryStream ms = new MemoryStream();
			Toolz.WriteMagicHeader(ref ms);
			ms.WriteByte((byte)'d');	// DatabaseDef
			ms.WriteByte(1);
			Toolz.WriteHeaderSize(ref ms);
			byte[] header = ms.ToArray();

			DatabaseDef dbd = new DatabaseDef();
			dbd.tblDef = tblDef;
			dbd.viewDef = viewDef;
			ms = new MemoryStream();
			new BinaryFormatter().Serialize(ms, dbd);
			Toolz.Compress(ms, header, FileName(path, version, kind));
			ms.Close();
		}

		/// <summary>
		/// Loads the file of this version and kind; 0 when it was read. The file holds a
		/// DatabaseDef, or a bare TableDef[] (kind 'A'); files of version 0 are read through the
		/// surrogates.
		/// </summary>
		public int LoadStream(string path, string version, char kind)
		{
			string fn = FileName(path, version, kind);
			if (!File.Exists(fn))
				return -1;
			try
			{
				Dictionary<char, byte> versions;
				byte[] data = Toolz.Decompress_Raw(fn, out versions);
				if (data == null)
					return -2;
				object o;
				try
				{
					o = new BinaryFormatter().Deserialize(new MemoryStream(data));
				}
				catch (SerializationException)
				{
					if (versions.ContainsKey('d'))
						throw;
					o = Deserialize_V0(data);
				}
				DatabaseDef dbd = o as DatabaseDef;
				tblDef = dbd != null ? dbd.tblDef : (TableDef[])o;
				viewDef = (dbd != null ? dbd.viewDef : null) ?? new ViewDef[0];
				foreach (TableDef td in tblDef)
					td.PostDeserialize();
				SortLists();
				return 0;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message, "DatabaseDef.LoadStream");
				return -3;
			}
		}

		private static object Deserialize_V0(byte[] data)
		{
			SurrogateSelector ss = new SurrogateSelector();
			StreamingContext sc = new StreamingContext(StreamingContextStates.All);
			ss.AddSurrogate(typeof(DatabaseDef), sc, new DatabaseDef_Surrogate_V0());
			ss.AddSurrogate(typeof(TableDef), sc, new TableDef_Surrogate());
			ss.AddSurrogate(typeof(FieldDef), sc, new FieldDef_Surrogate());
			BinaryFormatter bf = new BinaryFormatter(ss, sc);
			return bf.Deserialize(new MemoryStream(data));
		}
	}
}
