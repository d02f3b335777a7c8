/*
 * Parses a foreign key definition token array into a foreign KeyDef, a reference KeyDef and ON
 * DELETE/ON UPDATE actions, and renders backtick-quoted ADD and DROP clauses. The constructor only
 * parses; Update_R_Table must run with the full table list before the ref_* fields hold matching
 * keys. Add_Script reuses one static StringBuilder shared by every instance.
 */
namespace UpdateLibrary
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Text;
	[Serializable]
	public class ConstraintDef
	{
		internal KeyDef foreignKey;
		internal KeyDef referenceKey;
		internal string Name = "";
		internal ConType type = ConType.Foreign;
		internal Integrity Delete;
		internal Integrity Update;
		[NonSerialized]
		private static StringBuilder sb = new StringBuilder(128);
		[NonSerialized]
		internal StatusTag Tag;
		[NonSerialized]
		internal TableDef tabdef;
		[NonSerialized]
		internal List<KeyDef> ref_f_key;
		[NonSerialized]
		internal TableDef ref_r_table;
		[NonSerialized]
		internal List<KeyDef> ref_r_key;
		/// <summary>
		/// Expects tokens such as CONSTRAINT fk1 FOREIGN KEY (a, b) REFERENCES t (x, y) ON DELETE
		/// CASCADE; wrong keywords throw, and running out of tokens surfaces as
		/// IndexOutOfRangeException.
		/// </summary>
		public ConstraintDef(TableDef table_def, string[] def)
		{
			int idx = 0;
			int def_len = def.Length;
			this.tabdef = table_def;
			if (def[idx].ToUpper() == "CONSTRAINT")
			{
				++idx;
				this.Name = Toolz.Cleaner(def[idx]);
				++idx;
			}
			if ((def[idx].ToUpper() != "FOREIGN") || (def[idx + 1].ToUpper() != "KEY"))
			{
				throw (new Exception("FK error #1."));
			}
			++idx; // FOREIGN
			string cols_str = "";
			// Collects tokens after KEY until one contains ')', so '(a,' and 'b)' are joined
			// without spaces into '(a,b)'.
			do
			{
				++idx;
				cols_str += def[idx];
			}
			while (def[idx].IndexOf(')') == -1);
			this.foreignKey = new KeyDef(table_def, cols_str);
			this.foreignKey.KeyType = KeyType.Foreign;
			++idx;
			if (def[idx].ToUpper() != "REFERENCES")
			{
				throw (new Exception("FK error #3."));
			}
			cols_str = "";
			// Starts at the token after REFERENCES, so the table name and its columns, e.g. 't',
			// '(x,', 'y)', become one string 't(x,y)'.
			do
			{
				++idx;
				cols_str += def[idx];
			}
			while (def[idx].IndexOf(')') == -1);
			this.referenceKey = new KeyDef(table_def, cols_str);
			this.referenceKey.KeyType = KeyType.Reference;
			++idx;
			// Each pass needs at least three tokens left (ON, DELETE or UPDATE, action);
			// Restriction_Extractor leaves idx on the last action token and the loop increment
			// steps past it, so ON DELETE SET NULL consumes four tokens.
			for (; (idx + 3) <= def_len; ++idx)
			{
				if (def[idx].ToUpper() == "ON")
				{
					++idx;
					if (def[idx].ToUpper() == "DELETE")
					{
						++idx;
						Restriction_Extractor(def, ref idx, ref Delete);
					}
					else if (def[idx].ToUpper() == "UPDATE")
					{
						++idx;
						Restriction_Extractor(def, ref idx, ref Update);
					}
				}
				else
				{
					throw (new Exception("Unbekanntes Token (#3): " + def[idx]));
				}
			}
			// One or two leftover tokens skip the loop and are rejected here.
			if (idx != def_len)
			{
				throw (new Exception("Unbekanntes Token (#4): " + def[idx]));
			}
		}
		/// <summary>
		/// Matches this table's keys first, then looks up the referenced table by RefTable and
		/// matches its keys; if the table is missing it only asserts and does not assign
		/// ref_r_table or ref_r_key.
		/// </summary>
		internal void Update_R_Table(SortedList<string, TableDef> Tables)
		{
			Update_F_KeyRef();

			int idx = Tables.IndexOfKey(this.RefTable);
			if (idx >= 0)
			{
				ref_r_table = Tables.Values[idx];
				Update_R_KeyRef();
			}
			else
            {
				Trace.Assert(false, "ConstraintDef.Update_R_Table: RefTable " + this.RefTable + " not found !");
			}
		}

		/// <summary>
		/// Takes every key of the own table whose column string starts with the foreign key's,
		/// ignoring case; exact matches go to the front, so for 'a,b' a key 'a,b' precedes 'a,b,c'.
		/// </summary>
		private void Update_F_KeyRef()
		{
			int len = foreignKey.Columns_Str.Length;
			this.ref_f_key = new List<KeyDef>(tabdef.Keys.Length);
			foreach (KeyDef k in tabdef.Keys)
			{
				if ((len <= k.Columns_Str.Length) &&
					(String.Compare(foreignKey.Columns_Str, 0, k.Columns_Str, 0, len, true) == 0))
				{
					if (len == k.Columns_Str.Length)
                    {
						this.ref_f_key.Insert(0, k);
					}
                    else
                    {
						this.ref_f_key.Add(k);
					}
				}
			}
			ref_f_key.TrimExcess();
			if (ref_f_key.Count == 0)
            {
				Trace.Assert(false, "Kein FrgnKey für FKey " + tabdef.Name);
			}
		}

		/// <summary>
		/// Same prefix matching on the referenced table; several candidates are only traced.
		/// </summary>
		private void Update_R_KeyRef()
		{
			int len = referenceKey.Columns_Str.Length;
			this.ref_r_key = new List<KeyDef>(ref_r_table.Keys.Length);
			foreach (KeyDef k in ref_r_table.Keys)
			{
				if ((len <= k.Columns_Str.Length) &&
					(String.Compare(referenceKey.Columns_Str, 0, k.Columns_Str, 0, len, true) == 0))
				{
					if (len == k.Columns_Str.Length)
					{
						this.ref_r_key.Insert(0, k);
					}
					else
					{
						this.ref_r_key.Add(k);
					}
				}
			}
			ref_r_key.TrimExcess();
			int key_cnt = this.ref_r_key.Count;
			if (key_cnt == 0)
			{
				Trace.Assert(false, "Kein RefKey für FKey " + tabdef.Name);
			}
			else if (key_cnt > 1)
			{
				Trace.WriteLine(tabdef.Name + ": " + key_cnt.ToString(), "FKEYCNT_R: ");
			}
		}

		/// <summary>
		/// Reads the action at sl[i]; SET advances to NULL or DEFAULT, and NO skips the next token,
		/// leaving Upd_Del unchanged.
		/// </summary>
		private static void Restriction_Extractor(string[] sl, ref int i, ref Integrity Upd_Del)
        {
			switch (sl[i].ToUpper())
			{
				case "CASCADE":
					Upd_Del = Integrity.Cascade;
					break;
				case "RESTRICT":
					Upd_Del = Integrity.Restrict;
					break;
				case "SET":
					++i;
					switch (sl[i].ToUpper())
					{
						case "NULL":
							Upd_Del = Integrity.SetNull;
							break;
						case "DEFAULT":
							Upd_Del = Integrity.SetDefault;
							break;
						default:
							throw (new Exception("Unbekanntes Token (#1): " + sl[i]));
					}
					break;
				case "NO":
					++i;
					break;
				default:
					throw (new Exception("Unbekanntes Token (#2): " + sl[i]));
			}
		}
		private static String Restriction_Assembler(Integrity Upd_Del)
        {
			if (Upd_Del == Integrity.Cascade)
            {
				return "CASCADE";
			}
			if (Upd_Del == Integrity.Restrict)
            {
				return "RESTRICT";
			}
			if (Upd_Del == Integrity.SetDefault)
            {
				return "SET DEFAULT";
			}
			if (Upd_Del == Integrity.SetNull)
            {
				return "SET NULL";
			}
			return "NO ACTION";
		}
		public string Add_Script(ref List<String> ConstraintNames)
		{
			sb.Length = 0;
			sb.Append("  ADD CONSTRAINT ");
			if (this.Name != "")
			{
				string cn = this.Name;
				// A name already in the list is replaced by table name, _ibfk_ and the smallest
				// free number from 1, e.g. orders_ibfk_2 when orders_ibfk_1 is taken; the chosen
				// name is recorded.
				if (ConstraintNames.Contains(cn) == true)
				{
					string prefix = tabdef.Name + "_ibfk_";
					int ibfk = 0;
					do
					{
						++ibfk;
						cn = prefix + ibfk;
					} while (ConstraintNames.Contains(cn) == true);
				}
				sb.Append(" `" + cn + '`');
				ConstraintNames.Add(cn);
			}
			sb.Append(" FOREIGN KEY");
			sb.Append(" (");
			foreach (string s in foreignKey.Columns)
			{
				sb.Append('`' + s + "`,");
			}
			// Overwrites the last column's trailing comma with the closing parenthesis.
			sb[sb.Length - 1] = ')';
			sb.Append(" REFERENCES `" + RefTable + "` (");
			foreach (string s in referenceKey.Columns)
			{
				sb.Append('`' + s + "`,");
			}
			sb[sb.Length - 1] = ')';

			if (Delete != Integrity.None)
			{
				sb.Append(" ON DELETE " + Restriction_Assembler(Delete));
			}
			if (Update != Integrity.None)
			{
				sb.Append(" ON UPDATE " + Restriction_Assembler(Update));
			}

			return (sb.Append(",\r\n").ToString());
		}

		public string Drop_Script()
		{
			return ((Tag == StatusTag.Modify ? "  /* M */ " : "  ") + "DROP FOREIGN KEY `" + this.Name + "`,\r\n");
		}


		public string ForKeyName
		{
			get { return (foreignKey.Name); }
		}
		public string RefTable
		{
			get { return (referenceKey.Name); }
		}
		public string RefColumns_Str
		{
			get { return (referenceKey.Columns_Str); }
		}
		public string[] ForKeyColumns
		{
			get { return (foreignKey.Columns); }
		}
		public string[] RefColumns
		{
			get { return (referenceKey.Columns); }
		}
	}
}
