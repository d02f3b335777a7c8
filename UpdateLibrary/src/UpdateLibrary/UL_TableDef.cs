/*
 * Turns the text of MySQL SHOW CREATE VIEW and SHOW CREATE TABLE into ViewDef and TableDef
 * objects, and turns those objects back into CREATE, ALTER, DROP and RENAME scripts. ViewDef
 * breaks the single view statement into tokens and reads them in order. TableDef splits the table
 * text into lines and hands each line to KeyDef, ConstraintDef or FieldDef based on its first
 * word. It then reads the engine, charset and collation from the closing line. Each class builds
 * its scripts in one static StringBuilder that every call clears and reuses. Two serialization
 * surrogates copy stored members back onto TableDef and DatabaseDef by name through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Forms;
using DatabaseLibrary;

namespace UpdateLibrary
{
	public enum Datatype
	{
		TinyInt =0,SmallInt,MediumInt,Int,BigInt,
		Float,Double,Decimal,
		Date,Time,DateTime,TimeStamp,Year,
		Char,VarChar,
		TinyText,Text,MediumText,LongText,
		TinyBlob,Blob,MediumBlob,LongBlob
	}

	/// <summary>
	/// Build reads ENGINE=/TYPE= with Enum.Parse, ignoring case, so names here must match MySQL
	/// engine names; any other engine name throws "TABLE error #2".
	/// </summary>
	public enum Engine
	{
		InnoDB = 0, MyISAM, BDB, HEAP, ISAM, MERGE, MRG_MyISAM
	}

	public enum ConType
	{
		Check = 0, Foreign, Primary, Unique
	}

	public enum Integrity
	{
		None = 0, Restrict, Cascade, SetNull, SetDefault
	}

	public enum KeyType
	{
		Unknown = 0, Primary, Alternate, Foreign, Reference, Unique, Fulltext, Index
	}

	[Serializable()]
	public partial class ViewDef
	{
		/// <summary>
		/// Comparison status, excluded from serialization; Reset sets it back to None.
		/// </summary>
		[NonSerializedAttribute]
		public StatusTag Tag = StatusTag.None;
		/// <summary>
		/// Set only in the constructors, from the name that Build returns.
		/// </summary>
		public readonly string Name = "";

		public string algorithm = "";
		public string definer = "";
		public string security_type = "";
		public string definition = "";
		public string check_option = "";
		
		[NonSerializedAttribute]
		static StringBuilder sb = new StringBuilder(512);

		/// <summary>
		/// Erstellt eine ViewDef aus einer Regestrierten View.
		/// </summary>
		/// <param name="dbc">Aktive DatabaseLibrary.DB_Connection</param>
		/// <param name="Name">Name der Registerten View</param>

		public ViewDef(DatabaseLibrary.DB_Connection dbc, string Name)
		{
			// Column 1 of the SHOW CREATE VIEW row holds the statement. Backticks in the name are
			// doubled to quote it, so a`b is sent as `a``b`.
			IList result = dbc.getSingleRow_Raw("SHOW CREATE VIEW `" + (Name ?? "").Replace("`", "``") + '`');
			// The driver may return the statement as raw bytes; these are decoded with the system
			// default encoding.
			if (result[1] is byte[])
			{
				MemoryStream ms = new MemoryStream((Byte[])result[1]);
				StreamReader sr = new StreamReader(ms, Encoding.Default);
				this.Name = Build(sr.ReadToEnd());
				sr.Close();
				ms.Close();
			}
			else
				this.Name = Build(result[1].ToString());
		}

		public ViewDef(string CreateDef)
		{
			Name = Build(CreateDef);
		}

		/// <summary>
		/// Fills algorithm, definer, security_type, definition and check_option as side effects and
		/// returns the view name. Each token is split on '=', so ALGORITHM=UNDEFINED is matched on
		/// ALGORITHM and its value is taken from b[1].
		/// </summary>
		private string Build(string sql)
		{
			//sehr stark an TableDef angelehnt
			string[] a = Tokenize(sql, 0);

			string name;
			string viewName="";
			int i;

			for (i = 0; i < a.Length; i++)
			{
				string[] b = a[i].Split('=');
				name = b[0].ToUpper();
				switch (name)
				{
					case "CREATE":
						continue;
					case "ALGORITHM":
						algorithm = b[1].ToUpper();
						continue;
					case "DEFINER":
						definer = b[1];
						continue;
					case "SQL":
						// For SQL SECURITY DEFINER the index skips SECURITY and lands on the type
						// token.
						i+=2;
						security_type= a[i].ToUpper();
						continue;
					case "VIEW":
						i++;
						viewName = Toolz.Cleaner(a[i]);
						continue;
					case "AS":
						i++;
						// anz counts the trailing check-option tokens: 3 for WITH CHECK OPTION, 4
						// for WITH LOCAL/CASCADED CHECK OPTION, else 0. Example: a statement
						// ending WITH LOCAL CHECK OPTION gives anz=4, and a[Length-3] is LOCAL.
						int anz=string.Compare(a[a.Length - 3], "WITH", true)==0? 3: string.Compare(a[a.Length - 4], "WITH", true)==0?4:0;
						// A plain WITH CHECK OPTION means CASCADED.
						if(anz!=0)
							check_option = anz == 3 ? "CASCADED" : a[a.Length - anz+1].ToUpper();
						// The definition is rebuilt from the tokens after AS, without the
						// check-option tokens, joined by single spaces, so the original line
						// breaks are lost.
						for(int n = i; n < a.Length-anz; n++)
							if (n == i)
								definition = a[n];
							else
								definition += ' ' + a[n];
						// AS is treated as the last clause, so the index is moved to the end to
						// stop the loop.
						i = a.Length;
						continue;
				}
			}
			return viewName;
		}

		public string Create_Script()
		{
			return Gen_Script("CREATE");
		}
		public string Alter_Script()
		{
			return Gen_Script("ALTER");
		}
		/// <summary>
		/// Modus is the leading verb (CREATE or ALTER). ALGORITHM is always written, even when
		/// empty; the other clauses appear only when set.
		/// </summary>
		public string Gen_Script(string Modus)
		{
			sb.Length = 0;

			sb.Append(Modus+"\r\n");
			sb.Append("  ALGORITHM=" + algorithm + "\r\n");
			if (definer != "")
				sb.Append("  DEFINER=" + definer + "\r\n");
			if (security_type != "")
				sb.Append("  SQL SECURITY " + security_type+"\r\n");
			sb.Append("  VIEW `" + Name + "` AS\r\n");
			sb.Append("  " + definition + "\r\n");
			if (check_option != "")
				sb.Append("  WITH " + check_option + " CHECK OPTION");
			return sb.Append(';').ToString();
		}

		public string Drop_Script()
		{
			return "DROP VIEW `" + Name + "`;";
		}



		public void Reset()
		{
			Tag = StatusTag.None;
		}
		/// <summary>
		/// Clears the bits of st with AND NOT. StatusTag values share bits, so for example
		/// Tag=Modify(6) with DelStatus(Equal=2) gives 6 &amp; ~2 = 4, which is Add.
		/// </summary>
		public void DelStatus(StatusTag st)
		{
			Tag &= ~st;
		}

	}


	/// <summary>
	/// Only Name, Charset, Collation, engine and the four definition arrays are serialized.
	/// PostDeserialize rebuilds the lookup state marked NonSerialized.
	/// </summary>
	[Serializable()]
	public class TableDef
	{
		#region KonstruktorenEtc
		private static StringBuilder sb = new StringBuilder(512);

		public readonly string Name = "";
		public string Charset = "";
		public string Collation = "";
		public Engine engine;
		private FieldDef[] fields;
		private IndexDef[] indices;
		private KeyDef[] keys;
		private ConstraintDef[] constraints;

		[NonSerializedAttribute]
		public SortedList<String, FieldDef> sl_fielddef;
		[NonSerializedAttribute]
		private FieldDef autoinc;
		[NonSerializedAttribute]
		private KeyDef primary;
		[NonSerializedAttribute]
		public StatusTag Tag = StatusTag.None;
		[NonSerializedAttribute]
		public SortedList<string, string> Field_Mapping;
		[NonSerializedAttribute]
		public string Old_Name = "";//StatusTag Rename
		/// <summary>
		/// Set to 'u' by Reset and PostDeserialize, for the table and for every field.
		/// </summary>
		[NonSerializedAttribute]
		public char stat = 'u';
		[NonSerializedAttribute]
		public List<string> constraintNames = new List<string>();


		#region Konstruktoren




		/// <summary>
		/// Erstellt eine Tabellen Class aus einer Registerten Tabelle.
		/// </summary>
		/// <param name="dbc">Aktive DatabaseLibrary.DB_Connection</param>
		/// <param name="Name">Name der Registerten Tabelle</param>
		public TableDef(DatabaseLibrary.DB_Connection dbc, string Name)
		{
			Field_Mapping = new SortedList<string, string>(new StringIComparer<string>());
			// Column 1 of the row holds the CREATE TABLE text. The name is quoted with doubled
			// backticks, and a byte[] result is decoded with the default encoding.
			IList result = dbc.getSingleRow_Raw("SHOW CREATE TABLE `" + (Name ?? "").Replace("`", "``") + '`');
			if (result[1] is byte[])
			{
				MemoryStream ms = new MemoryStream((Byte[])result[1]);
				using (StreamReader sr = new StreamReader(ms, Encoding.Default))
				{
					this.Name = Build(sr.ReadToEnd());
				}
			}
			else
				this.Name = Build(result[1].ToString());
		}

		public TableDef(string CreateDef)
		{
			Field_Mapping = new SortedList<string, string>(new StringIComparer<string>());
			Name = Build(CreateDef);
		}

		/// <summary>
		/// Must run after deserialization, before sl_fielddef, Primary or AutoInc are used, because
		/// all of them are NonSerialized.
		/// </summary>
		internal void PostDeserialize()
		{
			Old_Name = "";
			stat = 'u';

			Field_Mapping = new SortedList<string, string>(new StringIComparer<string>());
			sl_fielddef = new SortedList<string, FieldDef>(fields.Length, new StringIComparer<string>());
			foreach (FieldDef fd in fields)
			{
				fd.stat = 'u';
				sl_fielddef.Add(fd.Name, fd);
				// If several fields are auto-increment, the last one wins.
				if (fd.Auto_Inc)
				{
					autoinc = fd;
				}
			}
			foreach (KeyDef kd in keys)
			{
				kd.tabdef = this;

				if (kd.KeyType == KeyType.Primary)
					primary = kd;
			}
			// A separate loop: Update_FieldRef runs only after sl_fielddef is filled and every key
			// has tabdef set.
			foreach (KeyDef kd in keys)
			{
				kd.Update_FieldRef();
			}
			foreach (ConstraintDef cd in constraints)
			{
				cd.tabdef = this;
			}
			constraintNames = new List<string>();
		}
		private string Build(string sql)
		{
			// an dieser Stelle is es zweckmäßig die zu erwartende Ausgabe in einem nicht Formatierten Zustand zu beschreiben
			// 1.Zeile: CREATE TABLE `<Tabellen Name>` (
			// 2.Zeile: 	<Feld Definition-1>,
			// 3.Zeile:  <Feld Definition-2>,
			// (x-2)Zeile:  <Feld Definition-n> , (n>=1)
			// (X-1)Zeile: <Index/Constraint/Key-1>,
			// (x)Zeile: <Index/Constraint/Key-2>,
			// Letzte Zeile: <Index/Constraint/Key-n>) Engine=<se> DEFAULT CHARSET=<cs> COLLATE <cl>

			//nacheinander wird Zeilenweise eine Member Implementation mit dedizierten TYP, Name, Size,... ID erzeugt
			KeyDef[] keyd = new KeyDef[256];
			// Indices are never parsed, so this stays empty; INDEX lines throw instead.
			IndexDef[] indd = new IndexDef[0];
			// Fixed capacities: 4096 fields, 256 keys, 256 constraints. More lines than that
			// overrun these arrays and throw.
			FieldDef[] fiel = new FieldDef[4096];
			ConstraintDef[] cond = new ConstraintDef[256];
			int KeyDefCount = 0;
			int FieldDefCount = 0;
			int ConstraintCount = 0;
			string tableName = "";

			string[] defs = sql.Split('\n');
			char[] trimmer = new char[] { ',', '\r' };
			string keywort;
			for (int i = 0; i < defs.Length; i++)
			{
				// Example: the line "  `id` int(11) NOT NULL,\r" becomes "`id` int(11) NOT NULL".
				defs[i] = defs[i].Trim().TrimEnd(trimmer);
				if (defs[i] == "")
					continue;
				string[] arr = defs[i].Split(' ');
				keywort = arr[0].ToUpper();
				int pos;
				string help;
				switch (keywort)
				{
					case "CHECK":
						continue;
					case "":
						continue;
					case "CREATE":
						// arr[2] of "CREATE TABLE `t` (" is "`t`". A '(' joined to the name is
						// trimmed before Cleaner runs.
						tableName = Toolz.Cleaner(arr[2].TrimEnd('('));
						continue;
					// Only the closing line leaves the switch and reaches the table-options
					// parsing below; every other case continues the loop.
					case ")":
						break;
					case "INDEX":
						throw new Exception("TABLE error #3.");
					case "PRIMARY":
					case "KEY":
					case "UNIQUE":
					case "FULLTEXT":
						keyd[KeyDefCount] = new KeyDef(this,defs[i]);

						// A second PRIMARY KEY line throws "TABLE error #1".
						if (keyd[KeyDefCount].KeyType == KeyType.Primary)
						{
							if (primary != null)
								throw new Exception("TABLE error #1.");
							else
								primary = keyd[KeyDefCount];
						}
						KeyDefCount++;
						continue;
					case "FOREIGN":
					case "CONSTRAINT":
						cond[ConstraintCount] = new ConstraintDef(this, arr);
						ConstraintCount++;
						continue;
					// Any line whose first word is not a keyword above is taken as a column
					// definition.
					default:
						fiel[FieldDefCount] = new FieldDef(arr);
						if (fiel[FieldDefCount].Auto_Inc)
						{
							autoinc = fiel[FieldDefCount];
						}
						FieldDefCount++;
						continue;
				}

				// Reads the options in a fixed order, each one optional. Example: ") ENGINE=InnoDB
				// AUTO_INCREMENT=5 DEFAULT CHARSET=utf8 COLLATE=utf8_bin" sets engine InnoDB,
				// skips AUTO_INCREMENT=5 and DEFAULT, then sets Charset utf8 and Collation
				// utf8_bin.
				pos = 1;
				help = arr[pos].ToUpper();
				if (help.StartsWith("ENGINE") || help.StartsWith("TYPE"))
				{
					// TYPE= is accepted as well as ENGINE=.
					help = help.Remove(0, help.IndexOf('=') + 1).Trim();
					try
					{
						engine = (Engine)Enum.Parse(typeof(Engine), help, true);
					}
					catch
					{
						throw new Exception("TABLE error #2.(" + help + ')');
					}
					// pos moves on only if more tokens remain; otherwise the next checks test the
					// same token again.
					if (arr.Length - 1 > pos)
						pos++;
					help = arr[pos].ToUpper();
				}
				if (help.StartsWith("AUTO_INCREMENT"))
				{
					pos++;
					help = arr[pos].ToUpper();
				}
				if (help.StartsWith("DEFAULT"))
				{
					pos++;
					help = arr[pos].ToUpper();
				}
				if (help.StartsWith("CHARSET"))
				{
					// The '=' position comes from the upper-case copy, which has the same length,
					// so the value keeps its original case.
					Charset = arr[pos].Remove(0, help.IndexOf('=') + 1).Trim();
					if (arr.Length - 1 > pos)
						pos++;
					help = arr[pos].ToUpper();
				}
				else if (help.StartsWith("CHARACTER"))
				{
					pos ++;
					help = arr[pos].ToUpper();
					Charset = arr[pos].Remove(0, help.IndexOf('=') + 1).Trim();
					if (arr.Length - 1 > pos)
						pos++;
					help = arr[pos].ToUpper();
				}
				if (help.StartsWith("COLLATE"))
				{
					Collation = arr[pos].Remove(0, help.IndexOf('=') + 1).Trim();
					if (arr.Length - 1 > pos)
						pos++;
					help = arr[pos].ToUpper();
				}
			}
			// Copies the filled part of each scratch array into exact-size arrays.
			fields = new FieldDef[FieldDefCount];
			Array.Copy(fiel, fields, FieldDefCount);
			sl_fielddef = new SortedList<string, FieldDef>(fields.Length, new StringIComparer<string>());
			foreach (FieldDef fd in fields)
			{
				sl_fielddef.Add(fd.Name, fd);
			}
			indices = indd;
			keys = new KeyDef[KeyDefCount];
			Array.Copy(keyd, keys, KeyDefCount);
			// Keys resolve their field references only after sl_fielddef has been built.
			foreach (KeyDef kd in keys)
			{
				kd.Update_FieldRef();
			}
			constraints = new ConstraintDef[ConstraintCount];
			Array.Copy(cond, constraints, ConstraintCount);
			return tableName;
		}
		#endregion
		#endregion

		#region Methods
		/// <summary>
		/// Clears all comparison state on the table and its parts; fields also lose Old_Name and
		/// get stat 'u'.
		/// </summary>
		public void Reset()
		{
			Old_Name = "";
			Tag = StatusTag.None;
			constraintNames.Clear();
			if (primary != null)
				primary.Tag = StatusTag.None;
			if (autoinc != null)
				autoinc.Tag = StatusTag.None;
			if (fields != null)
				foreach (FieldDef fd in fields)
				{
					fd.Tag = StatusTag.None;
					fd.Old_Name = "";
					fd.stat = 'u';
				}
			if (keys != null)
				foreach (KeyDef kd in keys)
				{
					kd.Tag = StatusTag.None;
				}
			if (indices != null)
				foreach (IndexDef id in indices)
				{
					id.Tag = StatusTag.None;
				}
			if (constraints != null)
				foreach (ConstraintDef cd in constraints)
				{
					cd.Tag = StatusTag.None;
				}
		}

		public string Create_Script()
		{
			sb.Length = 0;
			sb.Append("CREATE TABLE `" + Name + "` (\r\n");

			foreach (FieldDef fd in Fields)
			{
				sb.Append(fd.Create_Script());
			}

			foreach (KeyDef kd in Keys)
			{
				sb.Append(kd.Create_Script());
				// Marks each key as Checked while writing the script.
				kd.Tag = StatusTag.Checked;
			}

			// Removes the third-last character. This is the comma when the last part appended ends
			// in ",\r\n": "KEY (`id`),\r\n" becomes "KEY (`id`)\r\n", and then ")" closes the
			// list.
			sb.Remove(sb.Length - 3, 1);
			sb.Append(')');
			sb.Append(Gen_Script());
			return sb.ToString();
		}
		public string Rename_Script()
		{
			// Returns an empty string when the old and new names are the same.
			if (Old_Name == Name)
				return "";
			return "RENAME TABLE `" + Old_Name + "` TO `" + Name + "`;";
		}
		public string Drop_Script()
		{
			return "DROP TABLE `" + Name + "`;";
		}

		public string Alter_Script()
		{
			sb.Length = 0;
			sb.Append("ALTER TABLE `" + Name + '`');

			sb.Append(Gen_Script());
			return sb.ToString();
		}
		/// <summary>
		/// The table-options suffix shared by Create_Script and Alter_Script. ENGINE is always
		/// written, using the enum name.
		/// </summary>
		public string Gen_Script()
		{
			string ret = " ENGINE=" + engine.ToString();
			if (Charset != "")
				ret += " DEFAULT CHARACTER SET=" + Charset;
			if (Collation != "")
				ret += " COLLATE=" + Collation;
			ret += ';';
			return ret;
		}
		public void DelStatus(StatusTag st)
		{
			Tag &= ~st;
		}
		#endregion
		#region properties
		public KeyDef Primary { get { return primary; } }

		public FieldDef AutoInc { get { return autoinc; } }

		public KeyDef[] Keys { get { return keys; } }

		public IndexDef[] Indices { get { return indices; } }

		public ConstraintDef[] Constraints { get { return constraints; } }

		public FieldDef[] Fields { get { return fields; } }

		#endregion
	}

	/// <summary>
	/// Restores TableDef members from stored entries by name through reflection. It fills obj in
	/// place and returns null. The name-to-FieldInfo cache is kept across calls.
	/// </summary>
	public class TableDef_Surrogate : ISerializationSurrogate
	{
		#region TableDef_Surrogate Felder

		internal int Version;
		FieldInfo[] a_fi;
		Dictionary<string, FieldInfo> ht;

		TableDef td;
		#endregion
		#region TableDef_Surrogate Methods
		/// <summary>
		/// Empty, so serializing through this surrogate writes no members.
		/// </summary>
		public void GetObjectData(object obj,
							SerializationInfo info, StreamingContext context)
		{
		}
		public object SetObjectData(object obj,
			SerializationInfo info, StreamingContext context,
			ISurrogateSelector selector)
		{
			td = obj as TableDef;
			if (a_fi == null)
			{
				a_fi = typeof(TableDef).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
			}
			if (ht == null)
			{
				ht = new Dictionary<string, FieldInfo>(a_fi.Length);
			}
			// Version 0 data must hold exactly 7 members; any other count throws.
			if (Version == 0 && info.MemberCount != 7)
			{
				throw new SerializationException("TableDef V0: 7 Member erwartet und " + info.MemberCount.ToString() + " Member übergeben.");
			}
			FieldInfo fi;
			SerializationEntry se;
			SerializationInfoEnumerator sie = info.GetEnumerator();
			int i;
			while (sie.MoveNext())
			{
				se = sie.Current;
				// A name missing from the cache is looked up once by ordinal comparison and then
				// cached. A name that matches no TableDef field throws.
				if (!ht.TryGetValue(se.Name, out fi))
				{
					fi = null;
					for (i = 0; i < a_fi.Length; i++)
					{
						if (string.CompareOrdinal(se.Name, a_fi[i].Name) == 0)
						{
							ht.Add(se.Name, a_fi[i]);
							fi = a_fi[i];
							break;
						}
					}
					if (fi == null)
					{
						throw new SerializationException("TableDef V0: der Member '" + se.Name + "' ist nicht vorhanden.");
					}
				}
				fi.SetValue(td, se.Value);
			}
			if (Version == 0)
			{
				// Version 0 data is given an empty Collation after the stored members are copied.
				td.Collation = "";
			}
			return null;
		}
		#endregion
	}

	/// <summary>
	/// Same pattern as TableDef_Surrogate, for DatabaseDef. It expects exactly one member when
	/// Version is 0 and caches FieldInfo lookups in a Hashtable.
	/// </summary>
	public class DatabaseDef_Surrogate_V0 : ISerializationSurrogate
	{
		#region DatabaseDef_Surrogate_V0 Felder

		internal int Version;
		FieldInfo[] a_fi;
		System.Collections.Hashtable ht;

		DatabaseDef dbd;
		#endregion

		#region DatabaseDef_Surrogate_V0 Methods
		public void GetObjectData(object obj,
							SerializationInfo info, StreamingContext context)
		{
		}
		public object SetObjectData(object obj,
			SerializationInfo info, StreamingContext context,
			ISurrogateSelector selector)
		{
			dbd = obj as DatabaseDef;
			if (a_fi == null)
			{
				a_fi = typeof(DatabaseDef).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
			}
			if (ht == null)
			{
				ht = new System.Collections.Hashtable(a_fi.Length);
			}
			if (Version == 0 && info.MemberCount != 1)
			{
				throw new SerializationException("DatabaseDef V0: 1 Member erwartet und " + info.MemberCount.ToString() + " Member übergeben.");
			}
			FieldInfo fi;
			SerializationEntry se;
			SerializationInfoEnumerator sie = info.GetEnumerator();
			int i;
			while (sie.MoveNext())
			{
				se = sie.Current;
				if (!ht.ContainsKey(se.Name))
				{
					fi = null;
					for (i = 0; i < a_fi.Length; i++)
					{
						if (string.CompareOrdinal(se.Name, a_fi[i].Name) == 0)
						{
							ht.Add(se.Name, a_fi[i]);
							fi = a_fi[i];
							break;
						}
					}
					if (fi == null)
					{
						throw new SerializationException("TableDef V0: der Member '" + se.Name + "' ist nicht vorhanden.");
					}
				}
				else
				{
					fi = (FieldInfo)ht[se.Name];
				}
				fi.SetValue(dbd, se.Value);
			}
			if (Version == 0)
			{   // überschreiben im Fall des Class unterscheids
				// Version 0 data has no views, so viewDef is set to an empty array.
				dbd.viewDef = new ViewDef[0];
			}
			return null;
		}
		#endregion
	}
}
