/*
 * Parses one index line of a table definition, such as PRIMARY KEY, UNIQUE KEY, FULLTEXT KEY, KEY
 * or INDEX, into a key type, an optional name and a list of column names, and renders ALTER or
 * CREATE clauses from it. After construction, Update_FieldRef resolves the column names against
 * the owning TableDef's field list. Create_Script, Add_Script and Drop_Script each clear one
 * static StringBuilder shared by all instances; Modify_Script relies on Drop_Script leaving its
 * text in that builder and appends the ADD clause to it.
 */
using System;
using System.Text;

/***************************************
 * History:
 * 04.09.2007 Erste Code-Fassung erstellt
 * 13.09.2007 Umstellung Objektmodell mit Constructors
 * 
 **************************************/

namespace UpdateLibrary
{
    [Serializable]
    public class KeyDef
    {
        [NonSerialized]
        private static StringBuilder sb = new StringBuilder(128);
        [NonSerialized]
        public StatusTag Tag;
        [NonSerialized]
        internal TableDef tabdef;

        /// <summary>
        /// Interne Liste der jeweiligen Referenzen auf das FD-Objekt
        /// Enthält ggf. <code>null</code> Objekte !
        /// </summary>
        [NonSerialized]
        internal FieldDef[] ref_fields;

        /// <summary>
        /// Alternate, Primary, Fulltext, Unique oder Index
        /// </summary>
        public KeyType KeyType;

        public readonly string Name;

        /// <summary>
        /// Enthält die Namen der entsprechenden FieldDefinitions
        /// </summary>
        public readonly string[] Columns;
        public readonly string Columns_Str;

        /// <summary>
        /// Example: "UNIQUE KEY `u` (`a`(10),`b`)" gives KeyType Unique, a name cleaned from `u`,
        /// and two columns cleaned from `a` and `b`, with the length (10) dropped.
        /// </summary>
        public KeyDef(TableDef table_def, string definition)
        {
            tabdef = table_def;
            string s = definition.Trim();

            int p;
            // Only the first three letters pick the type; the Remove calls then cut the full word:
            // PRIMARY is 7 characters, UNIQUE 6 and FULLTEXT 8.
            string t = s.Substring(0, 3).ToUpper(), buf;
            switch (t)
            {
                case "PRI":
                    KeyType = KeyType.Primary;
                    s = s.Remove(0, 7).TrimStart();
                    break;
                case "UNI":
                    KeyType = KeyType.Unique;
                    s = s.Remove(0, 6).TrimStart();
                    break;
                case "FUL":
                    KeyType = KeyType.Fulltext;
                    s = s.Remove(0, 8).TrimStart();
                    break;
            }

            // Die Wörter KEY und INDEX sind austauschbar, jedoch bildet INDEX das Optische ab
            if (s.IndexOf("KEY") == 0)
            {
                // The KEY or INDEX word only sets the type when no prefix above has set it, so
                // PRIMARY KEY stays Primary.
                if (KeyType == KeyType.Unknown)
                    KeyType = KeyType.Alternate;    // default für KEY

                // die 3 Zeichen abschneiden ....
                s = s.Remove(0, 3).TrimStart();
            }
            else if (s.IndexOf("INDEX") == 0)
            {
                if (KeyType == KeyType.Unknown)
                    KeyType = KeyType.Index;        // default für INDEX

                // ... und die 5 Zeichen, da länger
                s = s.Remove(0, 5).TrimStart();
            }

            // The column list must be in brackets; text before the first '(' is taken as the key
            // name, and none gives an empty name.
            p = s.IndexOf('(');
            if (p == -1)
                throw new Exception("KEY error #1.");

            // Namen extrahieren oder null
            if (p > 0)
            {
                Name = Toolz.Cleaner(s.Substring(0, p).Trim());
                s = s.Remove(0, p);
            }
            else
                Name =  "";

            // The column list ends at the bracket that closes the first one; options after it
            // are dropped.
            int depth = 0;
            for (p = 0; p < s.Length; p++)
                if (s[p] == '(') depth++;
                else if (s[p] == ')' && --depth == 0) break;
            if (p == s.Length)
                throw new Exception("KEY error #2.");

            // Keeps only the text between the outer brackets, e.g. "(`c`(10),`d`) USING BTREE"
            // becomes "`c`(10),`d`".
            s = s.Substring(1, p - 1);

            // Spalten extrahieren
            string[] Cols = new string[64];
            // Columns are collected into a 64-slot buffer and then copied into an array of the
            // exact count.
            int i = 0;
            do
            {
                // Splits on every comma, so each column item may contain brackets only for a
                // length without commas.
                p = s.IndexOf(',');
                if (p > -1)
                {
                    buf = s.Substring(0, p);
                    s = s.Remove(0, p + 1);
                }
                else
                    buf = s;

                // A column length such as "(10)" is not part of the name.
                Cols[i] = Toolz.Cleaner(buf.Split('(')[0].Trim());
                i++;

            } while (p > -1);

            Columns = new string[i];
            Array.Copy(Cols, Columns, i);

            Columns_Str = "";
            // Columns_Str is each column followed by a dot, e.g. "a.b." for columns a and b.
            foreach (string Col in Columns)
                Columns_Str += Col + '.';
        }

        /// <summary>
        /// Prüft, ob für alle "Columns" ein entsprechendes FieldDef existiert
        /// und baut das Referenz-Array
        /// </summary>
        internal void Update_FieldRef()
        {
            // Found fields are packed to the front; a column with no field triggers a trace
            // assertion and leaves a null slot at the end.
            ref_fields = new FieldDef[Columns.Length];

            int c = 0, idx;
            foreach (string Col in Columns)
            {
                // Lookup goes by the exact column name as stored in Columns, as the key of the
                // table's sorted field list.
                idx = tabdef.sl_fielddef.IndexOfKey(Col);
                if (idx > -1)
                {
                    ref_fields[c] = tabdef.sl_fielddef.Values[idx];
                    c++;
                }
                else
                    System.Diagnostics.Trace.Assert(false, "KeyDef.Update_FieldRef: RefField " + Col + " not found !");
            }

            return;
        }

        private string Gen_Script()
        {
            // Index and Alternate keys both come out as plain KEY.
            if (KeyType == KeyType.Primary)
                sb.Append("PRIMARY ");
            else if (KeyType == KeyType.Unique)
                sb.Append("UNIQUE ");
            else if (KeyType == KeyType.Fulltext)
                sb.Append("FULLTEXT ");
            sb.Append("KEY ");

            if (Name != "")
                sb.Append('`').Append(Name).Append("` ");

            sb.Append('(');
            foreach (string Col in Columns)
                sb.Append('`').Append(Col).Append("`,");

            // Replaces the comma after the last column with the closing bracket: `a`,`b`, becomes
            // `a`,`b`).
            sb[sb.Length - 1] = ')';
            sb.Append(",\r\n");
            return sb.ToString();
        }

        public string Create_Script()
        {
            sb.Length = 0;
            sb.Append("  ");
            return Gen_Script();
        }

        public string Add_Script()
        {
            sb.Length = 0;
            sb.Append("  ADD ");
            return Gen_Script();
        }

        public string Drop_Script()
        {
            sb.Length = 0;

            if (Tag == StatusTag.Modify)
                sb.Append("  /* M */ DROP ");
            else
                sb.Append("  DROP ");

            // A primary key is dropped as DROP PRIMARY KEY; other types are dropped as DROP KEY
            // with their name.
            if (KeyType == KeyType.Primary)
                sb.Append("PRIMARY ");

            sb.Append("KEY");

            if (Name != "")
                sb.Append(" `").Append(Name).Append('`');

            sb.Append(",\r\n");
            return sb.ToString();
        }

        public string Modify_Script()
        {
            // The return value is not used: the DROP clause stays in the shared builder and the
            // ADD clause is appended to it, so the result holds both.
            Drop_Script();

            sb.Append("  ADD ");
            return Gen_Script();
        }
    }
}
