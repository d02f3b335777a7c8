/*
 * Parses one table column definition, given as whitespace-split tokens, into flags and strings,
 * and renders it back as a column clause for CREATE TABLE or an ALTER TABLE ADD, MODIFY, CHANGE or
 * DROP COLUMN clause. The constructor reads the name, then the type, then the attribute keywords
 * in any order, and throws on a keyword it does not know. Each script method clears one static
 * StringBuilder shared by all instances, writes its own prefix and lets Gen_Script append the
 * attributes in a fixed order. Every clause ends with a comma and a line break, so clauses can be
 * concatenated into one statement.
 */
using System;
using System.Text;

using DatabaseLibrary;
using FenvitoAutoupdate;

/***********************************************************
 * Repräsentiert genau einen Spaltendefinition einer Tabelle
 * 
 * History:
 * 04.09.2007 Erste Code-Fassung erstellt
 * 13.09.2007 Umstellung Objektmodell mit Constructors
 * 03.10.2007 Charset, Collation
 * 11.08.2009 Charset immer auswerten
 * 
 **********************************************************/

namespace UpdateLibrary
{
    [Serializable]
    public class FieldDef
    {
        [NonSerialized]
        private static StringBuilder sb = new StringBuilder(128);
        [NonSerialized]
        public StatusTag Tag;
        public readonly string Name;
        public string Type, Default = "";
        public bool Not_Null, Auto_Inc, Unsigned, Binary, Zerofill;
        public string Charset = "", Collation = "";
        [NonSerialized]
        public char stat = 'u';
        [NonSerialized]
        public string Old_Name = "";

        /// <summary>
        /// Example: tokens `a`, int(11), NOT, NULL, DEFAULT, '0', give Type int(11), Not_Null true
        /// and Default '0'. Keywords are matched in upper case, but values such as Charset keep the
        /// token's own spelling.
        /// </summary>
        public FieldDef(string[] def)
        {
            int Max = def.Length - 1;
            // Removes the trailing comma of the column line from the last token, so it is not read
            // as part of a keyword or a value.
            def[Max] = def[Max].TrimEnd(',');
            Name = Toolz.Cleaner(def[0]);
            int i = 1;
            // Empty tokens come from repeated spaces; the first non-empty token after the name is
            // taken as the type.
            while (def[i] == "")
                i++;
            Type = def[i++];
            string tok;
            bool not = false;

            for (; i <= Max; i++)
            {
                tok = def[i].ToUpper();
                switch (tok)
                {
                    case "":
                    case "NATIONAL":
                        break;
                    case "UNSIGNED":
                        Unsigned = true;
                        break;
                    case "BINARY":
                        Binary = true;
                        break;
                    case "ZEROFILL":
                        Zerofill = true;
                        break;
                    case "DEFAULT":
                        // DEFAULT takes every remaining token, joined with single spaces, so it
                        // must be the last attribute: DEFAULT, 'a, b' gives Default 'a b'.
                        Default = def[++i];
                        while (i < Max)
                            Default += ' ' + def[++i];
                        break;
                    case "NOT":
                        not = true;
                        break;
                    // NULL only sets Not_Null after an earlier NOT; on its own it changes nothing.
                    case "NULL":
                        if (not)
                            Not_Null = true;
                        break;
                    case "AUTO_INCREMENT":
                        Auto_Inc = true;
                        break;
                    case "CHARACTER":
                        // CHARACTER SET x skips two tokens and stores x; CHARACTER without SET
                        // consumes nothing further.
                        if (def[i + 1].ToUpper() == "SET")
                        {
                            i += 2;
                            Charset = def[i];
                        }
                        break;
                    case "COLLATE":
                        Collation = def[++i];
                        break;
                    default:
                        throw new Exception("FIELD error #1. [Token:" + tok + ']');
                }
            }

            // The loop must end just past the last token; a consumed value that moved the index
            // beyond that end ends in this error.
            if (i != Max + 1)
                throw new Exception("FIELD error #2.");
        }

        /// <summary>
        /// Continues the builder that the calling script method has already filled with prefix,
        /// name and type. The order is UNSIGNED, BINARY, ZEROFILL, charset, collation, NOT NULL,
        /// DEFAULT, AUTO_INCREMENT.
        /// </summary>
        private string Gen_Script()
        {
            if (Unsigned)
                sb.Append(" UNSIGNED");
            if (Binary)
                sb.Append(" BINARY");
            if (Zerofill)
                sb.Append(" ZEROFILL");
            if (Charset != "")
                sb.Append(" CHARACTER SET ").Append(Charset);
            if (Collation != "")
                sb.Append(" COLLATE ").Append(Collation);
            if (Not_Null)
                sb.Append(" NOT NULL");
            if (Default != "")
                sb.Append(" DEFAULT ").Append(Default);
            if (Auto_Inc)
                sb.Append(" AUTO_INCREMENT");

            return sb.Append(",\r\n").ToString();
        }

        public string Create_Script()
        {
            sb.Length = 0;
            sb.Append("  `").Append(Name).Append("` ").Append(Type);
            return Gen_Script();
        }

        public string Add_Script()
        {
            sb.Length = 0;
            sb.Append("  ADD COLUMN `").Append(Name).Append("` ").Append(Type);
            return Gen_Script();
        }

        public string Modify_Script()
        {
            sb.Length = 0;
            sb.Append("  MODIFY COLUMN `").Append(Name).Append("` ").Append(Type);
            return Gen_Script();
        }

        public string Rename_Script()
        {
            sb.Length = 0;
            // Returns an empty string when the column keeps its name, so only renamed columns
            // produce a CHANGE COLUMN clause.
            if (Old_Name == Name)
                return "";
            sb.Append("  CHANGE COLUMN `").Append(Old_Name).Append("` `").Append(Name).Append("` ").Append(Type);
            return Gen_Script();
        }

        public string Drop_Script()
        {
            return "  DROP COLUMN `" + Name + "`,\r\n";
        }
    }
}
