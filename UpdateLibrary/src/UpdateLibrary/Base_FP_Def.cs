/*
 * Holds a stored procedure or function definition read from MySQL and turns it back into CREATE or
 * DROP scripts. The constructor runs SHOW CREATE for the given object type and name and takes the
 * third column of the single returned row, which holds the statement text. It passes that text to
 * the virtual Build, which subclasses override to fill the public fields and return the object
 * name. Gen_Script assembles those fields into a script for subclasses, and Drop_Script picks
 * PROCEDURE or FUNCTION by the runtime type. All instances share one static StringBuilder, which
 * each script method clears before use.
 */
using System;
using System.Collections;
using System.IO;

using DatabaseLibrary;

namespace UpdateLibrary
{
    [Serializable]
    public class Base_FP_Def
    {
        /// <summary>
        /// Shared by every instance and both script methods; each call resets Length to 0 and
        /// returns a new string, so a result stays valid after the next call.
        /// </summary>
        [NonSerialized]
        protected static System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
        [NonSerialized]
        public StatusTag Tag;
        protected string name = "";
        public string result = "";
        public string language = "";
        public string characteristic = "";
        public string definer = "";
        public string security_type = "";
        public string proc_label = "";
        public string definition = "";
        public string comment = "";
        public bool deterministic = false;

        public Base_FP_Def()
        {
        }

        public Base_FP_Def(DB_Connection dbc, string ObjType, string ObjName)
        {
            // Backticks inside the name are doubled so the name stays one quoted identifier, e.g.
            // a`b becomes `a``b`.
            System.Collections.IList row = dbc.getSingleRow_Raw("SHOW CREATE " + ObjType + " `" + (ObjName == null ? null : ObjName.Replace("`", "``")) + "`");

            // The statement column can come back as raw bytes; it is then decoded with the system
            // default encoding before parsing.
            if (row[2] is byte[])
            {
                MemoryStream ms = new MemoryStream((byte[])row[2]);
                StreamReader sr = new StreamReader(ms, System.Text.Encoding.Default);
                name = Build(sr.ReadToEnd());
                sr.Close();
                ms.Close();
            }
            else
                name = Build(row[2].ToString());
        }

        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Interne Routine für inherete Objekte
        /// </summary>
        /// <returns></returns>
        protected virtual string Build(string sql)
        {
            return "";
        }

        /// <summary>
        /// Modus is the leading verb and Header the signature text. For definition "BEGIN\r\nSELECT
        /// 1;\r\nEND" the body becomes "  BEGIN", "   SELECT 1;" and "  END", joined with CRLF and
        /// followed by ';'.
        /// </summary>
        protected string Gen_Script(string Modus, string Header)
        {
            sb.Length = 0;
            sb.Append(Modus);

            if (definer != "")
                sb.AppendFormat(" DEFINER={0}", definer);

            sb.Append(Header);

            if (language != "")
                sb.AppendFormat("  LANGUAGE {0}\r\n", language);
            if (characteristic != "")
                sb.AppendFormat("  {0}\r\n", characteristic);
            if (security_type != "")
                sb.AppendFormat("  SQL SECURITY {0}\r\n", security_type);
            if (comment != "")
                sb.AppendFormat("  COMMENT {0}\r\n", comment);

            // add Procedure label, if present
            if (proc_label != "")
                sb.AppendFormat("  {0}:\r\n", proc_label);

            // add Definition part (last)
            if (definition != "")
            {
                string[] lines = definition.Split('\n');
                string curStr;
                for (int idx = 0; idx < lines.Length; idx++)
                {
                    curStr = lines[idx].TrimEnd('\r');
                    // The comparison is exact, so only lines that are just BEGIN or END get the
                    // two-space indent; indented or longer lines get three spaces.
                    if (curStr == "BEGIN" || curStr == "END")
                        sb.Append("  ").Append(curStr);
                    else
                        sb.Append("   ").Append(curStr);

                    // No line break follows the last line, so a repeated label and the closing ';'
                    // land on that same line.
                    if (idx < lines.Length - 1)
                        sb.Append("\r\n");
                }

                // add label once more if present
                if (proc_label != "")
                    sb.AppendFormat("  {0}", proc_label);
            }

            // add delimiter
            sb.Append(';');
            return sb.ToString();
        }

        public string Drop_Script()
        {
            sb.Length = 0;
            sb.Append("DROP ");

            // The choice rests on the runtime type: any subclass other than ProcedureDef is
            // dropped as a FUNCTION.
            if (this is ProcedureDef)
                sb.Append("PROCEDURE");
            else
                sb.Append("FUNCTION");

            // Unlike the constructor's query, the name is written between backticks as it is.
            sb.AppendFormat(" `{0}`;", name);

            return sb.ToString();
        }

        public void Reset()
        {
            Tag = StatusTag.None;
        }

        public void DelStatus(StatusTag st)
        {
            Tag &= ~st;
        }
    }
}
