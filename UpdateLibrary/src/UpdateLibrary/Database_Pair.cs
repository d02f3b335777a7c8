/*
 * Compares the structure of an old and a new database, pairs their tables, fields, keys,
 * constraints and views, and turns the differences into a staged SQL update script that is then
 * run against the old database. The constructor stores the three connections and the version, and
 * uses Support to work out how many script files the run needs. Scipts_n_Mapping_LoadStream then
 * fills Table_Mapping, Tab_Field_Map, the script fragments and the report texts, either from the
 * update database or from binary cache files in the startup folder. It must run before
 * _tabula_rasa, because the comparison reads these mappings. _tabula_rasa loads both definitions,
 * tags every object through CompareTables and its helpers, and writes the numbered script files;
 * DoUpdateDatabase executes them. The pairing and tagging state lives in tab_pairs, slx_plus and
 * slx_minus and in the Tag fields of the definition objects, and each stage reads what the
 * previous one left there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using DatabaseLibrary;
using WindowsControlLibrary;
using FenvitoAutoupdate;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using WindowsControlLibrary.Mandanten;
using Fenvito.Berichtsgenerator;

namespace UpdateLibrary
{
    /// <summary>
    /// Although the class derives from DatabaseDef, the two definitions it compares are held
    /// separately in dbDefA (old) and dbDefN (new). Most public members read or change state that
    /// earlier calls left behind, so one instance serves a whole update run.
    /// </summary>
    public class Database_Pair : DatabaseDef
    {
        /// <summary>
        /// Cache files are read from and written to the application's startup folder. The trailing
        /// backslash lets a file name be appended directly, as in stream_path + "DBUpdate_2-5-1".
        /// </summary>
        public static String stream_path = Application.StartupPath + @"\";
        /// <summary>
        /// Code page 1252 is used for the generated script files, the forms file and the
        /// foreign-key export, so all text this class writes shares one byte encoding.
        /// </summary>
        public static System.Text.Encoding Encoding = System.Text.Encoding.GetEncoding(1252);

        public static string ext3 = ".bzx";
        public static string ext4 = ".bzx";

        /// <summary>
        /// The formatter in Scipts_n_Mapping_LoadStream gets this binder before reading any cache
        /// stream. Each type named in a stream therefore passes through BindToType.
        /// </summary>
        sealed class UpdateDeserializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Rebinds the comparer type name stored in the cache streams to the generic
                // StringIComparer<string>. Every other type must pass IsAllowedType, or
                // deserialization throws.
                if (assemblyName.EndsWith("PublicKeyToken=c5e8f7887d96a63d") && typeName == "UpdateLibrary.StringIComparer")
                {
                    System.Diagnostics.Trace.WriteLine(assemblyName + " / " + typeName, "DeserlzBind OK");
                    return typeof(StringIComparer<string>);
                }
                System.Diagnostics.Trace.WriteLine(assemblyName + " / " + typeName, "DeserlzBind IGN");
                // The type is resolved from its assembly-qualified name. A name that cannot be
                // resolved gives null and ends in the SerializationException below.
                Type t = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
                if (t == null || !IsAllowedType(t))
                    throw new SerializationException("Unerwarteter Typ im Datenstrom: " + typeName);
                return t;
            }

            /// <summary>
            /// Accepts arrays of allowed types, primitives, string and object, the sorted lists and
            /// comparers listed here, and System.Globalization types from the core library. Generic
            /// arguments are checked recursively.
            /// </summary>
            private static bool IsAllowedType(Type t)
            {
                // An array is judged by its element type. The string[] arrays stored for scripts
                // and report texts pass because string is allowed.
                if (t.IsArray)
                    return IsAllowedType(t.GetElementType());
                if (t.IsPrimitive || t == typeof(string) || t == typeof(object))
                    return true;
                if (t.IsGenericType)
                {
                    Type def = t.GetGenericTypeDefinition();
                    // Generic types must be SortedList<,>, one of its nested types,
                    // StringIComparer<>, or the generic type behind the runtime's default string
                    // comparer. Any other generic definition is refused before its arguments are
                    // checked.
                    if (def != typeof(SortedList<,>) && def.DeclaringType != typeof(SortedList<,>)
                        && def != typeof(StringIComparer<>)
                        && def != Comparer<string>.Default.GetType().GetGenericTypeDefinition())
                        return false;
                    // For example, SortedList<string, SortedList<string, string>> is accepted only
                    // after both string arguments and the inner SortedList<string, string> have
                    // passed the same check.
                    foreach (Type arg in t.GetGenericArguments())
                        if (!IsAllowedType(arg))
                            return false;
                    return true;
                }
                // The non-generic SortedList, its nested types and Comparer are needed for streams
                // written in format 1, which store the maps in the older non-generic form.
                if (t == typeof(SortedList) || t.DeclaringType == typeof(SortedList) || t == typeof(Comparer))
                    return true;
                // Anything else passes only if it lives in System.Globalization inside the core
                // library, such as culture data carried inside a serialized comparer.
                return t.Assembly == typeof(object).Assembly && t.Namespace == "System.Globalization";
            }
        }

        /// <summary>
        /// Group 1 captures "var" or nothing, and group 2 captures a single digit. The trailing
        /// "(\d{1})\)" means "char(12)" does not match at all, because the closing bracket must
        /// follow the first digit.
        /// </summary>
        static System.Text.RegularExpressions.Regex regexSTX = new System.Text.RegularExpressions.Regex(@"^(var|)char\((\d{1})\)");

        public readonly string Version = "";
        public readonly string UpdatePath = "";
        public readonly string UpdateFileName = "";
        /// <summary>
        /// Script lines built by _tabula_rasa, written out in order. A line starting with
        /// "\r\n$DLL_" marks the end of one output file and the start of the next.
        /// </summary>
        private List<string> script = new List<string>();
        /// <summary>
        /// Seven fixed slots, one per Position value 0 to 6, each holding the stored statements for
        /// one section. Append_Script reads them in autopilot mode. A slot stays null when no row
        /// or cached entry supplied it.
        /// </summary>
        private string[] scripts = new string[7];
        /// <summary>
        /// Report definitions as XML text, loaded from the xbr table or the _XBR cache file and
        /// imported by DoUpdateDatabase after a successful update.
        /// </summary>
        public string[] xbrFiles = new string[0];
        /// <summary>
        /// Text read from the _FRM2 cache file. When it is not empty, DoUpdateDatabase writes it
        /// out as one extra script file after the numbered ones.
        /// </summary>
        private string formulare = "";
        /// <summary>
        /// Lines describing duplicate keys and foreign keys, added by CheckDuplicateKeys. Nothing
        /// here clears the list, so repeated calls append to it.
        /// </summary>
        public List<string> aldup = new List<string>(512);
        /// <summary>
        /// Version read from the old database's mandant table by OldDB_LoadStream. It appears only
        /// in the header line of the generated script.
        /// </summary>
        private string version_alt = "";

        /// <summary>
        /// Names of tables that the last generated script touches, used as a set; its values are
        /// only null or "". Update_OldDbStruct re-reads these tables from the live database after
        /// the script has run.
        /// </summary>
        public SortedList<string, object> slx_plus = new SortedList<string, object>(512, new StringIComparer<string>());
        /// <summary>
        /// Names of tables that the last script drops, or renames away from. Update_OldDbStruct
        /// removes them from the old definition.
        /// </summary>
        public SortedList<string, object> slx_minus = new SortedList<string, object>(512, new StringIComparer<string>());
        /// <summary>
        /// Tables that Update_OldDbStruct has re-read or added. Entries are removed again when such
        /// a table is later dropped.
        /// </summary>
        public SortedList<string, object> slx_optimized = new SortedList<string, object>(512, new StringIComparer<string>());
        /// <summary>
        /// Passed to Build to list the tables. MySQL runs the text inside the versioned comment
        /// only from server version 5.0.2 on, so newer servers also return the table type column.
        /// </summary>
        private string _SQL = "SHOW /*!50002 FULL*/ TABLES";
        /// <summary>
        /// Captured when the object is created. DoUpdateDatabase takes ProgressForm.Current again
        /// before using it.
        /// </summary>
        private ProgressForm warte = ProgressForm.Current;
        // Variablen
        private DB_Connection dbc;
        public DB_Connection dbc_neu = null;
        public DB_Connection dbc_alt = null;
        internal DB_Connection dbc_upd;
        public bool AutoCollation;
        private string db_alt;
        private string db_neu;
        public DatabaseDef dbDefN;
        public DatabaseDef dbDefA;
        /// <summary>
        /// One entry per matched table, built by CompareTables. The Add/Drop pair methods resize it
        /// by copying, and the key and constraint passes in _tabula_rasa change the entries' PStat
        /// bits in place.
        /// </summary>
        public Table_Pair[] tab_pairs;
        public View_Pair[] view_pairs;
        public bool bAutopilot = false;
        public readonly string[] tableNames;
        /// <summary>
        /// Number of script files. It is one for the file before any marker plus one for each
        /// active Support position from 1 to 5, so it lies between 1 and 6.
        /// </summary>
        public readonly int max_scripts = 0;
        /// <summary>
        /// The updates row matching Version. Its UpdateID ties together the scripts, table mappings
        /// and report rows.
        /// </summary>
        public FenvitoDataTable zdtUpd;
        /// <summary>
        /// Rows of tabellen_zuo for this update, with an extra client-side Exists column that SaveZ
        /// uses to mark rows to keep.
        /// </summary>
        public FenvitoDataTable zdtTab;
        public FenvitoDataTable zdtScripts;
        /// <summary>
        /// Maps an old table name to its new name. CompareTables searches it by value to find the
        /// old table for a new name.
        /// </summary>
        public SortedList<string, string> Table_Mapping;
        /// <summary>
        /// Maps an old table name to a list of old field name to new field name. Tables without
        /// field mappings have no entry.
        /// </summary>
        public SortedList<string, SortedList<string, string>> Tab_Field_Map;
        /// <summary>
        /// Counts both the embedded newlines and the written lines, so multi-line fragments count
        /// once per line. Generator2 gets this total for its progress display.
        /// </summary>
        public int max_lines = 0; // Maximale Anzahl Zeilen für Updatescript
        /// <summary>
        /// OnProgress raises the event only when the new percentage exceeds this value, so each
        /// percentage step is reported at most once.
        /// </summary>
        internal int last_percent = 0; // Letzter erreichter Fortschritt im Hintergrund
        public int line_count = 0;     // Verarbeitete Zeilen im Hintergrund

        private Support support;
        /// <summary>
        /// Set by _tabula_rasa and read through AllEqual. True means no update script was needed.
        /// </summary>
        private bool bAllEqual = false;
        private bool bLoadStreamA = false;
        private bool bLoadStreamN = false;
        private bool bSaveStreamA = false;
        public bool bSaveStreamN = false;
        /// <summary>
        /// True only after every cache file was read in Scipts_n_Mapping_LoadStream. SaveZ then
        /// skips rewriting the cache, since the cache was the source.
        /// </summary>
        public bool bDeserializeN = false;
        /// <summary>
        /// Incremented by DoProgress for each step that Generator2 reports.
        /// </summary>
        private int line_counter;


        /// <summary>
        /// Leaves support null and every connection unset. Methods that build scripts, compare
        /// definitions or save mappings need the other constructor.
        /// </summary>
        public Database_Pair()
        {
            dbc_neu = null;
            dbc_alt = null;
            dbc_upd = null;
            max_scripts = 0;
            dbc = null;
            bLoadStreamN = false;
            bSaveStreamN = false;
            bLoadStreamA = false;
            bSaveStreamA = false;
        }
        /// <summary>
        /// DBConn1 is the new (reference) database, DBConn2 the old one to be updated, and
        /// DBConn_Upd the database holding scripts and mappings; the last may be null.
        /// </summary>
        public Database_Pair(DB_Connection DBConn1, DB_Connection DBConn2, DB_Connection DBConn_Upd, string Version,
            bool Autopilot, bool LoadStreamN, bool SaveStreamN, bool LoadStreamA, bool SaveStreamA)
        {
            dbc_neu = DBConn1;
            dbc_alt = DBConn2;
            dbc_upd = DBConn_Upd;
            // dbc stays null without an update connection, so SaveZ and the database branch of
            // Scipts_n_Mapping_LoadStream can only work when DBConn_Upd was given.
            if (dbc_upd != null) dbc = dbc_upd;

            this.Version = Version;
            bAutopilot = Autopilot;
            bLoadStreamN = LoadStreamN;
            bSaveStreamN = SaveStreamN;
            bLoadStreamA = LoadStreamA;
            bSaveStreamA = SaveStreamA;

            // For example, Version "2.5.1" gives UpdateFileName "DBUpdate_2-5-1" in the temp
            // folder. The script files later get "_0.sql", "_1.sql" and so on appended.
            UpdateFileName = "DBUpdate_" + FileVersion(Version);
            UpdatePath = Path.GetTempPath() + UpdateFileName;

            // Starts at one, for the file written before the first $DLL_ marker.
            max_scripts = 1;

            String[] _vers = Version.Split('.');
            // This packs the first three version parts into one number. For example, "2.5.1" gives
            // 2*1000000000 + 5*1000000 + 1*1000 = 2005001000. Version must have at least three
            // dot-separated numeric parts, or the indexing and conversion throw.
            long _myFenvito = (Convert.ToInt32(_vers[0]) * 1000000000L) + (Convert.ToInt32(_vers[1]) * 1000000) + (Convert.ToInt32(_vers[2]) * 1000);
            support = new Support(_myFenvito);
            // Positions 1 to 5 are checked, which are the positions where Append_Script can emit a
            // marker. If only positions 2 and 4 are active, for example, max_scripts becomes 3.
            for (int i = 1; i < 6; i++)
            {
                if (support.Aktiv(i)) max_scripts++;
            }
        }

        /// <summary>
        /// Replaces dots with dashes so the version can be part of a file name. "2.5.1" becomes
        /// "2-5-1".
        /// </summary>
        public static string FileVersion(string Version)
        {
            return Version.Replace('.', '-');
        }
        public bool AllEqual
        {
            get
            {
                return bAllEqual;
            }
        }
        /// <summary>
        /// Builds the mappings, script fragments and report list, first from the update database
        /// when a connection exists, then possibly by replacing them from the cache files. When no
        /// cache was used and saving is on, the database data is written to the cache.
        /// </summary>
        public void Scipts_n_Mapping_LoadStream(bool bLoadStream, bool bSaveStream, string version)
        {
            string _db = "";
            ColumnDescriptor[] desc;

            if (dbc_upd != null)
            {
                // Remembers the update connection's current database so the USE at the end can
                // restore it.
                _db = dbc.Database;
                // Single quotes in the version are doubled for the SQL literal.
                zdtUpd = new FenvitoDataTable(dbc, "updates", "SELECT * FROM updates WHERE aVersion='" + Version.Replace("'", "''") + "'", null, new string[] { "UpdateID" });
                if (zdtUpd.RowCount == 0)
                {
                    // Without a matching updates row there is no UpdateID for the scripts,
                    // mappings and report files.
                    throw new Exception("Keine Updateversion gefunden.");
                }
                // Only the script rows of the found update are loaded, and each row's Position
                // selects its slot in scripts.
                zdtScripts = new FenvitoDataTable(dbc, "scripts", "SELECT * FROM scripts WHERE UpdateID=" + zdtUpd.GetString("UpdateID"), null, new string[] { "ScriptID" });
                zdtScripts.First();
                while (!zdtScripts.EOF)
                {
                    // Position is used directly as an index into an array of 7, so it must be
                    // between 0 and 6.
                    scripts[zdtScripts.GetInt32("Position")] = zdtScripts.GetString("Statements");
                    zdtScripts.Next();
                }

                // The Byte column "Exists" exists only on the client side. SaveZ marks rows with
                // it and deletes every row left unmarked.
                desc = new ColumnDescriptor[1];
                desc[0] = new ColumnDescriptor("Exists", "Byte");
                zdtTab = new FenvitoDataTable(dbc, "tabellen_zuo", "SELECT * FROM tabellen_zuo WHERE UpdateID=" + zdtUpd.GetString("UpdateID"), desc, new string[] { "TabelleID" });
                Tab_Field_Map = new SortedList<string, SortedList<string, string>>(zdtTab.RowCount, new StringIComparer<string>());
                Table_Mapping = new SortedList<string, string>(new StringIComparer<string>());
                zdtTab.First();
                while (!zdtTab.EOF)
                {
                    // tn is the old table name and n its new name. An empty new name means the
                    // table is not renamed but may still have field mappings.
                    String tn = zdtTab.GetString("aName"), n;
                    n = zdtTab.GetString("aName_Neu");
                    // Unlike the field map below, a second row with the same old name makes this
                    // Add throw and ends the method.
                    if (n != "") Table_Mapping.Add(tn, n);

                    // Column 0 is read as the row's ID and used as the TabelleID when the field
                    // rows are loaded.
                    int old_tID = zdtTab.GetInt32(0);
                    FenvitoDataTable zdtField = new FenvitoDataTable(dbc, "felder_zuo", "SELECT * FROM felder_zuo WHERE TabelleID=" + old_tID, null, new string[] { "FeldID" });
                    if (zdtField.RowCount > 0)
                    {
                        SortedList<string, string> map_fields = new SortedList<string, string>(zdtField.RowCount, new StringIComparer<string>());
                        zdtField.First();
                        while (!zdtField.EOF)
                        {
                            map_fields.Add(zdtField.GetString("aName"), zdtField.GetString("aName_Neu"));
                            zdtField.Next();
                        }
                        try
                        {
                            // When a table name appears twice in the mapping rows, the first set
                            // of field mappings is kept and later ones are ignored.
                            Tab_Field_Map.Add(tn, map_fields);
                        }
                        catch { }
                    }
                    zdtTab.Next();
                }


            }
            // The cache flags come from the fields set by the constructor. The values passed in as
            // arguments are replaced here before they are used.
            bLoadStream = bLoadStreamN;
            bSaveStream = bSaveStreamN;
            SortedList<string, string> map_tab = null;
            SortedList<string, SortedList<string, string>> map_fld = null;
            if (bLoadStream)
            {
                // Base name of all cache files for this version. The suffixes _TFM, _SCR, _FRM2
                // and _XBR plus Toolz.FileExtension(version) select the individual files.
                string fn = stream_path + "DBUpdate_" + FileVersion(version);
                try
                {
                    // One formatter, with the restricting binder, is used for every stream read
                    // below.
                    IFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new UpdateDeserializationBinder();
                    Dictionary<char, byte> versions = null;
                    char key;
                    // The mapping file holds the table map and then the field map in one payload.
                    // PrepareStream also returns the header's key-to-format bytes in versions.
                    MemoryStream ms = Toolz.PrepareStream(fn + "_TFM" + Toolz.FileExtension(version), out versions);

                    key = 't';
                    // Each stream header carries a per-key format byte. A missing key means an
                    // empty map, 1 means the old non-generic SortedList that is copied into the
                    // generic form, and 2 means the generic list as stored.
                    if (!versions.ContainsKey(key))
                    {
                        map_tab = new SortedList<string, string>(new StringIComparer<string>());
                    }
                    else if (versions[key] < 2)
                    {
                        SortedList map_in = formatter.Deserialize(ms) as SortedList;
                        map_tab = new SortedList<string, string>(map_in.Count, new StringIComparer<string>());
                        foreach (string x in map_in.Keys)
                            map_tab.Add(x, (string)map_in[x]);
                    }
                    else if (versions[key] == 2)
                        map_tab = formatter.Deserialize(ms) as SortedList<string, string>;

                    // The field map is read from the remainder of the first stream.
                    MemoryStream ms2 = Toolz.PrepareStream(ms);
                    key = 'f';
                    if (!versions.ContainsKey(key))
                    {
                        // Without an 'f' entry, the field map starts empty and no table has field
                        // mappings from the cache.
                        map_fld = new SortedList<string, SortedList<string, string>>();
                    }
                    else if (versions[key] < 2)
                    {
                        SortedList map_in = formatter.Deserialize(ms2) as SortedList;
                        map_fld = new SortedList<string, SortedList<string, string>>(map_in.Count, new StringIComparer<string>());
                        foreach (string x in map_in.Keys)
                        {
                            SortedList map = map_in[x] as SortedList;
                            SortedList<string, string> val = new SortedList<string, string>(map.Count);
                            foreach (string y in map.Keys)
                                val.Add(y, (string)map[y]);
                            map_fld.Add(x, val);
                        }

                    }
                    else if (versions[key] == 2)
                        map_fld = formatter.Deserialize(ms2) as SortedList<string, SortedList<string, string>>;

                    ms.Close();
                    ms2.Close();

                    // The versions dictionary is refilled from this file's header, but the script
                    // array is read without checking it.
                    MemoryStream tmpMS = Toolz.Decompress(fn + "_SCR" + Toolz.FileExtension(version), out versions);
                    try
                    {
                        // The cast throws if the stream holds something other than a string array,
                        // and the catch below then treats the whole cache as unusable.
                        scripts = (string[])formatter.Deserialize(tmpMS);
                    }
                    finally
                    {
                        if (tmpMS != null)
                            tmpMS.Dispose();
                    }
                    // The forms file is optional. When it is missing, formulare is cleared, so no
                    // forms file from an earlier load survives.
                    if (File.Exists(fn + "_FRM2" + Toolz.FileExtension(version)))
                    {
                        MemoryStream streamFrm = Toolz.Decompress(fn + "_FRM2" + Toolz.FileExtension(version), out versions);
                        try
                        {
                            key = 'o';
                            // Only format 2 of the forms stream is used; any other format leaves
                            // formulare empty.
                            if (!versions.ContainsKey(key) || versions.ContainsKey(key) && versions[key] != 2)
                                formulare = "";
                            else
                                formulare = System.Text.Encoding.Default.GetString(streamFrm.ToArray());
                        }
                        finally
                        {
                            if (streamFrm != null)
                                streamFrm.Dispose();
                        }
                    }
                    else
                        formulare = "";

                    // Report templates are also optional, and a missing file gives an empty list
                    // rather than an error.
                    if (File.Exists(fn + "_XBR" + Toolz.FileExtension(version)))
                    {
                        MemoryStream streamXbr = Toolz.Decompress(fn + "_XBR" + Toolz.FileExtension(version), out versions);
                        try
                        {
                            key = 'b';
                            // Format 1, or no format byte, is read. Any other format gives an
                            // empty report list.
                            if (!versions.ContainsKey(key) || (versions.ContainsKey(key) && versions[key] == 1))
                                xbrFiles = (string[])formatter.Deserialize(streamXbr);
                            else // Version wird noch nicht unterstützt, neuere Fenvito-Client erforderlich bzw. updaten
                                xbrFiles = new string[0];
                        }
                        finally
                        {
                            if (streamXbr != null)
                                streamXbr.Dispose();
                        }
                    }
                    else
                        xbrFiles = new string[0];

                    // Reached only when every read above succeeded. Any exception skips it and
                    // leaves the database data in place.
                    bDeserializeN = true;
                }
                catch (Exception ex)
                {
                    // A read failure is reported to the user and not rethrown. The method goes on
                    // as if no cache existed, which can lead to writing a new cache below.
                    MessageBox.Show(ex.Message);
                    bDeserializeN = false;
                }
                // The mappings loaded from the database are replaced only when the whole cache
                // file set was read without an exception.
                if (bDeserializeN)
                {
                    Table_Mapping = map_tab;
                    Tab_Field_Map = map_fld;
                }
            }

            if (!bDeserializeN)
            {
                // Without a usable cache, mappings, scripts and report files taken from the update
                // database are written to the cache. This needs zdtUpd, so dbc_upd must have been
                // set.
                if (bSaveStream)
                {
                    Mapping_SaveStream(stream_path, version);
                    Script_SaveStream(stream_path, version);
                    // Report texts come from the update database's xbr rows of this update. The
                    // array is sized from the row count and filled in row order.
                    FenvitoDataTable zdt = new FenvitoDataTable(dbc_upd, "xbr", "SELECT * FROM xbr WHERE UpdateID=" + zdtUpd.GetString("UpdateID"), null, new string[] { "XBRID" });
                    xbrFiles = new string[zdt.RowCount];
                    zdt.First();
                    int zdtpos = 0;
                    while (!zdt.EOF)
                    {
                        xbrFiles[zdtpos] = zdt.GetString("XML");
                        zdt.Next();
                        zdtpos++;
                    }
                    XBR_SaveStream(stream_path, version);
                }
            }

            // Restores the default database that was selected on the update connection before this
            // method ran.
            if (dbc_upd != null)
                dbc.nonquery("USE " + _db);
        }

        /// <summary>
        /// Writes Table_Mapping and Tab_Field_Map into the _TFM cache file. The header is built in
        /// its own stream, and its bytes are handed with the payload to Toolz.Compress.
        /// </summary>
        private void Mapping_SaveStream(string stream_path, string version)
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                // The header written here is what PrepareStream and Decompress read back as the
                // versions dictionary when the cache is loaded.
                Toolz.WriteMagicHeader(ref ms);
                ms.WriteByte((byte)'t');// Tabellen
                ms.WriteByte(2);        // 1 = Serialisierung als SortedList, 2 = Serialisierung als SortedList<...>
                ms.WriteByte((byte)'f');// Felder
                ms.WriteByte(2);        // 1 = Serialisierung als SortedList, 2 = Serialisierung als SortedList<...>
                Toolz.WriteHeaderSize(ref ms);
                byte[] versions = ms.ToArray();

                // A fresh stream holds only the serialized data. The two maps are written back to
                // back in the order the loader reads them, table map first.
                ms = new MemoryStream();
                IFormatter formatter = new BinaryFormatter();
                {
                    formatter.Serialize(ms, Table_Mapping);
                    formatter.Serialize(ms, Tab_Field_Map);
                }
                Toolz.Compress(ms, versions, stream_path + "DBUpdate_" + FileVersion(version) + "_TFM" + Toolz.FileExtension(version));
                ms.Close();

            }
            catch (Exception ex)
            {
                // Errors are shown and not rethrown. The caller continues even if no cache file
                // was written.
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Stores the scripts array under header key 's' with format 1 in the _SCR file. The loader
        /// reads this file without checking the key.
        /// </summary>
        private void Script_SaveStream(string stream_path, string version)
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                Toolz.WriteMagicHeader(ref ms);
                ms.WriteByte((byte)'s');// Script
                ms.WriteByte(1);
                Toolz.WriteHeaderSize(ref ms);
                byte[] versions = ms.ToArray();

                ms = new MemoryStream();
                IFormatter formatter = new BinaryFormatter();
                // The whole array of seven slots is serialized, including empty ones, so slot
                // positions survive the round trip.
                formatter.Serialize(ms, scripts);
                Toolz.Compress(ms, versions, stream_path + "DBUpdate_" + FileVersion(version) + "_SCR" + Toolz.FileExtension(version));
                ms.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Writes the report texts under key 'b' with format 1, the only format the loader reads.
        /// </summary>
        private void XBR_SaveStream(string stream_path, string version)
        {
            string fn = "DBUpdate_" + FileVersion(version) + "_XBR" + Toolz.FileExtension(version);
            string path = stream_path + fn;
            if (xbrFiles.Length == 0)
            {
                // An empty report list writes no file. An existing file is deleted only if the
                // user agrees.
                if (File.Exists(path) && MessageBox.Show("Für diese Version sind keine XBR-Dateien mehr auf den Server gespeichert.\r\nMöchten sie die Datei '" + fn + "' löschen?",
                     "XBR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    File.Delete(path);
                return;
            }
            try
            {
                // The header is built first, as in the other save methods, and then the payload is
                // built in a new stream.
                MemoryStream ms = new MemoryStream();
                Toolz.WriteMagicHeader(ref ms);
                ms.WriteByte((byte)'b');
                ms.WriteByte(1);
                Toolz.WriteHeaderSize(ref ms);
                byte[] versions = ms.ToArray();
                ms = new MemoryStream();
                IFormatter formatter = new BinaryFormatter();

                formatter.Serialize(ms, xbrFiles);
                Toolz.Compress(ms, versions, path);
                ms.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }
        /// <summary>
        /// Writes a text report of the new definition's foreign keys, grouped by referenced table
        /// and columns. For example, a constraint on orders(customer_id) that references
        /// customers(id) is listed under "customers (id):" with a line "orders  customer_id".
        /// </summary>
        public void ExportForeignKeys(string filename)
        {
            SortedList<string, SortedList<string, List<string>>> fks = new SortedList<string, SortedList<string, List<string>>>(150, new StringIComparer<string>());
            foreach (TableDef td in dbDefN.tblDef)
            {
                foreach (ConstraintDef cd in td.Constraints)
                {
                    string refKey = "";
                    // Joins the referenced columns with commas, so columns a and b give "a,b", and
                    // the group key becomes "table (a,b)".
                    foreach (string s in cd.RefColumns)
                    {
                        if (refKey == "")
                            refKey = s;
                        else
                            refKey = refKey + ',' + s;
                    }
                    refKey = cd.RefTable + " (" + refKey + ')';
                    if (fks.ContainsKey(refKey))
                    {
                        SortedList<string, List<string>> tableFKs = fks[refKey];
                        List<string> curFks;
                        if (tableFKs.ContainsKey(td.Name))
                            curFks = tableFKs[td.Name];
                        else
                        {
                            curFks = new List<string>(5);
                            tableFKs.Add(td.Name, curFks);
                        }
                        string fk;
                        // A single column is written bare, while several columns are wrapped in
                        // parentheses, as in "(a,b)".
                        if (cd.ForKeyColumns.Length == 1)
                            fk = cd.ForKeyColumns[0];
                        else
                        {
                            fk = "(";
                            foreach (string s in cd.ForKeyColumns)
                            {
                                if (fk == "(")
                                    fk = fk + s;
                                else
                                    fk = fk + ',' + s;
                            }
                            fk = fk + ')';
                        }
                        curFks.Add(fk);
                    }
                    else
                    {
                        // The first constraint for a referenced key creates both the inner table
                        // list and its first entry. The branch above extends them for later
                        // constraints.
                        List<string> curFks = new List<string>(5);
                        curFks.Add(cd.ForKeyColumns.Length == 1 ? cd.ForKeyColumns[0] : "(" + string.Join(",", cd.ForKeyColumns) + ')');
                        SortedList<string, List<string>> tableFKs = new SortedList<string, List<string>>(16, new StringIComparer<string>());
                        tableFKs.Add(td.Name, curFks);
                        fks.Add(refKey, tableFKs);
                    }
                }
            }
            StreamWriter sw = null;
            try
            {
                // Overwrites any existing file. If it cannot be opened, the user is told and
                // nothing is written.
                sw = new StreamWriter(filename, false, Database_Pair.Encoding, 1024);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Die Datei '" + filename + "' kann nicht zum Schreiben geöffnet werden.\r(" + ex.Message + ')');
                return;
            }
            try
            {
                // Groups come out sorted by referenced key, and tables within a group sorted by
                // name, because both lists are SortedLists.
                foreach (KeyValuePair<string, SortedList<string, List<string>>> kv in fks)
                {
                    string s = kv.Key.ToString() + ':';
                    sw.WriteLine(s);
                    foreach (KeyValuePair<string, List<string>> kv2 in kv.Value)
                    {
                        // n holds the width of the "table  " prefix of the first entry, so later
                        // entries of the same table line up under it. For "orders" the prefix
                        // "orders  " is 8 characters, and a second entry "x" is padded to 9
                        // characters.
                        int n = 0;
                        foreach (String ss in kv2.Value)
                        {
                            if (n == 0)
                            {
                                s = kv2.Key.ToString() + "  ";
                                n = s.Length;
                                s += ss;
                                sw.WriteLine("\t\t" + s.PadLeft(s.Length, ' '));
                            }
                            else
                            {
                                s = ss;
                                sw.WriteLine("\t\t" + s.PadLeft(n + s.Length, ' '));
                            }
                        }
                    }
                    sw.WriteLine();
                }
            }
            finally
            {
                // The writer is closed even if writing throws. The exception itself still
                // propagates to the caller.
                sw.Close();
            }
        }

        /// <summary>
        /// Saves the mapping edits back into the update database. It updates script rows, creates
        /// or changes table and field mapping rows, marks every kept row and deletes unmarked ones.
        /// It needs zdtUpd, zdtTab and zdtScripts from Scipts_n_Mapping_LoadStream and tab_pairs
        /// from a comparison.
        /// </summary>
        public void SaveZ(string Version)
        {
            string _db = dbc.Database;
            try
            {
                try
                {
                    // Script edits are saved first and do not depend on the table pairs.
                    zdtScripts.Update();
                    // Ordinals are looked up once and reused for each new row.
                    int pos_id = zdtTab.GetOrdinal("UpdateID");
                    int pos_name = zdtTab.GetOrdinal("aName");
                    int pos_name1 = zdtTab.GetOrdinal("aName_Neu");
                    foreach (Table_Pair tab in tab_pairs)
                    {
                        // The old table name is the key of both Table_Mapping and the tabellen_zuo
                        // rows.
                        string n = tab.A.Name;
                        int idx = Table_Mapping.IndexOfKey(n);
                        // A table keeps its mapping row while it has a rename or any field
                        // mapping. Field mappings it no longer has are deleted, and so is the row
                        // if it has no rename either.
                        if (idx > -1 || tab.A.Field_Mapping.Count > 0)
                        {
                            // LocateEx moves the cursor onto the matching row. When there is no
                            // such row, a new row is added and becomes current.
                            if (!zdtTab.LocateEx("aName", n))
                            {
                                zdtTab.AddRow();
                                zdtTab[pos_name] = n;
                                zdtTab[pos_name1] = idx == -1 ? "" : Table_Mapping[n];
                                zdtTab[pos_id] = zdtUpd.GetInt32("UpdateID");
                            }
                            else
                            {
                                if (zdtTab.GetString(pos_name) != n)
                                    zdtTab[pos_name] = n;
                                string newName = idx == -1 ? "" : Table_Mapping[n];
                                if (zdtTab.GetString(pos_name1) != newName)
                                    zdtTab[pos_name1] = newName;
                            }
                            // Setting the client column keeps this row out of the backward delete
                            // sweep that follows the loop.
                            zdtTab["Exists"] = 1;

                            if (tab.A.Field_Mapping.Count != 0)
                            {
                                // A new row is saved first so that column 0 holds the ID that the
                                // field rows reference.
                                if (zdtTab.IsNew())
                                    zdtTab.Update();
                                // Column 0 is the table row's ID. Reading it after the possible
                                // Update gives the stored ID of a new row.
                                int id = zdtTab.GetInt32(0);
                                ColumnDescriptor[] desc = new ColumnDescriptor[1];
                                desc[0] = new ColumnDescriptor("Exists", "Byte");
                                // Field rows get their own Exists column, so unmarked field
                                // mappings can be removed the same way as table rows.
                                FenvitoDataTable zdtField = new FenvitoDataTable(dbc, "felder_zuo", "SELECT * FROM felder_zuo WHERE TabelleID=" + id, desc, new string[] { "FeldID" });
                                foreach (string fs in tab.A.Field_Mapping.Keys)
                                {
                                    if (!zdtField.LocateEx("aName", fs))
                                    {
                                        zdtField.AddRow();
                                        zdtField["TabelleID"] = id;
                                        zdtField["aName"] = fs;
                                        zdtField["aName_Neu"] = tab.A.Field_Mapping[fs];
                                    }
                                    else
                                    {
                                        if (zdtField.GetString("aName") != fs)
                                            zdtField["aName"] = fs;
                                        string _fsn = tab.A.Field_Mapping[fs].ToString();
                                        if (zdtField.GetString("aName_Neu") != _fsn)
                                            zdtField["aName_Neu"] = _fsn;
                                    }
                                    zdtField["Exists"] = 1;
                                }
                                zdtField.Last();
                                // Walks from the last row backwards, deleting every row whose
                                // client-side Exists column was not set during this pass. What
                                // remains is exactly the mappings that are still current.
                                while (!zdtField.BOF)
                                {
                                    if (zdtField.GetValue("Exists") == null)
                                        zdtField.DeleteRow();
                                    else zdtField.Prior();
                                }
                                if (zdtField.IsTableModified())
                                    zdtField.Update();
                            }
                            else if (!zdtTab.IsNew())
                                dbc.nonquery("DELETE FROM felder_zuo WHERE TabelleID=@p0", new Parameter("p0", zdtTab.GetInt32(0)));
                        }
                        else if (zdtTab.LocateEx("aName", n))
                        {
                            dbc.nonquery("DELETE FROM felder_zuo WHERE TabelleID=" + zdtTab.GetString("TabelleID"));
                            if (zdtTab.GetString("aName_Neu") == "")
                            {
                                zdtTab.DeleteRow();
                            }
                        }
                    }
                    zdtTab.Last();
                    // Same backward sweep for tables. Rows not marked Exists above have neither a
                    // table rename nor a field mapping any more.
                    while (!zdtTab.BOF)
                    {
                        if (zdtTab.GetValue("Exists") == null)
                            zdtTab.DeleteRow();
                        else zdtTab.Prior();
                    }
                    if (zdtTab.IsTableModified())
                        zdtTab.Update();

                    // The cache is rewritten only when it was not the source of this run and
                    // saving is enabled.
                    if (!bDeserializeN && bSaveStreamN)
                    {
                        // The new definition and all cache files are written together, so the
                        // cache matches what was just saved.
                        dbDefN.SaveStream(stream_path, Version, 'N');
                        Mapping_SaveStream(stream_path, Version);
                        Script_SaveStream(stream_path, Version);
                        XBR_SaveStream(stream_path, Version);
                    }
                }
                catch (Exception ex)
                {
                    // Any error inside the save is shown and swallowed. The finally block still
                    // restores the connection's database.
                    MessageBox.Show(ex.Message, "Fehler");
                }
            }
            finally
            {
                // Switches the connection back to the database that was active before the mapping
                // tables were used.
                if (dbc.State == System.Data.ConnectionState.Open)
                    dbc.nonquery("USE " + _db);
            }
        }
        public void Optimize()
        {
        }

        /// <summary>
        /// Raised with a null sender. A null EventArgs means "one step done", and a non-null one
        /// asks the handler to hide the progress form.
        /// </summary>
        public event EventHandler Progress;
        internal void OnProgress(EventArgs e)
        {
            // Nothing happens without subscribers, including the hide request.
            if (Progress == null) return;
            // A non-null argument is passed straight through; DoProgress treats it as the signal
            // to hide the progress form.
            if (e != null)
            {
                Progress(null, e);
                return;
            }
            // With no line total yet there is no percentage to compute.
            if (max_lines == 0) return;
            // Progress is an integer percentage. For example, 250 of 1000 lines gives 25. The
            // event fires only when the value rises and stays at or below 100.
            int pct = line_count * 100 / max_lines;
            if (pct > last_percent && pct <= 100)
            {
                last_percent = pct;
                Progress(null, e);
            }
        }

        /// <summary>
        /// Returns true when both structures are already equal and no script is needed. It returns
        /// false when a script was written or the new version came back empty. Errors are logged,
        /// the progress form is hidden, and the exception is rethrown.
        /// </summary>
        public bool tabula_rasa(bool bFirstRun)
        {
            try
            {
                return _tabula_rasa(bFirstRun);
            }
            catch (Exception ex)
            {
                ProgressForm.Current.Hide();
                Trace.WriteLine(ex.Message, "tabula_rasa #1");
                // Hides the progress form through DoProgress before the exception propagates.
                if (bFirstRun) OnProgress(new EventArgs());
                throw ex;
            }
        }

        /// <summary>
        /// Reads the old version from the mandant table, then loads the old definition from cache
        /// or builds it from the live database. It resolves constraint references and can store the
        /// built definition. Returns the version string it used.
        /// </summary>
        public string OldDB_LoadStream(bool bLoadStream, bool bSaveStream)
        {
            string version = "";
            bool bDeserialize = false;
            ProgressForm warte = ProgressForm.Current;
            warte.label3.Text = "Tabellen analysiert";
            // Progress2 is static, so the handler is removed again both on cancel and at the
            // normal end.
            DatabaseDef.Progress2 += new EventHandler(Database_Pair_Progress2);
            warte.Show();
            Application.DoEvents();

            db_alt = dbc_alt.Database;
            try
            {
                // A failing query is caught and turned into "*", which the length check below
                // reports as a missing version.
                version = dbc_alt.gettext(@"SELECT aFenvitoVersion FROM mandant");
            }
            catch
            {
                version = "*";
            }
            // Versions shorter than 5 characters, including the "*" used when the query fails, are
            // treated as missing. Cancel aborts.
            if (version.Length < 5)
                if (MessageBox.Show("Keine alte Version gefunden (" + version + ")", "Versionsfehler", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                {
                    DatabaseDef.Progress2 -= new EventHandler(Database_Pair_Progress2);
                    throw new ApplicationException("Versionsfehler");
                }
            string fn = stream_path + "DBUpdate_" + FileVersion(version);
            dbDefA = new DatabaseDef();
            if (bLoadStream)
            {
                // LoadStream returns 0 on success. Any other value falls back to building from the
                // database.
                int ret = dbDefA.LoadStream(stream_path, version, 'A');
                bDeserialize = ret == 0;
            }
            if (!bDeserialize)
            {
                dbDefA.Build(dbc_alt, _SQL);
                // Field mappings are applied only to a freshly built definition. This needs
                // Tab_Field_Map from Scipts_n_Mapping_LoadStream, or the lookup fails.
                Refresh_FieldMapping();
            }
            // Constraint references are resolved against the old table list, whether it was loaded
            // from the cache or built.
            foreach (TableDef tdA in dbDefA.tblDef)
            {
                foreach (ConstraintDef cd in tdA.Constraints)
                    cd.Update_R_Table(dbDefA.sl_tblDef);
            }
            if (!bDeserialize)
            {
                if (bSaveStream)
                {
                    try
                    {
                        IFormatter formatter = new BinaryFormatter();
                        MemoryStream ms = new MemoryStream();

                        // Only the table definitions are written, under suffix "_A" and without a
                        // version header. Views are not part of this file.
                        formatter.Serialize(ms, dbDefA.tblDef);
                        Toolz.Compress(ms, null, fn + "_A" + Toolz.FileExtension(version));
                        ms.Close();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
            warte.Hide();
            DatabaseDef.Progress2 -= new EventHandler(Database_Pair_Progress2);
            return version;
        }
        /// <summary>
        /// Walks the old tables in order, with i tracking the array position of td. Each table
        /// either takes the list from Tab_Field_Map or has its own mapping emptied.
        /// </summary>
        public void Refresh_FieldMapping()
        {
            int i = 0;
            int j;
            foreach (TableDef td in dbDefA.tblDef)
            {
                // Each old table takes its field mapping from Tab_Field_Map, or has its mapping
                // cleared.
                j = Tab_Field_Map.IndexOfKey(td.Name);
                if (j > -1)
                    dbDefA.tblDef[i].Field_Mapping = Tab_Field_Map.Values[j];
                else
                    dbDefA.tblDef[i].Field_Mapping.Clear();
                i++;
            }
        }
        /// <summary>
        /// For every new table, it resolves constraint references and then reports keys and foreign
        /// keys whose column lists repeat. Unnamed keys get names for the report: a primary key
        /// becomes "PRIMARY", others "KEY_GEN_" plus a counter n that runs on through the
        /// constraints. Two unnamed indexes and one unnamed constraint, for example, become
        /// KEY_GEN_1, KEY_GEN_2 and KEY_GEN_3.
        /// </summary>
        public void CheckDuplicateKeys()
        {
            int idx, n;
            string key, key2;
            SortedList<string, string> slKeys = new SortedList<string, string>(256, new StringIComparer<string>());
            foreach (TableDef td in dbDefN.tblDef)
            {
                foreach (ConstraintDef cd in td.Constraints)
                    cd.Update_R_Table(dbDefN.sl_tblDef);
                n = 1;
                slKeys.Clear();
                int dCnt = 0;
                foreach (KeyDef kd in td.Keys)
                {
                    if (kd.Name == "")
                        if (kd.KeyType == KeyType.Primary)
                            key = "PRIMARY";
                        else
                        {
                            key = "KEY_GEN_" + n;
                            ++n;
                        }
                    else key = kd.Name;
                    // A key whose column list matches an earlier key of the same table is reported
                    // as a pair of lines in aldup. A blank line separates tables with duplicates.
                    idx = IndexOfValueIgnoreCase(slKeys, kd.Columns_Str);
                    if (idx == -1)
                        slKeys.Add(key, kd.Columns_Str);
                    else
                    {
                        aldup.Add(td.Name + ":  " + slKeys.Keys[idx] + "  ->  " + slKeys.Values[idx]);
                        aldup.Add(td.Name + ":  " + kd.Name + "  ->  " + kd.Columns_Str);
                        ++dCnt;
                    }
                }
                if (dCnt > 0) aldup.Add("");
                dCnt = 0;
                slKeys.Clear();
                foreach (ConstraintDef cd in td.Constraints)
                {
                    if (cd.Name == "")
                    {
                        key = "KEY_GEN_" + n;
                        ++n;
                    }
                    else key = cd.Name;
                    // Foreign keys count as duplicates when their own columns, referenced table
                    // and referenced columns all match.
                    key2 = cd.ref_f_key[0].Columns_Str +
                        cd.RefTable + '.' + cd.RefColumns_Str;
                    idx = IndexOfValueIgnoreCase(slKeys, key2);
                    if (idx == -1)
                        slKeys.Add(key, key2);
                    else
                    {
                        aldup.Add(td.Name + ":  " + slKeys.Keys[idx] + "  ->  " + slKeys.Values[idx]);
                        aldup.Add(td.Name + ":  " + cd.Name + "  ->  " + key2);
                        ++dCnt;
                    }
                }
                if (dCnt > 0) aldup.Add("");
            }
        }
        /// <summary>
        /// Fills in missing charset and collation values in the new definition before the
        /// comparison, so that fields and tables with no explicit setting are compared as
        /// latin1_german2_ci. It is called from NewDB_LoadStream when AutoCollation is set.
        /// </summary>
        private void UpdateCollation()
        {
            if (dbc_alt == null || dbc_alt.getDB_Type != DB_TYPE.MySQL) return;

            string typ;
            foreach (TableDef td in dbDefN.tblDef)
            {
                // Empty table charsets default to latin1 with latin1_german2_ci. This only runs
                // when the old connection is MySQL.
                if (td.Charset == "")
                    td.Charset = "latin1";
                if (td.Collation == "" && td.Charset == "latin1")
                    td.Collation = "latin1_german2_ci";
                foreach (FieldDef fd in td.Fields)
                {
                    typ = fd.Type.ToUpper();
                    // Covers CHAR and VARCHAR by prefix, and any type containing TEXT, such as
                    // TINYTEXT or MEDIUMTEXT.
                    if (typ.StartsWith("CHAR") || typ.StartsWith("VARCHAR") || (typ.IndexOf("TEXT") != -1))
                    {
                        if (fd.Charset == "")
                            fd.Charset = "latin1";
                        if (fd.Collation == "" && fd.Charset == "latin1")
                            fd.Collation = "latin1_german2_ci";
                        // A text field whose charset and collation equal the table's has its
                        // charset cleared, so the field takes the table setting.
                        if (td.Charset == fd.Charset && td.Collation == fd.Collation)
                            fd.Charset = "";
                    }
                }
            }
        }

        /// <summary>
        /// Decides which version the new definition belongs to and then loads it from cache or
        /// builds it from the new database. In autopilot, and when loading from cache, the
        /// requested version is used directly. Otherwise it is read from the database, and a
        /// mismatch can be cancelled.
        /// </summary>
        public string NewDB_LoadStream(bool bLoadStream, bool bSaveStream)
        {
            string version = "";
            bool bDeserialize = false;
            int ret;
            if (bAutopilot)
            {
                version = Version;
            }
            else
            {
                db_neu = dbc_neu.Database;
                if (bLoadStream)
                {
                    version = Version;
                }
                else
                {
                    try
                    {
                        version = dbc_neu.gettext(@"SELECT aFenvitoVersion FROM mandant");
                    }
                    catch
                    {
                        // A failing query yields "X", which differs from any requested version and
                        // so triggers the mismatch prompt.
                        version = "X";
                    }

                    if (version != Version)
                        if (MessageBox.Show("Verschiedene Version:\r   DB = '" + version +
                                "'\r   Angefordert = '" + Version + "'", "Versionsfehler",
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                            throw new ApplicationException("Versionsfehler");
                }
            }
            // A short version is only reported here; loading continues.
            if (version.Length < 5)
                MessageBox.Show("Keine neue Version gefunden (" + version + ")");
            dbDefN = new DatabaseDef();
            if (bLoadStream)
            {
                ret = dbDefN.LoadStream(stream_path, version, 'N');
                bDeserialize = ret == 0;
            }
            if (!bDeserialize)
            {
                dbDefN.Build(dbc_neu, _SQL);
            }
            // Collation defaults and the duplicate check are applied before saving, so a written
            // cache contains the adjusted definition.
            if (AutoCollation) UpdateCollation();
            CheckDuplicateKeys();
            if (!bDeserialize)
            {
                if (bSaveStream)
                {
                    dbDefN.SaveStream(stream_path, version, 'N');
                }
            }
            return version;
        }

        /// <summary>
        /// Brings dbDefA into line with the live old database after a script has run. Tables in
        /// slx_minus are dropped from it, tables in slx_plus are re-read, and new tables still
        /// missing are added. It returns the old table count minus the new one, which lets the
        /// caller see whether the counts now match.
        /// </summary>
        public int Update_OldDbStruct()
        {
            DB_Connection _dbc = dbc_alt;
            // Re-reading tables needs an open connection, so a closed one is reopened first.
            if (_dbc.State != ConnectionState.Open) _dbc.Reconnect();
            TableDef[] tdA = dbDefA.tblDef;
            List<TableDef> tdx = new List<TableDef>(tdA.Length + 32);
            for (int i = 0; i < tdA.Length; i++)
            {
                // Tables dropped by the last run are removed from the old definition. Touched
                // tables are re-read from the live database so the next comparison sees their
                // current structure.
                if (slx_minus.ContainsKey(tdA[i].Name))
                {
                    slx_minus.Remove(tdA[i].Name);
                    if (slx_optimized.ContainsKey(tdA[i].Name)) slx_optimized.Remove(tdA[i].Name);
                    continue; // Tabelle löschen
                }
                if (slx_plus.ContainsKey(tdA[i].Name))
                {
                    tdx.Add(new TableDef(_dbc, tdA[i].Name));
                    if (!slx_optimized.ContainsKey(tdA[i].Name)) slx_optimized.Add(tdA[i].Name, null);
                }
                else tdx.Add(tdA[i]);
                // Each handled old table is removed from slx_plus. The names still left afterwards
                // are tables the old definition did not have yet.
                slx_plus.Remove(tdA[i].Name);
            }
            foreach (string item in slx_plus.Keys)
            {
                tdx.Add(new TableDef(_dbc, item));
                if (!slx_optimized.ContainsKey(item)) slx_optimized.Add(item, null);
            }
            // slx_plus is reused as a scratch set. It is filled with every new table name and then
            // has each name present in tdx removed.
            slx_plus.Clear();
            foreach (TableDef x in dbDefN.tblDef)
            {
                slx_plus.Add(x.Name, null);
            }
            foreach (TableDef x in tdx)
            {
                if (slx_plus.ContainsKey(x.Name))
                    slx_plus.Remove(x.Name);
            }
            // New tables not yet present on the old side are read from the database as well.
            foreach (string item in slx_plus.Keys)
            {
                tdx.Add(new TableDef(_dbc, item));
                if (!slx_optimized.ContainsKey(item)) slx_optimized.Add(item, null);
            }

            // The old definition's table array is replaced as a whole by the merged list.
            tdA = new TableDef[tdx.Count];
            tdx.CopyTo(tdA);
            dbDefA.tblDef = tdA;
            // Positive when the old side has more tables than the new one, zero when the counts
            // match.
            int n = tdA.Length - dbDefN.tblDef.Length;
            return n;
        }

        /// <summary>
        /// Adds the stored statements of section pos to the script, after a separator line "--".
        /// Positions 1 to 5 first emit a "$DLL_" marker when their Support position is active,
        /// which ends the current script file. The calls in _tabula_rasa come in the order 0, 1, 3,
        /// 2, 4, 5, 6.
        /// </summary>
        private void Append_Script(int pos)
        {
            switch (pos)
            {
                // Positions 0 and 6 never open a new file, so they add only their stored
                // statements.
                case 0:
                    break;
                case 6:
                    break;
                default:
                    if (support.Aktiv(pos))
                        script.Add("\r\n$DLL_" + pos + "$;");
                    break;
            }
            // Autopilot reads from the scripts array, which may come from the cache. Outside
            // autopilot the rows of zdtScripts, including unsaved edits, are used.
            if (bAutopilot)
            {
                // In autopilot the statements come from the stream or database array, not from
                // zdtScripts.
                if (scripts[pos] != null)
                {
                    script.Add("--");
                    script.Add(scripts[pos]);
                }
            }
            else
            {
                // Locate moves the shared cursor, so it is restored after the statements are read.
                int last_pos = zdtScripts.Cursor;
                // A missing row for this position adds nothing.
                if (zdtScripts.Locate("Position", pos.ToString()))
                {
                    script.Add("--");
                    script.Add(zdtScripts.GetString("Statements"));
                    zdtScripts.MoveTo(last_pos);
                }
            }
        }
        /// <summary>
        /// Loads or resets both definitions, compares them and tags every object. Changes are then
        /// propagated to dependent keys and constraints, the script is assembled section by
        /// section, and it is split into the numbered files. The first run loads the definitions;
        /// later runs reuse them, for example after Update_OldDbStruct.
        /// </summary>
        private bool _tabula_rasa(bool bFirstRun)
        {
            max_lines = 0;
            int i;
            if (bFirstRun)
            {
                // Autopilot always takes the new definition from the cache and never saves it.
                String NewVersion = bAutopilot ? NewDB_LoadStream(true, false) : NewDB_LoadStream(bLoadStreamN, bSaveStreamN);
                if (NewVersion == "")
                    return false;
                // The old definition is loaded after the new one. Its field mappings come from
                // Tab_Field_Map, which must already be filled.
                version_alt = OldDB_LoadStream(bLoadStreamA, bSaveStreamA);
                i = 0;
            }
            else
            {
                // Later runs clear the tags left by the previous comparison. CompareTables relies
                // on untouched old tables still being None to detect drops.
                foreach (TableDef tdA in dbDefA.tblDef)
                    tdA.Reset();
                foreach (TableDef tdN in dbDefN.tblDef)
                    tdN.Reset();
            }
            // tab_pairs and view_pairs keep their previous values if either side has no table or
            // view list.
            if (dbDefN.tblDef != null && dbDefA.tblDef != null)
                tab_pairs = CompareTables(dbDefN.tblDef, dbDefA.tblDef, this);
            if (dbDefN.viewDef != null && dbDefA.viewDef != null)
                view_pairs = CompareViews(dbDefN.viewDef, dbDefA.viewDef, this);
            // Equal only when every table and view is paired, the counts on both sides match, and
            // every pair is fully equal.
            bAllEqual = true;
            if (tab_pairs != null)
                bAllEqual &= (tab_pairs.Length == dbDefA.tblDef.Length && dbDefA.tblDef.Length == dbDefN.tblDef.Length);
            if (view_pairs != null)
                bAllEqual &= (view_pairs.Length == dbDefA.viewDef.Length && dbDefA.viewDef.Length == dbDefN.viewDef.Length);
            if (bAllEqual)
            {
                foreach (Table_Pair tp in tab_pairs)
                {
                    if (tp.PStat != PairStatus.Full)
                    {
                        bAllEqual = false;
                        break;
                    }
                }
                if (bAllEqual && view_pairs != null)
                {
                    foreach (View_Pair tp in view_pairs)
                    {
                        if (tp.Tag != StatusTag.Checked)
                        {
                            bAllEqual = false;
                            break;
                        }
                    }
                }
            }
            if (bAllEqual)
            {
                // A structure that is already equal leaves no stale update file behind.
                if (File.Exists(UpdatePath))
                    try
                    {
                        File.SetAttributes(UpdatePath, FileAttributes.Normal);
                        File.Delete(UpdatePath);
                    }
                    catch { }
                return true;
            }
            int k;
            i = 0;
            // First propagation pass. A field that changed in a pair that is not fully equal
            // forces every key using that field to be re-created.
            foreach (Table_Pair tp in tab_pairs)
            {

                line_count++;

                // i counts pairs from 1, so i - 1 is the current pair's index in tab_pairs.
                i++;
                if (tp.PStat != PairStatus.Full)
                {
                    foreach (Field_Pair fp in tp.FP)
                    {
                        if (fp.Tag != StatusTag.Equal)
                        {
                            k = 0;
                            string key = fp.N.Name;
                            foreach (Key_Pair kp in tp.KP)
                            {
                                foreach (string s in kp.N.Columns)
                                {
                                    if (s == key)
                                    {
                                        // A changed field invalidates every key of the new table
                                        // that uses it, so such keys are re-created.
                                        tp.KP[k].Tag = StatusTag.Not_Equal;
                                        kp.N.Tag = StatusTag.Modify;
                                        kp.A.Tag = StatusTag.Modify;
                                        // Clears the Keys bit so this table is no longer treated
                                        // as fully equal.
                                        tab_pairs[i - 1].PStat &= (~PairStatus.Keys);
                                    }
                                }
                                k++;
                            }
                        }
                    }
                }
            }
            // Second pass. Each changed key flags the foreign keys that reference it, in every
            // table, so they are dropped before the key changes and re-added afterwards.
            foreach (Table_Pair tp in tab_pairs)
            {
                if (tp.PStat != PairStatus.Full)
                {
                    foreach (Key_Pair kp in tp.KP)
                    {
                        if (kp.Tag != StatusTag.Equal)
                        {
                            // i is reset for each changed key and counts tp2's position in
                            // tab_pairs, starting from 0.
                            i = -1;
                            string TableName = tp.N.Name;
                            foreach (Table_Pair tp2 in tab_pairs)
                            {
                                i++;
                                Constraint_Pair[] cps = tp2.CP;
                                k = -1;
                                // Starts after the previous hit, so every constraint in this table
                                // that references the key is flagged, not only the first one. The
                                // loop ends when FindConstrKey_Str returns -1.
                                do
                                {
                                    k = FindConstrKey_Str(cps, TableName, kp.N.Columns_Str, false, k);
                                    if (k > -1)
                                    {
                                        cps[k].N.Tag = StatusTag.Modify;
                                        cps[k].A.Tag = StatusTag.Modify;
                                        cps[k].Tag = StatusTag.Not_Equal;
                                        // Constraints in any table that reference the changed key
                                        // are re-created, and that table loses its Constr bit.
                                        tab_pairs[i].PStat &= (~PairStatus.Constr);
                                    }
                                } while (k != -1);
                            }
                        }
                    }
                    // Old keys being dropped or modified also affect constraints that still look
                    // equal, both in other tables and in this table.
                    foreach (KeyDef kd in tp.A.Keys)
                    {
                        if (kd.Tag == StatusTag.Drop || kd.Tag == StatusTag.Modify)
                        {
                            i = -1;
                            string TableName = tp.N.Name;
                            foreach (Table_Pair tp2 in tab_pairs)
                            {
                                i++;
                                Constraint_Pair[] cps = tp2.CP;
                                // Only constraints not tied to a checked key are affected (see
                                // FindConstrKey_Str). They are dropped on the old side and added
                                // on the new side.
                                k = FindConstrKey_Str(cps, TableName, kd.Columns_Str, true, -1);
                                if (k > -1)
                                {
                                    cps[k].A.Tag = StatusTag.Drop;
                                    cps[k].N.Tag = StatusTag.Add;
                                    cps[k].Tag = StatusTag.Not_Equal;
                                    tab_pairs[i].PStat &= (~PairStatus.Constr);
                                }
                            }
                            foreach (Constraint_Pair cp in tp.CP)
                            {
                                if (cp.Tag == StatusTag.Equal)
                                {
                                    bool b = false;
                                    // b becomes true if any key the constraint depends on was
                                    // matched unchanged. Such a constraint is left alone.
                                    foreach (KeyDef ad in cp.A.ref_f_key)
                                    {
                                        if (ad.Tag == StatusTag.Checked)
                                        {
                                            b = true;
                                            break;
                                        }
                                    }
                                    if (!b)
                                    {
                                        foreach (string s in cp.A.ForKeyColumns)
                                        {
                                            // Only the first column of the dropped or modified key
                                            // is compared with the constraint's columns.
                                            if (s == kd.Columns[0])
                                            {
                                                cp.A.Tag = StatusTag.Drop;
                                                cp.N.Tag = StatusTag.Add;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // A null argument makes DoProgress advance its counter by one step.
            if (bFirstRun)
                Progress(null, null);
            // The touched and removed table sets are rebuilt for this script only, so
            // Update_OldDbStruct sees just its effects.
            slx_plus.Clear();
            slx_minus.Clear();
            script.Clear();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
            // Header line, for example "-- Updatescript: olddb (V2.4.0)  ->  newdb (V2.5.1)". In
            // autopilot the new database name is left out.
            sb.Append("-- Updatescript: "); sb.Append(dbc_alt.Database);
            sb.Append(" (V"); sb.Append(version_alt); sb.Append(")");
            sb.Append("  ->  ");
            if (!bAutopilot) sb.Append(dbc_neu.Database);
            sb.Append(" (V"); sb.Append(Version); sb.Append(')');
            script.Add(sb.ToString());
            // The script files are written as code page 1252 (see Encoding), and the connection
            // character set is declared to match.
            script.Add("/*!40101 SET NAMES latin1 */;");
            sb.Length = 0;
            // The sections follow a fixed order: drop foreign keys, drop keys, remove
            // auto-increment, create or rename tables and fields, drop tables and fields, create
            // keys, create foreign keys. Foreign keys go first because MySQL refuses to drop an
            // index or column a foreign key still depends on, and they return last, once their
            // target keys exist.
            Append_Script(0);
            script.Add("\r\n-- delete (modified) foreign keys");
            // Old tables by name, used when foreign keys are added to look up the constraint names
            // that remain on the old table.
            Dictionary<string, TableDef> dic_tables = new Dictionary<string, TableDef>();
            Dictionary<string, TableDef> dic_tables_new = new Dictionary<string, TableDef>();
            foreach (TableDef td in dbDefA.tblDef)
            {
                dic_tables.Add(td.Name, td);
                line_count++;
                OnProgress(null);
                // All constraints of a dropped table are dropped. For other tables, every current
                // constraint name is collected, and only names of dropped constraints are taken
                // out again, so a Modify constraint keeps its name in the list.
                if (td.Tag == StatusTag.Drop)
                {
                    foreach (ConstraintDef cd in td.Constraints)
                        cd.Tag = StatusTag.Drop;
                }
                else foreach (ConstraintDef cd in td.Constraints)
                        td.constraintNames.Add(cd.Name);
                sb.Length = 0;
                foreach (ConstraintDef cd in td.Constraints)
                {
                    if (cd.Tag == StatusTag.Drop)
                    {
                        sb.Append(cd.Drop_Script());
                        td.constraintNames.Remove(cd.Name);
                    }
                    else if (cd.Tag == StatusTag.Modify)
                        sb.Append(cd.Drop_Script());
                }
                if (sb.Length > 0)
                {
                    script.Add("ALTER TABLE `" + td.Name + '`');
                    // Drops the last two characters, then overwrites the new last character with
                    // ';'. A fragment list ending in ",\r\n" therefore ends in ";". This relies on
                    // every appended fragment ending with a separator followed by two characters.
                    sb.Length -= 2;
                    sb[sb.Length - 1] = ';';
                    script.Add(sb.ToString());
                    if (!slx_plus.ContainsKey(td.Name)) slx_plus.Add(td.Name, "");
                }
            }
            Append_Script(1);
            script.Add("\r\n-- delete (modified) keys");
            foreach (TableDef td in dbDefA.tblDef)
            {
                sb.Length = 0;
                // A dropped key or a modified non-primary key is removed here, before any field it
                // covers is changed.
                foreach (KeyDef kd in td.Keys)
                {
                    // A modified primary key is not dropped here. The create section re-creates it
                    // through Modify_Script together with its fields.
                    if (kd.Tag == StatusTag.Drop || (kd.Tag == StatusTag.Modify && kd.KeyType != KeyType.Primary))
                    {
                        sb.Append(kd.Drop_Script());
                    }
                }
                if (sb.Length > 0)
                {
                    script.Add("ALTER TABLE `" + td.Name + '`');
                    sb.Length -= 2;
                    sb[sb.Length - 1] = ';';
                    script.Add(sb.ToString());
                    if (!slx_plus.ContainsKey(td.Name)) slx_plus.Add(td.Name, "");
                }
            }
            script.Add("\r\n-- delete (modified) AUTO_INC's");
            foreach (TableDef td in dbDefA.tblDef)
            {
                if (td.Tag != StatusTag.Drop)
                {
                    sb.Length = 0;
                    foreach (FieldDef fd in td.Fields)
                    {
                        // Fields about to be dropped lose AUTO_INCREMENT first. This happens after
                        // key removal and before the drop section.
                        if (fd.Tag == StatusTag.Drop && fd.Auto_Inc)
                        {
                            fd.Auto_Inc = false;
                            sb.Append(fd.Modify_Script());
                        }
                    }
                    if (sb.Length > 0)
                    {
                        script.Add("ALTER TABLE `" + td.Name + '`');
                        sb.Length -= 2;
                        sb[sb.Length - 1] = ';';
                        script.Add(sb.ToString());
                        if (!slx_plus.ContainsKey(td.Name)) slx_plus.Add(td.Name, "");
                    }
                }
            }
            Append_Script(3);
            script.Add("\r\n-- create/rename tables/fields");
            // Under NO_AUTO_VALUE_ON_ZERO, MySQL keeps stored zeros in auto-increment columns
            // while tables are altered, instead of assigning them new values. The mode is restored
            // after the create/rename section.
            script.Add("\r\n/*!40101 SET @OLD_SQL_MODE=@@SQL_MODE, SQL_MODE='NO_AUTO_VALUE_ON_ZERO' */;\r\n");
            // Works on the new definition. Renames and plain modifications share the same ALTER
            // TABLE handling after the switch.
            foreach (TableDef td in dbDefN.tblDef)
            {
                dic_tables_new.Add(td.Name, td);
                switch (td.Tag)
                {
                    // An added table gets its CREATE statement, and continue skips the ALTER TABLE
                    // handling below for it. Its keys and constraints were tagged Add in
                    // CompareTables and are picked up by the later key sections.
                    case StatusTag.Add:
                        script.Add(td.Create_Script());
                        if (!slx_plus.ContainsKey(td.Name))
                            slx_plus.Add(td.Name, "");
                        continue;
                    // The old name goes into slx_minus, so it is later removed from slx_plus and
                    // dropped from the old definition, while the new name counts as touched.
                    case StatusTag.Rename:
                        if (!slx_minus.ContainsKey(td.Old_Name))
                            slx_minus.Add(td.Old_Name, "");
                        if (!slx_plus.ContainsKey(td.Name))
                            slx_plus.Add(td.Name, "");
                        script.Add(td.Rename_Script());
                        break;
                    case StatusTag.Ren_Mdfy:
                        if (!slx_minus.ContainsKey(td.Old_Name))
                            slx_minus.Add(td.Old_Name, "");
                        if (!slx_plus.ContainsKey(td.Name))
                            slx_plus.Add(td.Name, "");
                        script.Add(td.Rename_Script());
                        break;
                }
                // sb starts empty for each table. It first collects a possible primary-key drop
                // and then field and key fragments for one combined ALTER TABLE.
                sb.Length = 0;
                foreach (KeyDef kd in td.Keys)
                {
                    // Dropped primary keys are removed inside the same ALTER TABLE as the field
                    // changes, not in the earlier key-drop section.
                    if (kd.Tag == StatusTag.Drop && kd.KeyType == KeyType.Primary)
                    {
                        sb.Append(kd.Drop_Script());
                    }
                }
                // A table with no fields gets no ALTER TABLE in this section.
                if (td.Fields.Length > 0)
                {
                    foreach (KeyDef kd in td.Keys)
                    {
                        if (kd.KeyType == KeyType.Primary)
                        {
                            if (kd.Tag == StatusTag.Add || kd.Tag == StatusTag.Modify)
                            {
                                // The primary key's fields are emitted before the key itself and
                                // then tagged Checked. The following field loop only acts on Add,
                                // Modify and Rename, so these fields are not written twice.
                                foreach (FieldDef fd in kd.ref_fields)
                                {
                                    switch (fd.Tag)
                                    {
                                        case StatusTag.Add:
                                            sb.Append(fd.Add_Script());
                                            break;
                                        case StatusTag.Modify:
                                            sb.Append(fd.Modify_Script());
                                            break;
                                        case StatusTag.Rename:
                                            sb.Append(fd.Rename_Script());
                                            break;
                                    }
                                    fd.Tag = StatusTag.Checked;
                                }
                                if (kd.Tag == StatusTag.Modify)
                                    sb.Append(kd.Modify_Script());
                                else
                                    sb.Append(kd.Add_Script());
                                kd.Tag = StatusTag.Checked;
                            }
                        }
                    }
                    foreach (FieldDef fd in td.Fields)
                    {
                        switch (fd.Tag)
                        {
                            case StatusTag.Add:
                                sb.Append(fd.Add_Script());
                                break;
                            case StatusTag.Modify:
                                sb.Append(fd.Modify_Script());
                                break;
                            case StatusTag.Rename:
                                sb.Append(fd.Rename_Script());
                                break;
                            default:
                                continue;
                        }
                    }
                    // Modify and Ren_Mdfy tables always get an ALTER TABLE, because their table
                    // options come from Gen_Script even when no field changed.
                    if (sb.Length > 0 || td.Tag == StatusTag.Ren_Mdfy || td.Tag == StatusTag.Modify)
                    {
                        script.Add("ALTER TABLE `" + td.Name + '`');
                        if (td.Tag == StatusTag.Ren_Mdfy || td.Tag == StatusTag.Modify)
                            sb.Append(td.Gen_Script());
                        else
                        {
                            // This branch runs only for tables that are neither Modify nor
                            // Ren_Mdfy, so the condition above ensures sb is not empty. Trimming
                            // two characters and replacing the last one ends the statement with
                            // ';'. For Modify tables, Gen_Script is appended after the untrimmed
                            // fragments instead.
                            if (sb.Length > 0) sb.Length -= 2;
                            sb[sb.Length - 1] = ';';
                        }
                        script.Add(sb.ToString());
                        if (!slx_plus.ContainsKey(td.Name))
                            slx_plus.Add(td.Name, "");
                    }
                }
            }

            // Restores the SQL mode saved before the create/rename section.
            script.Add("\r\n/*!40101 SET SQL_MODE=@OLD_SQL_MODE */;\r\n");
            Append_Script(2);

            script.Add("\r\n-- delete tables/fields");
            foreach (TableDef td in dbDefA.tblDef)
            {
                // Dropped tables are listed in slx_minus so Update_OldDbStruct removes them from
                // the old definition.
                if (td.Tag == StatusTag.Drop)
                {
                    script.Add(td.Drop_Script());
                    if (!slx_minus.ContainsKey(td.Name)) slx_minus.Add(td.Name, "");
                }
                else
                {
                    sb.Length = 0;
                    foreach (FieldDef fd in td.Fields)
                    {
                        if (fd.Tag == StatusTag.Drop)
                            sb.Append(fd.Drop_Script());
                    }
                    if (sb.Length > 0)
                    {
                        // For a table on the old side, Old_Name was set to the new table name when
                        // the pair was matched. The rename has already run by this point, so the
                        // drop targets the renamed table. Unpaired tables keep an empty Old_Name
                        // and use their own name.
                        script.Add("ALTER TABLE `" + (td.Old_Name == "" || td.Old_Name == td.Name ? td.Name : td.Old_Name) + '`');
                        sb.Length -= 2;
                        sb[sb.Length - 1] = ';';
                        script.Add(sb.ToString());
                        if (!slx_plus.ContainsKey(td.Name)) slx_plus.Add(td.Name, "");
                    }
                }
            }
            Append_Script(4);
            script.Add("\r\n-- create keys");
            foreach (TableDef td in dbDefN.tblDef)
            {
                sb.Length = 0;
                foreach (KeyDef kd in td.Keys)
                {
                    // A primary key handled in the create/rename section was set to Checked there,
                    // so it is not added a second time here.
                    if (kd.Tag == StatusTag.Add || kd.Tag == StatusTag.Modify)
                    {
                        sb.Append(kd.Add_Script());
                    }
                }
                if (sb.Length > 0)
                {
                    script.Add("ALTER TABLE `" + td.Name + '`');
                    sb.Length -= 2;
                    sb[sb.Length - 1] = ';';
                    script.Add(sb.ToString());
                    if (!slx_plus.ContainsKey(td.Name)) slx_plus.Add(td.Name, "");
                }
            }
            Append_Script(5);

            script.Add("\r\n-- create foreign keys");
            foreach (TableDef td in dbDefN.tblDef)
            {
                sb.Length = 0;
                // Only constraints tagged Add or Modify are written. The old table's name list is
                // passed by reference, so Add_Script can read and change the same list.
                foreach (ConstraintDef cd in td.Constraints)
                {
                    if (cd.Tag == StatusTag.Add || cd.Tag == StatusTag.Modify)
                    {
                        // Tables without an old counterpart get an empty name list.
                        if (dic_tables.ContainsKey(td.Name))
                            sb.Append(cd.Add_Script(ref dic_tables[td.Name].constraintNames));
                        else
                        {
                            List<string> ldl = new List<string>();
                            sb.Append(cd.Add_Script(ref ldl));
                        }
                    }
                }
                if (sb.Length > 0)
                {
                    script.Add("ALTER TABLE `" + td.Name + '`');
                    sb.Length -= 2;
                    sb[sb.Length - 1] = ';';
                    script.Add(sb.ToString());
                    if (!slx_plus.ContainsKey(td.Name)) slx_plus.Add(td.Name, "");
                }
            }
            Append_Script(6);

            // Tables that end up dropped or renamed away are not kept in the touched list.
            foreach (string item in slx_minus.Keys)
            {
                if (slx_plus.ContainsKey(item))
                    slx_plus.Remove(item);
            }
            // The lists are finished for this run, so spare capacity is released.
            slx_plus.TrimExcess();
            slx_minus.TrimExcess();
            {
                // The maintenance entry uses the new database server's clock when that connection
                // is open.
                DateTime dt = dbc_neu != null && dbc_neu.State == ConnectionState.Open ? dbc_neu.GetDateTime() : DateTime.Now;
                script.Add("\r\n");
                // Picks the login date of the 1001st newest entry and deletes everything older.
                // With 1000 rows or fewer, @DT is NULL and the fallback date is used instead.
                script.Add("SET @DT:=(SELECT DATE(dateLogin) FROM dbverbindungen ORDER BY 1 DESC LIMIT 1000,1);");
                script.Add("DELETE FROM dbverbindungen WHERE dateLogin<IFNULL(@DT,'2000-01-01');");
                foreach (TableDef td in dbDefN.tblDef)
                {
                    // The maintenance row is inserted only if the new definition has a table of
                    // that name, compared case-insensitively.
                    if (String.Compare(td.Name, "dbwartung", true) == 0)
                    {
                        script.Add(String.Format(
                            "INSERT INTO dbwartung (WartungID,Zeitpunkt,eTyp,aVersion,aBemerkung) VALUES (NULL,{0},1,'{1}','DB-Update');",
                            DbTools.ValueToDBValue(dt), Version.Replace("'", "''")));
                        break;
                    }
                }
            }
            // The version stamp is the last statement, so it is written only after all structure
            // changes.
            script.Add("UPDATE mandant SET aFenvitoVersion=" + DbTools.ValueToDBValue(Version) + ';');
            if (bFirstRun)
                Progress(null, null);

            #region save updatescript(s) as file(s)
            // Failing to clear the read-only flag is only reported. Opening the writer below may
            // then still throw.
            try
            {
                // Write-protected script files are made writable before they are overwritten.
                for (i = 0; i < max_scripts; ++i)
                {
                    string path_i = UpdatePath + '_' + i + ".sql";
                    if (File.Exists(path_i))
                        File.SetAttributes(path_i, FileAttributes.Normal);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "tabula_rasa #2");
            }

            max_lines = 0;
            // One writer per file, named UpdatePath + "_0.sql" up to "_" + (max_scripts - 1) +
            // ".sql". Existing files are overwritten, not appended to.
            StreamWriter[] sw = new StreamWriter[max_scripts];
            for (i = 0; i < max_scripts; ++i)
            {
                string path_i1 = UpdatePath + '_' + i + ".sql";
                sw[i] = new StreamWriter(path_i1, false, Encoding, 1024);
            }
            int j = 0;
            // Writing starts in file 0, and j is the index of the current file.
            StreamWriter osw = sw[0];
            foreach (string s in script)
            {
                // Each $DLL_ marker ends the current file and switches writing to the next one.
                // Append_Script emits a marker only for an active support position from 1 to 5,
                // and the constructor counts exactly those into max_scripts. So the markers number
                // max_scripts minus one, and j stays inside sw.
                if (s.StartsWith("\r\n$DLL_"))
                {
                    // The marker itself is written as the last line of the file it ends, and each
                    // later line goes to the next file.
                    osw.WriteLine(s); max_lines++; j++; osw = sw[j];
                }
                else
                {
                    // Counts embedded newlines as extra lines. A fragment holding one '\n', for
                    // example, adds 2 to max_lines with the WriteLine.
                    foreach (char ch in s.ToCharArray())
                        if (ch == '\n') max_lines++;
                    osw.WriteLine(s); max_lines++;
                }
            }
            try
            {
                for (i = 0; i < max_scripts; ++i)
                    sw[i].Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "tabula_rasa #3");
            }
            #endregion
            // False means the structures differ and a script was written, the same meaning as a
            // false result from the public wrapper.
            return false;
        }

        /// <summary>
        /// Handler for Generator2's progress. A null EventArgs advances the counter and the third
        /// progress value; anything else hides and repaints the form.
        /// </summary>
        void DoProgress(object sender, EventArgs e)
        {
            if (e == null)
            {
                ++line_counter;
                warte.SetProgressValueC3(line_counter);
                Trace.WriteLine("LC = " + line_counter);
                return;
            }
            warte.Hide();
            warte.Update();
        }
        /// <summary>
        /// Passes each value reported by the parser to Support, which receives it while the scripts
        /// run.
        /// </summary>
        void ParserEvent_Handler(object sender, ParserEventArgs e)
        {
            support.DoAction(e.Wert);
        }
        /// <summary>
        /// Shows the progress form, writes the forms file when present, and runs all script files
        /// against the old database through Generator2. It then imports the report templates and
        /// test-queries the old views. Any exception closes the form, shows the message and returns
        /// false.
        /// </summary>
        public bool DoUpdateDatabase()
        {
            try
            {
                warte = ProgressForm.Current;
                warte.label1.Text = "Die Datenbankstrukturen (Version: " + Version + ") werden aktualisiert ...\n[ Datenbank: " + db_alt + " ]";
                warte.label3.Text = "Zeilen verarbeitet";
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Valnefen\Fenvito\DB_Update"))
                {
                    // A registry value of "1" places the progress form at the top-left corner.
                    if (k.GetValue("Minimize", "0").ToString() == "1")
                    {
                        warte.StartPosition = FormStartPosition.Manual;
                        warte.Location = new System.Drawing.Point(0, 0);
                    }
                }
                warte.Show();
                warte.Invalidate();
                warte.Update();
                Generator2 generator2 = new Generator2(dbc_alt);
                // A local copy is used, so adding the forms file does not change the field and
                // repeated calls do not grow it.
                int max_scripts = this.max_scripts;

                String formFile = null;
                if (!string.IsNullOrEmpty(formulare))
                {
                    // form abspeichern
                    formFile = UpdatePath + '_' + max_scripts + ".sql";
                    StreamWriter formWriter = new StreamWriter(formFile, false, Encoding, 1024);
                    formWriter.Write(formulare);
                    formWriter.Close();
                    max_scripts++;
                }
                string[] uPaths = new string[max_scripts];
                for (int i1 = 0; i1 < max_scripts; i1++)
                    uPaths[i1] = UpdatePath + '_' + i1 + ".sql";

                generator2.max_lines = max_lines;
                generator2.Progress += new EventHandler(DoProgress);
                generator2.Parsing += ParserEvent_Handler;

                // Support is given the old connection before the update starts, so actions raised
                // during parsing work on the database being updated.
                support.Datenbankverbindung = dbc_alt;
                // The mapping list and the second argument are passed empty. Only the script file
                // paths carry work.
                int result = generator2.Start_Update(new SortedList<string, string>(0, new StringIComparer<string>()), new string[0], uPaths);
                // Report templates are imported only when Start_Update returned a non-negative
                // result.
                if (result >= 0 && xbrFiles.Length > 0)
                {
                    Fenvito.Berichtsgenerator.XMLExport xmlexp = new Fenvito.Berichtsgenerator.XMLExport();
                    for (int i1 = 0; i1 < xbrFiles.Length; i1++)
                        xmlexp.ImportReport(dbc_alt, xbrFiles[i1]);
                }

                // Runs a zero-row query against each old view so that any view the update broke
                // raises an error into the catch below.
                if (dbc_alt.getDB_Type == DB_TYPE.MySQL && dbc_alt.ServerVers >= 5000000L && dbDefA.viewDef != null)
                {
                    foreach (ViewDef view in dbDefA.viewDef)
                        dbc_alt.nonquery("SELECT * FROM `" + view.Name + "` WHERE false");
                }
            }
            catch (Exception e)
            {
                if (warte != null)
                {
                    // The flag is cleared first, so Close can close the form.
                    warte.bDenyClosing = false;
                    warte.Close();
                }
                MessageBox.Show(e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the index of the first constraint whose new side references TableName and lists
        /// KeyName among its referenced columns, or -1 when none does.
        /// </summary>
        private int FindConstrKey(Constraint_Pair[] c_pairs, string TableName, string KeyName)
        {
            int i = 0;
            foreach (Constraint_Pair cp in c_pairs)
            {
                ConstraintDef k = cp.N;
                if (k.RefTable == TableName)
                {
                    foreach (string s in k.RefColumns)
                    {
                        if (s == KeyName) return i;
                    }
                }
                i++;
            }
            return -1;
        }
        /// <summary>
        /// Finds the next constraint after StartIdx whose new side references TableName with
        /// exactly the column string KeyNames_Str, compared case-sensitively. It returns -1 when
        /// there is no further match.
        /// </summary>
        private int FindConstrKey_Str(Constraint_Pair[] c_pairs, string TableName, string KeyNames_Str, bool bOld, int StartIdx)
        {
            int i = 0;
            foreach (Constraint_Pair cp in c_pairs)
            {
                // Skips every entry up to and including StartIdx. Passing -1 searches from the
                // start, and passing a previous hit resumes after it.
                if (i <= StartIdx) { i++; continue; }
                ConstraintDef k = cp.N;
                if (k.RefTable == TableName && KeyNames_Str == k.RefColumns_Str)
                {
                    bool b = false;
                    foreach (KeyDef kd in k.ref_r_key)
                    {
                        // A constraint tied to a Checked key is left alone. Only an unchanged
                        // reference is returned.
                        if (KeyNames_Str == k.RefColumns_Str && kd.Tag == StatusTag.Checked)
                        {
                            b = true;
                            break;
                        }
                    }
                    if (!b) return i;
                }
                i++;
            }
            return -1;
        }
        /// <summary>
        /// Pairs two tables by hand. The rename is recorded in Table_Mapping, both sides are tagged
        /// Modify, and a pair with freshly compared fields is appended to tab_pairs.
        /// </summary>
        public void Add_TablePair(TableDef tdN, TableDef tdA)
        {
            // Add throws if the old table already has a mapping.
            Table_Mapping.Add(tdA.Name, tdN.Name);
            if (tdN.Name != tdA.Name)
            {
                tdN.Old_Name = tdA.Name;
                tdA.Old_Name = tdN.Name;
            }
            tdN.Tag = StatusTag.Modify;
            tdA.Tag = StatusTag.Modify;
            // tab_pairs grows by one element through a copy.
            int i = tab_pairs.Length;
            Table_Pair[] t_ps = new Table_Pair[i + 1];
            Array.Copy(tab_pairs, t_ps, i);
            t_ps[i].N = tdN;
            t_ps[i].A = tdA;
            // The new pair's status comes from the field comparison only.
            t_ps[i].FP = CompareFields(tdA, tdN.sl_fielddef, out t_ps[i].PStat);
            tab_pairs = t_ps;
        }
        /// <summary>
        /// Finds the pair by its old table name and removes it. Nothing happens if no pair matches.
        /// </summary>
        public void Drop_TablePair(TableDef td)
        {
            for (int i = 0; i < tab_pairs.Length; i++)
            {
                if (tab_pairs[i].A.Name == td.Name)
                {
                    Drop_TablePair(i);
                    return;
                }
            }
        }
        /// <summary>
        /// Undoes a pairing. The mapping is removed, the new table reverts to Add, and the old
        /// table becomes Drop, or Custom_Drop for names that Toolz.IsCustom accepts.
        /// </summary>
        public void Drop_TablePair(int tp_idx)
        {
            Table_Mapping.Remove(tab_pairs[tp_idx].A.Name);
            tab_pairs[tp_idx].N.Old_Name = "";
            tab_pairs[tp_idx].N.Tag = StatusTag.Add;
            tab_pairs[tp_idx].A.Tag = Toolz.IsCustom(tab_pairs[tp_idx].A.Name) ? StatusTag.Custom_Drop : StatusTag.Drop;
            int i = tab_pairs.Length - 1;
            // Removal moves the last pair into the freed slot, so the order of tab_pairs is not
            // kept.
            if (tp_idx != i)
                tab_pairs[tp_idx] = tab_pairs[i];
            Table_Pair[] t_ps = new Table_Pair[i];
            if (i > 0)
                Array.Copy(tab_pairs, t_ps, i);
            tab_pairs = t_ps;
        }
        /// <summary>
        /// Pairs two fields by hand. The old table's Field_Mapping keeps its first mapping for a
        /// field, and the new field gets Old_Name when the names differ. Both are tagged Modify,
        /// the pair is appended, and the mapping is recorded in Tab_Field_Map.
        /// </summary>
        public void Add_FieldPair(int tp_idx, FieldDef fdN, FieldDef fdA)
        {
            Table_Pair tp = tab_pairs[tp_idx];
            if (!tp.A.Field_Mapping.ContainsKey(fdA.Name))
                tp.A.Field_Mapping.Add(fdA.Name, fdN.Name);
            if (fdN.Name != fdA.Name)
            {
                fdN.Old_Name = fdA.Name;
            }
            fdN.Tag = StatusTag.Modify;
            fdA.Tag = StatusTag.Modify;
            int i = tp.FP.Length;
            Field_Pair[] fps = new Field_Pair[i + 1];
            Array.Copy(tp.FP, fps, i);
            fps[i].N = fdN;
            fps[i].A = fdA;
            fps[i].Tag = StatusTag.Not_Equal;
            tp.FP = fps;
            // The modified copy is written back into the array.
            tab_pairs[tp_idx] = tp;

            SortedList<string, string> fold_sl;
            // An old table with no field map yet gets one here.
            if (Tab_Field_Map.ContainsKey(tp.A.Name))
                fold_sl = Tab_Field_Map[tp.A.Name];
            else
            {
                fold_sl = new SortedList<string, string>();
                Tab_Field_Map.Add(tp.A.Name, fold_sl);
            }
            if (fold_sl.ContainsKey(fdA.Name))
            {
                string old_val = fold_sl[fdA.Name];
                // A different existing target for the same old field is rejected. The same target
                // is accepted silently.
                if (old_val.ToString() != fdN.Name)
                    throw new ArgumentException("Es existiert bereits ein Mapping: " + fdA.Name + " -> " + fdN.Name);
            }
            else
                fold_sl.Add(fdA.Name, fdN.Name);

        }
        /// <summary>
        /// Finds the field pair by its old field name and removes it. Nothing happens if no pair
        /// matches.
        /// </summary>
        public void Drop_FieldPair(int tp_idx, FieldDef fd)
        {
            Table_Pair tp = tab_pairs[tp_idx];
            for (int i = 0; i < tp.FP.Length; i++)
            {
                if (tp.FP[i].A.Name == fd.Name)
                {
                    Drop_FieldPair(tp_idx, i);
                    return;
                }
            }
        }
        /// <summary>
        /// Undoes a field pairing. The mapping is removed, and the new field becomes Add while the
        /// old one becomes Drop, or Custom_Drop for custom names. The pair is removed by moving the
        /// last pair into its slot.
        /// </summary>
        public void Drop_FieldPair(int tp_idx, int fp_idx)
        {
            Table_Pair tp = tab_pairs[tp_idx];
            string fdA_Name = tp.FP[fp_idx].A.Name;
            tp.A.Field_Mapping.Remove(fdA_Name);
            tp.FP[fp_idx].N.Old_Name = "";
            tp.FP[fp_idx].N.Tag = Toolz.IsCustom(tp.FP[fp_idx].N.Name) ? StatusTag.Custom_Drop : StatusTag.Add;
            tp.FP[fp_idx].A.Tag = Toolz.IsCustom(tp.FP[fp_idx].A.Name) ? StatusTag.Custom_Drop : StatusTag.Drop;
            int i = tp.FP.Length - 1;
            if (fp_idx != i)
                tp.FP[fp_idx] = tp.FP[i];
            Field_Pair[] fps = new Field_Pair[i];
            if (i > 0)
                Array.Copy(tp.FP, fps, i);
            tp.FP = fps;
            tab_pairs[tp_idx] = tp;

            if (Tab_Field_Map.ContainsKey(tp.A.Name))
            {
                SortedList<string, string> fold_sl = Tab_Field_Map[tp.A.Name];
                fold_sl.Remove(fdA_Name);
                // Removes a table's field map once it is empty.
                if (fold_sl.Count == 0)
                    Tab_Field_Map.Remove(tp.A.Name);
            }
        }

        /// <summary>
        /// For each new table it looks up an old counterpart, through Table_Mapping or by the same
        /// name, and pairs and compares them. Unmatched new tables become Add with all their keys
        /// and constraints, and unmatched old tables become Drop. The result is cut down to the
        /// number of pairs. dbdef is used only for progress counting.
        /// </summary>
        private Table_Pair[] CompareTables(TableDef[] tablesN, TableDef[] tablesA, Database_Pair dbdef)
        {
            string tn;
            bool tr, br;
            int j = 0, i = 0;

            int max1 = tablesN.Length;
            int max2 = tablesA.Length;
            if (max1 < max2)
                max1 = max2;
            Table_Pair[] Tab_pairs = new Table_Pair[max1];
            Table_Pair tp;
            PairStatus ps = PairStatus.None;
            string key;
            TableDef tdA;
            foreach (TableDef tdN in tablesN)
            {
                tr = false;
                tn = tdN.Name;
                dbdef.line_count++;
                dbdef.OnProgress(null);
                // Table_Mapping maps old name to new name. A hit on the new name yields the old
                // table to pair with, but only if that old table exists.
                j = IndexOfValueIgnoreCase(Table_Mapping, tn);
                if (j > -1)
                {
                    key = Table_Mapping.Keys[j];
                    // The mapping is honoured only if its old table really exists. Otherwise the
                    // new name itself is looked up, so the table may still match by name.
                    if (dbDefA.sl_tblDef.ContainsKey(key))
                    {
                        tn = key;
                        tr = true;
                    }
                }
                br = false;
                // tn is now either the mapped old name or the new table's own name.
                j = dbDefA.sl_tblDef.IndexOfKey(tn);
                if (j > -1)
                {
                    tdA = dbDefA.sl_tblDef.Values[j];
                    SortedList<string, string> folds;
                    // A stored field map is attached to the old table before CompareFields reads
                    // it.
                    if (Tab_Field_Map.TryGetValue(tdA.Name, out folds))
                        tdA.Field_Mapping = folds;
                    br = true;
                    if (tr)
                    {
                        tdN.Old_Name = tdA.Name;
                        // Both sides cross-reference the other's name. The old-side Old_Name is
                        // what later field drops use as the table name.
                        tdA.Old_Name = tdN.Name;
                        tdN.Tag = StatusTag.Rename;
                    }
                    else tdN.Tag = StatusTag.Checked;
                    tdA.Tag = StatusTag.Checked;
                    // The pair starts from a fresh array element, so the PStat bits ORed below
                    // start from the default value.
                    tp = Tab_pairs[i];
                    tp.N = tdN;
                    tp.A = tdA;
                    tp.Tag = StatusTag.None;
                    tp.FP = CompareFields(tdA, tdN.sl_fielddef, out ps);
                    tp.PStat |= ps;
                    tp.KP = CompareKeys(tn, tdN.Keys, tdA.Keys, out ps);
                    tp.PStat |= ps;
                    tp.CP = CompareConstraints(tn, tdN.Constraints, tdA.Constraints, out ps);
                    tp.PStat |= ps;
                    // Only a matching, non-renamed table earns the Table bit. Engines are compared
                    // exactly, charset and collation case-insensitively. A renamed table therefore
                    // never reaches full equality.
                    if (tdN.engine == tdA.engine &&
                        0 == String.Compare(tdN.Charset, tdA.Charset, true) &&
                        0 == String.Compare(tdN.Collation, tdA.Collation, true))
                    {
                        if (!tr)
                        {
                            tp.PStat |= PairStatus.Table;
                        }
                    }
                    else tdN.Tag = tdN.Tag == StatusTag.Rename ? StatusTag.Ren_Mdfy : StatusTag.Modify;
                    Tab_pairs[i++] = tp;
                }
                if (!br)
                {
                    tdN.Tag = StatusTag.Add;
                    foreach (KeyDef kd in tdN.Keys)
                        kd.Tag = StatusTag.Add;
                    foreach (ConstraintDef cd in tdN.Constraints)
                        cd.Tag = StatusTag.Add;
                }
            }
            foreach (TableDef tdA2 in tablesA)
            {
                // Old tables left at None matched no new table. Names that Toolz.IsCustom accepts
                // become Custom_Drop rather than Drop.
                if (StatusTag.None == tdA2.Tag)
                    tdA2.Tag = Toolz.IsCustom(tdA2.Name) ? StatusTag.Custom_Drop : StatusTag.Drop;
            }
            // The array was sized for the larger side, so it is trimmed unless every slot was
            // used.
            if (Tab_pairs.Length == i)
                return Tab_pairs;
            Table_Pair[] tpx = new Table_Pair[i];
            Array.Copy(Tab_pairs, tpx, i);
            return tpx;
        }
        /// <summary>
        /// Pairs views by exact name. A pair's Tag is Checked only when algorithm, check option,
        /// security type and definition all match, which _tabula_rasa requires for equality. A
        /// differing new view becomes Modify, an unmatched new view Add, and an unmatched old view
        /// Drop or Custom_Drop.
        /// </summary>
        private View_Pair[] CompareViews(ViewDef[] viewsN, ViewDef[] viewsA, Database_Pair dbdef)
        {
            string tn;
            bool br;
            int j = 0, i = 0;

            int max1 = viewsN.Length;
            int max2 = viewsA.Length;
            if (max1 < max2)
                max1 = max2;
            View_Pair[] vpp = new View_Pair[max1];
            View_Pair vp;
            ViewDef vdA;
            foreach (ViewDef vdN in viewsN)
            {
                tn = vdN.Name;
                dbdef.line_count++;
                dbdef.OnProgress(null);
                br = false;
                j = dbDefA.sl_viewDef.IndexOfKey(tn);
                if (j > -1)
                {
                    vdA = dbDefA.sl_viewDef.Values[j];
                    br = true;
                    vdN.Tag = StatusTag.Checked;
                    vdA.Tag = StatusTag.Checked;
                    vp = vpp[i];
                    vp.N = vdN;
                    vp.A = vdA;
                    vp.Tag = StatusTag.None;
                    if (vdN.algorithm == vdA.algorithm &&
                        vdN.check_option == vdA.check_option &&
                        vdN.security_type == vdA.security_type &&
                        vdN.definition == vdA.definition)
                        vp.Tag = StatusTag.Checked;
                    else vdN.Tag = StatusTag.Modify;
                    vpp[i++] = vp;
                }
                if (!br)
                {
                    vdN.Tag = StatusTag.Add;
                }
            }
            // Old views still at None matched no new view.
            foreach (ViewDef vdA2 in viewsA)
            {
                if (StatusTag.None == vdA2.Tag)
                    vdA2.Tag = Toolz.IsCustom(vdA2.Name) ? StatusTag.Custom_Drop : StatusTag.Drop;
            }
            if (vpp.Length == i)
                return vpp;
            View_Pair[] vpx = new View_Pair[i];
            Array.Copy(vpp, vpx, i);
            return vpx;

        }
        /// <summary>
        /// Pairs constraints by content rather than by name: referenced table, foreign and
        /// referenced key, and delete and update actions must all match. Unpaired new constraints
        /// become Add and unpaired old ones Drop.
        /// </summary>
        private Constraint_Pair[] CompareConstraints(string TableName, ConstraintDef[] ConstraintsN, ConstraintDef[] ConstraintsA, out PairStatus ps)
        {
            // Starts as matching only if both sides have the same number of constraints. It is
            // reset below if any new constraint stays unpaired.
            ps = ConstraintsN.Length == ConstraintsA.Length ? PairStatus.Constr : PairStatus.None;
            int max1 = ConstraintsN.Length;
            int max2 = ConstraintsA.Length;
            if (max1 < max2)
                max1 = max2;
            Constraint_Pair[] c_pair = new Constraint_Pair[max1];
            int i = 0;

            foreach (ConstraintDef cd in ConstraintsN)
            {
                foreach (ConstraintDef cd2 in ConstraintsA)
                {
                    // An old constraint already paired is skipped, so each old constraint pairs
                    // with at most one new one.
                    if (cd2.Tag != StatusTag.Checked &&
                        cd.RefTable == cd2.RefTable &&
                        CompareKeysEx(cd.foreignKey, cd2.foreignKey) &&
                        CompareKeysEx(cd.referenceKey, cd2.referenceKey) &&
                        cd.Delete == cd2.Delete &&
                        cd.Update == cd2.Update)
                    {
                        cd.Tag = StatusTag.Checked;
                        cd2.Tag = StatusTag.Checked;
                        c_pair[i].N = cd;
                        c_pair[i].A = cd2;
                        c_pair[i].Tag = StatusTag.Equal;
                        ++i;
                        break;
                    }
                }
                // A new constraint that found no partner is marked for creation.
                if (cd.Tag != StatusTag.Checked) cd.Tag = StatusTag.Add;
            }
            foreach (ConstraintDef cd in ConstraintsA)
            {
                if (cd.Tag != StatusTag.Checked)
                    cd.Tag = StatusTag.Drop;
            }
            if (ps == PairStatus.Constr && i != ConstraintsN.Length) ps = PairStatus.None;
            if (c_pair.Length == i)
                return c_pair;
            Constraint_Pair[] cx = new Constraint_Pair[i];
            Array.Copy(c_pair, cx, i);
            return cx;
        }
        /// <summary>
        /// Pairs keys by name. Matching definitions are Equal, differing ones Modify on both sides,
        /// unmatched new keys Add, and unmatched old keys Drop or Custom_Drop. Any of these except
        /// Equal clears the KeyIdx status.
        /// </summary>
        private Key_Pair[] CompareKeys(string TableName, KeyDef[] KeysN, KeyDef[] KeysA, out PairStatus ps)
        {
            // Stays KeyIdx only if every key matches by name and by definition and nothing is
            // added or dropped.
            ps = PairStatus.KeyIdx;
            int max1 = KeysN.Length;
            int max2 = KeysA.Length;
            if (max1 < max2) max1 = max2;
            Key_Pair[] k_pair = new Key_Pair[max1];
            bool ign;
            string stmp;
            int i = 0;
            foreach (KeyDef kd1 in KeysN)
            {
                stmp = kd1.Name;
                ign = false;
                foreach (KeyDef kd2 in KeysA)
                {
                    // Keys are paired by name, case-insensitively. A differing definition makes
                    // them Modify rather than Drop plus Add.
                    if (0 == String.Compare(stmp, kd2.Name, true))
                    {
                        ign = true;
                        kd2.Tag = StatusTag.Checked;
                        k_pair[i].N = kd1;
                        k_pair[i].A = kd2;
                        if (CompareKeysEx(kd1, kd2))
                        {
                            kd1.Tag = StatusTag.Checked;
                            k_pair[i].Tag = StatusTag.Equal;
                        }
                        else
                        {
                            kd2.Tag = StatusTag.Modify;
                            kd1.Tag = StatusTag.Modify;
                            k_pair[i].Tag = StatusTag.Not_Equal;
                            ps = PairStatus.None;
                        }
                        ++i;
                        break;
                    }
                }
                if (!ign)
                {
                    kd1.Tag = StatusTag.Add;
                    ps = PairStatus.None;
                }
            }
            // Old keys still at None were not matched by name.
            foreach (KeyDef kd2 in KeysA)
            {
                if (StatusTag.None == kd2.Tag)
                {
                    kd2.Tag = Toolz.IsCustom(kd2.Name) ? StatusTag.Custom_Drop : StatusTag.Drop;
                    ps = PairStatus.None;
                }
            }
            if (k_pair.Length == i)
                return k_pair;
            Key_Pair[] kx = new Key_Pair[i];
            Array.Copy(k_pair, kx, i);
            return kx;
        }
        /// <summary>
        /// Two keys match when their type is the same and their column strings agree ignoring case.
        /// </summary>
        private bool CompareKeysEx(KeyDef keyN, KeyDef keyA)
        {
            return
                keyN.KeyType == keyA.KeyType &&
                0 == String.Compare(keyN.Columns_Str, keyA.Columns_Str, true);
        }
        /// <summary>
        /// Searches the values, not the keys, case-insensitively and linearly. It returns the
        /// position whose key is the old name mapped to s, or -1.
        /// </summary>
        static int IndexOfValueIgnoreCase(SortedList<string, string> l, string s)
        {
            object ob;
            for (int i = 0; i < l.Count; ++i)
            {
                ob = l.Values[i];
                if (ob != null && 0 == String.Compare(ob.ToString(), s, true))
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Pairs each new field with an old one. A rename comes either from the table's
        /// Field_Mapping or from a name that differs only in case; otherwise fields match by the
        /// new name. Paired fields are Equal, Rename or Modify, unmatched new fields Add or
        /// Custom_Drop, and unmatched old fields Drop or Custom_Drop. ps stays Fields only if
        /// nothing differs.
        /// </summary>
        private Field_Pair[] CompareFields(TableDef TableA, SortedList<string, FieldDef> FieldsN, out PairStatus ps)
        {
            SortedList<string, FieldDef> FieldsA = TableA.sl_fielddef;
            ps = PairStatus.Fields;
            int max1 = FieldsN.Count;
            if (max1 < FieldsA.Count) max1 = FieldsA.Count;
            Field_Pair[] f_pair = new Field_Pair[max1];
            bool renfd;
            string key_old, key_neu;
            int idx;
            int i = 0;
            FieldDef fd2;
            foreach (FieldDef fd1 in FieldsN.Values)
            {
                key_neu = fd1.Name;
                idx = IndexOfValueIgnoreCase(TableA.Field_Mapping, key_neu);
                if (idx == -1)
                {
                    key_old = "";
                    renfd = false;
                    foreach (FieldDef fa in TableA.Fields)
                    {
                        // An exact name match stops the search with no rename, and the field is
                        // then found by its own name below. A match that differs only in case is
                        // treated as a rename.
                        if (key_neu == fa.Name) break;
                        if (0 == String.Compare(key_neu, fa.Name, true))
                        {
                            key_old = fa.Name;
                            renfd = true;
                            break;
                        }
                    }
                }
                else
                {
                    key_old = TableA.Field_Mapping.Keys[idx];
                    // A mapping onto the same name, or onto an old field that no longer exists, is
                    // not a rename.
                    if (0 == String.Compare(key_neu, key_old, true) || !TableA.sl_fielddef.ContainsKey(key_old))
                    {
                        renfd = false;
                        key_old = "";
                    }
                    else
                        renfd = true;
                }
                // With key_old empty, the lookup by old name finds nothing, so the field is then
                // looked up by its new name.
                idx = FieldsA.IndexOfKey(key_old);

                if (idx == -1)
                {
                    idx = FieldsA.IndexOfKey(key_neu);
                }
                if (idx != -1)
                {
                    fd2 = FieldsA.Values[idx];
                    fd2.Tag = StatusTag.Checked;
                    f_pair[i].N = fd1;
                    f_pair[i].A = fd2;
                    // Two fields that both satisfy Toolz.IsCustom count as equal even when their
                    // definitions differ.
                    if (!renfd && (CompareFieldsEx(fd1, fd2) || (Toolz.IsCustom(fd1.Name) && Toolz.IsCustom(fd2.Name))))
                    {
                        fd1.Tag = StatusTag.Checked;
                        f_pair[i].Tag = StatusTag.Equal;
                    }
                    else
                    {
                        if (renfd)
                        {
                            fd1.Tag = StatusTag.Rename;
                            fd1.Old_Name = fd2.Name;
                        }
                        else
                        {
                            fd1.Tag = StatusTag.Modify;
                        }
                        f_pair[i].Tag = StatusTag.Not_Equal;
                        fd1.stat = 'm';
                        ps = PairStatus.None;
                    }
                    ++i;
                }
                else
                {
                    // A new field with no old counterpart is created, unless Toolz.IsCustom
                    // accepts its name.
                    fd1.Tag = Toolz.IsCustom(fd1.Name) ? StatusTag.Custom_Drop : StatusTag.Add;
                    ps = PairStatus.None;
                }
            }
            foreach (FieldDef fdA2 in FieldsA.Values)
            {
                if (StatusTag.None == fdA2.Tag)
                {
                    fdA2.Tag = Toolz.IsCustom(fdA2.Name) ? StatusTag.Custom_Drop : StatusTag.Drop;
                    ps = PairStatus.None;
                }
            }
            if (f_pair.Length == i)
                return f_pair;
            Field_Pair[] fx = new Field_Pair[i];
            Array.Copy(f_pair, fx, i);
            return fx;
        }
        /// <summary>
        /// Decides whether two fields need no change, comparing type, default, flags, charset and
        /// collation with the tolerances explained below.
        /// </summary>
        private bool CompareFieldsEx(FieldDef fdN, FieldDef fdA)
        {
            bool cdef;
            // Normalises defaults so that "current_timestamp()" and "CURRENT_TIMESTAMP" compare
            // equal.
            string cd1 = fdA.Default == null ? "" : fdA.Default.Trim().ToUpper().Replace("CURRENT_TIMESTAMP()", "CURRENT_TIMESTAMP");
            string cd2 = fdN.Default == null ? "" : fdN.Default.Trim().ToUpper().Replace("CURRENT_TIMESTAMP()", "CURRENT_TIMESTAMP");
            bool athm = fdN.Type == fdA.Type;
            if (!athm)
            {
                // A type that differs only between char(n) and varchar(n) still counts as matching
                // when both have the same single-digit length. The split keeps the captured
                // groups, so "varchar(5)" gives ["", "var", "5", ""] and "char(5)" gives ["", "",
                // "5", ""]. Both have four parts and the same length at index 2. Multi-digit
                // lengths do not match the pattern and fall through as a type difference.
                string[] ax = Database_Pair.regexSTX.Split(fdN.Type.ToLower());
                if (ax.Length == 4)
                {
                    string[] ay = Database_Pair.regexSTX.Split(fdA.Type.ToLower());
                    athm = ay.Length == 4 && ax[2] == ay[2];
                }
            }
            // When the old default is the full on-update timestamp form, only an identical
            // normalised default counts as equal. Otherwise plain, quote-stripped, or
            // NULL-versus-empty defaults are accepted as the same.
            if (0 == string.CompareOrdinal("CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP", cd1))
                cdef = 0 == string.CompareOrdinal(cd1, cd2);
            else
                cdef = fdN.Default == fdA.Default
                    || ((fdN.Default ?? "").Trim('\'') == (fdA.Default ?? "").Trim('\''))
                    || (fdN.Default == "NULL" && fdA.Default == "") || (fdA.Default == "NULL" && fdN.Default == "");
            // Fields are equal only when type, default, flags, charset and collation all match.
            // Charset and collation are compared case-insensitively.
            return athm &&
                cdef &&
                fdN.Binary == fdA.Binary &&
                fdN.Zerofill == fdA.Zerofill &&
                fdN.Auto_Inc == fdA.Auto_Inc &&
                fdN.Not_Null == fdA.Not_Null &&
                fdN.Unsigned == fdA.Unsigned &&
                0 == String.Compare(fdN.Charset, fdA.Charset, true) &&
                0 == String.Compare(fdN.Collation, fdA.Collation, true);
        }

        /// <summary>
        /// Gives access to the Support instance created from the version in the constructor. It is
        /// null after the parameterless constructor.
        /// </summary>
        public Support Support
        {
            get { return support; }
        }


        /// <summary>
        /// Subscribed to DatabaseDef.Progress2 while OldDB_LoadStream builds the old definition.
        /// Each event moves the current progress form one step on.
        /// </summary>
        private void Database_Pair_Progress2(object sender, EventArgs e)
        {
            ProgressForm.Current.StepProgressValueC();
        }
    }
}
