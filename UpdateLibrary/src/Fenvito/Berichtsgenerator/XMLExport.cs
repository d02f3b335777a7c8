/*
 * Copies a user report definition between the database and an XML file with the .xbr extension.
 * Export reads the report row, its tables, fields, joins and filter conditions into the typed
 * DataSet built by CreateDataTables and writes it with an inline schema. Import first reads only
 * the Header table to get FormatVersion, then rebuilds the typed DataSet and loads the file into
 * it. It maps the file's table and field IDs to the target database's IDs by name, then inserts
 * the report, its joins and its conditions in one transaction. The DataSet and both file dialogs
 * live in fields and are reused across calls; both public methods return 1 on success, 0 when the
 * user cancels a dialog and -1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using DatabaseLibrary;
using Fenvito.Dal.Schema;
using WindowsControlLibrary.Dal;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace Fenvito.Berichtsgenerator
{
    public class XMLExport
    {
        /// <summary>
        /// Written into every exported Header; on import the value read from the file is passed to
        /// CreateDataTables, whose schema does not depend on it.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// Typed DataSet shared by both directions: import rebuilds it on every call, while export
        /// builds it only once and afterwards just clears its rows.
        /// </summary>
        private DataSet ds;
        /// <summary>
        /// Untyped scratch DataSet used only by import to read the Header before the full schema is
        /// built; its tables are cleared on reuse.
        /// </summary>
        private DataSet ds2;
        private DataTable dtHeader;
        private DataTable dtTables;
        private DataTable dtFields;
        private DataTable dtJoinTables;
        private DataTable dtConditions;
        /// <summary>
        /// Scratch reference reused for each column whose settings need no later access.
        /// </summary>
        private DataColumn dc;
        /// <summary>
        /// Kept column references are needed for the relations below and, on import, for typed
        /// lookups of IDs in Fields and Conditions rows.
        /// </summary>
        private DataColumn dcTbl_TblID;
        private DataColumn dcFld_FldID;
        private DataColumn dcFld_TblID;
        private DataColumn dcCnd_TblJnID;
        private DataColumn dcCnd_FldID;
        private DataColumn dcJnTbl_TblID;
        private DataColumn dcJnTbl_TblJnID;
        private DataColumn dcJnTbl_JnClmID;
        private DataColumn dcJnTbl_JnTblID;

        /// <summary>
        /// Schema objects supply column names for parameters and row access, and the query builder
        /// in ExportReport joins them by these aliases.
        /// </summary>
        private TabelleTable tbt = new TabelleTable("t");
        private TablejoinTable tjt = new TablejoinTable("tj");
        private BenutzerreportTable brt = new BenutzerreportTable("br");
        private DatenbankfelderTable dft = new DatenbankfelderTable("df");
        private FilterconditionTable fct = new FilterconditionTable("fc");

        /// <summary>
        /// Reset only at the start of ImportReport; ExportReport sets it on a write failure but
        /// never clears it.
        /// </summary>
        private string errorMsg = "";
        /// <summary>
        /// Created on first use and then reused, so the filter and the last chosen file name carry
        /// over to later calls.
        /// </summary>
        private OpenFileDialog openFileDlg;
        private SaveFileDialog saveFileDlg;

        public XMLExport()
        {
        }

        public string ErrorMsg
        {
            get
            {
                return errorMsg;
            }
        }

        /// <summary>
        /// Doubles backslashes, then single quotes, so a value can sit inside a quoted SQL literal;
        /// for example O'Brien becomes O''Brien. A null argument throws on ToString, while DBNull
        /// becomes an empty string.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return value.ToString().Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Builds a fresh DataSet with five tables; attribute-mapped columns become XML attributes,
        /// the others child elements. The primary keys and relations add unique and foreign key
        /// constraints that are checked as rows are added or read. A Fields row whose TableID has
        /// no Tables row is therefore rejected, as is a JoinTables row that names a JoinTableID not
        /// yet present. The Version parameter is not used.
        /// </summary>
        private void CreateDataTables(int Version)
        {
            // The DataSet name becomes the XML root element of the file.
            ds = new DataSet("CustomReport");

            dtHeader = ds.Tables.Add("Header");
            dc = dtHeader.Columns.Add("FormatVersion", typeof(int));
            dc.ColumnMapping = MappingType.Attribute;
            dc.AllowDBNull = false;
            dc = dtHeader.Columns.Add("Name");
            dc.ColumnMapping = MappingType.Attribute;
            dc.AllowDBNull = false;
            dc = dtHeader.Columns.Add("Comment");
            dc = dtHeader.Columns.Add("ModulID", typeof(int));
            dc.AllowDBNull = false;
            dc = dtHeader.Columns.Add("FormName");
            dc = dtHeader.Columns.Add("FormID", typeof(int));
            dc = dtHeader.Columns.Add("FENVITO_Version");
            dc.ColumnMapping = MappingType.Attribute;
            dc.AllowDBNull = false;
            dc = dtHeader.Columns.Add("Optimize", typeof(bool));
            dc.AllowDBNull = false;

            dtTables = ds.Tables.Add("Tables");
            dc = dtTables.Columns.Add("Name");
            dc.AllowDBNull = false;
            dcTbl_TblID = dtTables.Columns.Add("TableID", typeof(int));
            dcTbl_TblID.ColumnMapping = MappingType.Attribute;
            dcTbl_TblID.AllowDBNull = false;
            dtTables.PrimaryKey = new DataColumn[] { dcTbl_TblID };

            dtFields = ds.Tables.Add("Fields");
            dc = dtFields.Columns.Add("Name");
            dc.AllowDBNull = false;
            dcFld_FldID = dtFields.Columns.Add("FieldID", typeof(int));
            dcFld_FldID.ColumnMapping = MappingType.Attribute;
            dcFld_FldID.AllowDBNull = false;
            dcFld_TblID = dtFields.Columns.Add("TableID", typeof(int));
            dcFld_TblID.ColumnMapping = MappingType.Attribute;
            dcFld_TblID.AllowDBNull = false;
            dc = dtFields.Columns.Add("Descr");
            dc.AllowDBNull = false;
            dc = dtFields.Columns.Add("Type", typeof(int));
            dc.AllowDBNull = false;
            dtFields.PrimaryKey = new DataColumn[] { dcFld_FldID };

            dtJoinTables = ds.Tables.Add("JoinTables");
            dcJnTbl_TblJnID = dtJoinTables.Columns.Add("TableJoinID", typeof(int));
            dcJnTbl_TblJnID.ColumnMapping = MappingType.Attribute;
            dcJnTbl_TblJnID.AllowDBNull = false;
            //PK
            dcJnTbl_TblID = dtJoinTables.Columns.Add("TableID", typeof(int));
            dcJnTbl_TblID.ColumnMapping = MappingType.Attribute;
            dcJnTbl_TblID.AllowDBNull = false;
            dc = dtJoinTables.Columns.Add("Alias");
            dc.ColumnMapping = MappingType.Attribute;
            dc.AllowDBNull = false;
            dc = dtJoinTables.Columns.Add("JoinType", typeof(byte));
            dc.AllowDBNull = false;
            dcJnTbl_JnTblID = dtJoinTables.Columns.Add("JoinTableID", typeof(int));
            //FK
            dcJnTbl_JnClmID = dtJoinTables.Columns.Add("JoinColumnID", typeof(int));
            //FK
            dtJoinTables.PrimaryKey = new DataColumn[] { dcJnTbl_TblJnID };

            dtConditions = ds.Tables.Add("Conditions");
            dcCnd_TblJnID = dtConditions.Columns.Add("TableJoinID", typeof(int));
            dcCnd_TblJnID.ColumnMapping = MappingType.Attribute;
            dcCnd_TblJnID.AllowDBNull = false;
            dcCnd_FldID = dtConditions.Columns.Add("FieldID", typeof(int));
            dcCnd_FldID.ColumnMapping = MappingType.Attribute;
            dcCnd_FldID.AllowDBNull = false;
            dc = dtConditions.Columns.Add("Condition", typeof(SByte));
            dc.AllowDBNull = false;
            dc = dtConditions.Columns.Add("Value1");
            dc.AllowDBNull = false;
            dc = dtConditions.Columns.Add("DisplayValue1");
            dc.AllowDBNull = false;
            dc = dtConditions.Columns.Add("Value2");
            dc = dtConditions.Columns.Add("DisplayValue2");

            DataRelation dr;

            // Each relation adds a foreign key on the child column, and a unique constraint on the
            // parent key when none exists; naming that constraint replaces its generated name.
            dr = ds.Relations.Add("Tables_Fields", dcTbl_TblID, dcFld_TblID);
            dr.ParentKeyConstraint.ConstraintName = "PK_Tables_TableID";

            dr = ds.Relations.Add("Tables_JoinTable", dcTbl_TblID, dcJnTbl_TblID);

            // Self-relation: a join row's JoinTableID must be null or name an existing
            // TableJoinID, which is why ExportReport reorders join rows before adding them.
            dr = ds.Relations.Add("JoinTables_JoinTables", dcJnTbl_TblJnID, dcJnTbl_JnTblID);
            dr.ParentKeyConstraint.ConstraintName = "PK_JoinTables_TableJoinID";

            dr = ds.Relations.Add("JoinTables_Condition", dcJnTbl_TblJnID, dcCnd_TblJnID);

            dr = ds.Relations.Add("Fields_JoinColumnID", dcFld_FldID, dcJnTbl_JnClmID);
            dr.ParentKeyConstraint.ConstraintName = "PK_Fields_FieldID";

            dr = ds.Relations.Add("Fields_CondFieldID", dcFld_FldID, dcCnd_FldID);

            // Constraint violations now throw during row adds and ReadXml, and ImportReport turns
            // those into a -1 result.
            ds.EnforceConstraints = true;
        }

        //Rückgabe: -1 => Fehler; 0 => Cancel; 1 => OK
        public int ImportReport(DB_Connection Dbc, string XMLString)
        {
            // With a null XMLString the user picks a file; otherwise the string is parsed. The
            // data is read twice, once for the Header only and once into the typed schema.
            // Database IDs are then resolved by table and field name, and the report is inserted
            // with new IDs.
            errorMsg = "";
            if (XMLString == null)
            {
                if (openFileDlg == null)
                {
                    openFileDlg = new OpenFileDialog();
                    openFileDlg.Filter = "FENVITO Report (*.xbr)|*.xbr";                    
                }
                if (openFileDlg.ShowDialog() != DialogResult.OK)
                {
                    return 0;
                }
            }

            // Clearing the tables lets a second import add a fresh Header table without a
            // duplicate-name error.
            if (ds2 == null)
            {
                ds2 = new DataSet();
            }
            else
            {
                ds2.Tables.Clear();
            }
            DataTable dtHeader2 = ds2.Tables.Add("Header");
            int version;
            try
            {
                if (XMLString != null)
                {
                    dtHeader2.ReadXml(new StringReader(XMLString));
                }
                else
                {
                    dtHeader2.ReadXml(openFileDlg.FileName);
                }
                // Throws when the file has no Header row or no numeric FormatVersion.
                version = Convert.ToInt32(dtHeader2.Rows[0]["FormatVersion"]);
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                Trace.WriteLine(errorMsg);
                return -1;
            }

            CreateDataTables(version);
            try
            {
                if (XMLString != null)
                {
                    // IgnoreSchema discards the file's inline XSD and loads the data into the
                    // schema from CreateDataTables, so primary key or relation violations throw
                    // here and yield -1.
                    ds.ReadXml(new StringReader(XMLString), XmlReadMode.IgnoreSchema);
                }
                else
                {
                    ds.ReadXml(openFileDlg.FileName, XmlReadMode.IgnoreSchema);
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                Trace.WriteLine(ex.Message);
                return -1;
            }
            
            dtHeader = ds.Tables["Header"];
            dtTables = ds.Tables["Tables"];
            // TID and FID are added after loading because they are not part of the file; they hold
            // the target database's IDs for the matched rows.
            dtTables.Columns.Add("TID", typeof(int));
            dtFields = ds.Tables["Fields"];
            dtFields.Columns.Add("FID", typeof(int));
            dtFields.Columns.Add("TID", typeof(int));
            dtJoinTables = ds.Tables["JoinTables"];
            dtConditions = ds.Tables["Conditions"];

            // Builds the IN list of all table names, starting with an empty name.
            StringBuilder tables = new StringBuilder("('',");
            foreach (DataRow dr in dtTables.Rows)
            {
                tables.AppendFormat("'{0}',", EscapeSql(dr["Name"]));
            }
            // Replaces the trailing comma with the closing bracket, e.g. "('','a','b'," becomes
            // "('','a','b')". The empty name keeps the list valid for a file with no table rows.
            tables[tables.Length - 1] = ')';
            
            // One query fetches the IDs of all named tables that exist in the target database.
            FenvitoDataTable rt = new FenvitoDataTable(Dbc, "SELECT TabelleID, aTabellenName FROM tabelle WHERE aTabellenName IN " + tables.ToString());
            int tid;
            // Maps file TableID to target TabelleID for found tables only; the Tables primary key
            // keeps file IDs unique, so Add cannot meet a duplicate.
            Dictionary<int, int> tables2 = new Dictionary<int, int>(dtTables.Rows.Count);
            foreach (DataRow dr in dtTables.Rows)
            {
                if (rt.Locate("aTabellenName", dr["Name"].ToString()))
                {
                    tid = rt.GetInt32("TabelleID");
                    dr["TID"] = tid;
                    tables2.Add((int)dr["TableID"], tid);
                }
                else
                {
                    // Unmatched tables get -1, which the join rows copy as their TabelleID below.
                    dr["TID"] = -1;
                }
            }

            // Counts fields that could not be mapped, either because their table is unknown or
            // because the field name is not found in that table.
            int cor = 0;
            DataReaderEx rtf;
            // Maps file FieldID to the target DatenbankfeldID; later lookups for join columns and
            // conditions use it.
            Dictionary<int, int> columns = new Dictionary<int, int>(dtFields.Rows.Count);
            foreach (DataRow dr in dtFields.Rows)
            {
                if (tables2.TryGetValue((int)dr[dcFld_TblID], out tid))
                {
                    // Only the first matching row is used.
                    using (rtf = Dbc.getResultReaderEx("SELECT DatenbankfeldID,TabelleID FROM datenbankfelder WHERE aFeld = '" + EscapeSql(dr["Name"]) + "' AND TabelleID=" + tid))
                    {
                        if (rtf.Read())
                        {
                            columns.Add((int)dr[dcFld_FldID], rtf.GetInt32(0));
                            dr["FID"] = rtf.GetInt32(0);
                            dr["TID"] = rtf.GetInt32(1);
                            // Skips the failure count for a field that was mapped.
                            continue;
                        }
                    }
                }
                cor++;
            }
            if (cor > 0) //Der Bericht meldet fehlerhafte Spalten + eingegangene Spalten als falsch um möglichst viel des Berichts zu übernehmen
            {
                foreach (DataRow dr in dtFields.Rows)
                {
                    if (dr["FID"].Equals(DBNull.Value) || dr["TID"].Equals(DBNull.Value))
                    {
                        cor++;
                    }
                }
            }

            try
            {
                // All inserts below run in one transaction and are rolled back together if any
                // step throws.
                Dbc.BeginTransaction();
                DataRow dr = dtHeader.Rows[0];
                // Inserts the report row and returns its new ID, which every join and condition
                // row links to; Versionhash gets the column default.
                int rid = Dbc.InsertValues_ID("benutzerreport",
                    new Parameter(brt.aBezeichnung.ColumnName, dr["Name"]),
                    new Parameter(brt.aBemerkungen.ColumnName, dr["Comment"].ToString()),
                    new Parameter(brt.FormularID.ColumnName, dr["FormID"]),
                    new Parameter(brt.ModulID.ColumnName, dr["ModulID"]),
                    new Parameter(brt.Versionhash.ColumnName, DBDefaultValue.Value));

                bool foundTable = false;
                // An empty result set with the table's columns, keyed on TableJoinID, collects the
                // new join rows for a batch Update.
                FenvitoDataTable rtj = new FenvitoDataTable(Dbc, "tablejoin", "SELECT * FROM tablejoin WHERE FALSE", null, "TableJoinID");
                foreach (DataRow dr2 in dtJoinTables.Rows)
                {
                    // The first pass fills only report, table, alias and join type; JoinTableID
                    // and JoinColumnID need new IDs of other rows, which exist only after this
                    // Update.
                    rtj.AddRow();
                    rtj["BenutzerReportID"] = rid;
                    foundTable = false;
                    //TableID aus Tablestable wird auf neue TabelleID übersetzt
                    foreach (DataRow dr3 in dtTables.Rows)
                    {
                        if (dr2["TableID"].Equals(dr3["TableID"]))
                        {
                            rtj["TabelleID"] = dr3["TID"];
                            foundTable = true;
                            break;
                        }
                    }
                    if (!foundTable)
                    {
                        // Reached only when no Tables row has the join's TableID, which the
                        // Tables_JoinTable relation normally prevents.
                        rtj["TabelleID"] = null;
                    }
                    rtj["aAlias"] = dr2["Alias"];
                    rtj["eJoinType"] = dr2["JoinType"];
                }
                rtj.Update();

                int newJtID;
                string alias;
                // Maps file TableJoinID to the new database TableJoinID by matching aliases. If
                // two file rows share an alias, both database rows match the first one, the second
                // Add throws and the whole import is rolled back.
                Dictionary<int, int> joins = new Dictionary<int, int>(rtj.RowCount);
                rtj.First();
                while (!rtj.EOF) //erste Schleife für TableJoinID
                {
                    alias = rtj.GetString("aAlias");
                    foundTable = false;
                    foreach (DataRow dr2 in dtJoinTables.Rows)
                    {
                        if (dr2["Alias"].ToString() == alias)
                        {
                            newJtID = rtj.GetInt32("TableJoinID");
                            joins.Add((int)dr2["TableJoinID"], newJtID);
                            foundTable = true;
                            break;
                        }
                    }
                    if (!foundTable)
                    {
                        rtj["TabelleID"] = null;
                    }
                    rtj.Next();
                }
                rtj.First();
                object o;
                // Second pass: with all new IDs known, each row's JoinTableID and JoinColumnID are
                // translated; a reference with no mapping leaves the column unset.
                while (!rtj.EOF) //zweite Schleife für JoinTableID und JoinColumnID
                {
                    alias = rtj.GetString("aAlias");
                    foundTable = false;
                    foreach (DataRow dr2 in dtJoinTables.Rows)
                    {
                        if (dr2["Alias"].ToString() == alias)
                        {
                            o = dr2["JoinTableID"];
                            if (!(o is DBNull))
                            {
                                if (joins.TryGetValue((int)o, out newJtID))
                                {
                                    rtj["JoinTableID"] = newJtID;
                                }
                                else
                                {
                                    newJtID = -1;
                                }
                            }
                            o = dr2["JoinColumnID"];
                            if (!(o is DBNull))
                            {
                                if (columns.TryGetValue((int)o, out newJtID))
                                {
                                    rtj["JoinColumnID"] = newJtID;
                                }
                                else
                                {
                                    newJtID = -1;
                                }
                            }
                            foundTable = true;
                            break;
                        }
                    }
                    if (!foundTable)
                    {
                        rtj["TabelleID"] = null;
                    }
                    rtj.Next();
                }                
                // Writes the translated references from the second pass.
                rtj.Update();
                
                foundTable = false;
                foreach (DataRow dr2 in dtConditions.Rows)
                {
                    foundTable = false;
                    //TableJoinID und FieldID aus den JoinTables und Fields wird auf neue TableID und FieldID übersetzt
                    if (joins.TryGetValue((int)dr2[dcCnd_TblJnID], out newJtID) && columns.TryGetValue((int)dr2[dcCnd_FldID], out tid))
                    {
                        Dbc.InsertValues("filtercondition",
                            new Parameter(fct.BenutzerReportID.ColumnName, rid),
                            new Parameter(fct.TableID.ColumnName, newJtID),
                            new Parameter(fct.FieldID.ColumnName, tid),
                            new Parameter(fct.eConditionType.ColumnName, dr2["Condition"]),
                            new Parameter(fct.aWert1.ColumnName, dr2["Value1"]),
                            new Parameter(fct.aAnzeigeWert1.ColumnName, dr2["DisplayValue1"]),
                            new Parameter(fct.aWert2.ColumnName, DBNull.Value.Equals(dr2["Value2"]) ? "" : dr2["Value2"]),
                            new Parameter(fct.aAnzeigeWert2.ColumnName, DBNull.Value.Equals(dr2["DisplayValue2"]) ? "" : dr2["DisplayValue2"])
                        );
                    }
                    else
                    {
                        cor++;
                    }
                }
                Dbc.Commit();
            }
            catch (Exception ex)
            {
                // Undoes the report, joins and conditions inserted so far, so a failed import
                // leaves no partial report.
                Dbc.Rollback();
                errorMsg = ex.Message;
                return -1;
            }
            return 1;
        }

        //Rückgabe: -1 => Fehler; 0 => Cancel; 1 => OK
        public int ExportReport(DB_Connection Dbc, int ReportTableID)
        {
            // ReportTableID is an int, so concatenating it cannot inject SQL; the left join keeps
            // reports without a form. When no report matches, the method returns -1 and ErrorMsg
            // is not updated.
            FenvitoDataTable rBrt = new FenvitoDataTable(Dbc, "SELECT b.*, f.aName AS aFormularName FROM benutzerreport b LEFT JOIN formulare f ON f.FormularID=b.FormularID WHERE BenutzerReportID=" + ReportTableID);

            if (rBrt.RowCount == 0)
            {
                return -1;
            }

            // Only the first export proposes a file name: the report name with invalid file name
            // characters replaced by spaces, so "A/B" becomes "A B". Later exports keep the
            // previous name.
            if (saveFileDlg == null)
            {
                saveFileDlg = new SaveFileDialog();
                string name = rBrt.GetString("aBezeichnung");
                char[] chars = System.IO.Path.GetInvalidFileNameChars();
                foreach (char invalidChar in chars)
                {
                    name = name.Replace(invalidChar, ' ');
                }
                saveFileDlg.FileName = name;
                saveFileDlg.Filter = "FENVITO Report (*.xbr)|*.xbr";
            }
            if (saveFileDlg.ShowDialog() != DialogResult.OK)
            {
                return 0;
            }

            // Clear removes rows but keeps the schema and constraints, so adding rows still checks
            // the relations.
            if (ds == null)
            {
                CreateDataTables(FormatVersion);
            }
            else
            {
                ds.Clear();
            }

            // Selects each table referenced by one of the report's join rows, or reached through a
            // join row by one of its filter conditions.
            SelectQuery sq = new SelectQuery();
            sq.Distinct(); //Kein Select Distinct möglich wenn das nicht Distinct sein MUSS
            sq.Select(tbt.aTabellenName, tbt.TabelleID).From(tbt);
            sq.LeftJoin(tjt, tjt.TabelleID == tbt.TabelleID);
            sq.LeftJoin(fct, fct.TableID == tjt.TableJoinID);
            sq.Where(tjt.BenutzerReportID == ReportTableID | fct.BenutzerReportID == ReportTableID);
            sq.OrderBy(tbt.TabelleID, DatabaseLibrary.Dal.SortOrder.Ascending);
            FenvitoDataTable rtt = new FenvitoDataTable(Dbc, sq.QueryString);
            // Fields used by conditions or as join columns; UNION DISTINCT removes duplicates,
            // which the Fields primary key would otherwise reject.
            FenvitoDataTable rd = new FenvitoDataTable(Dbc, "(SELECT d.* FROM datenbankfelder d JOIN filtercondition f ON f.FieldID=d.DatenbankfeldID WHERE f.BenutzerReportID=" + ReportTableID + ") UNION DISTINCT " +
                                                          "(SELECT d.* FROM datenbankfelder d JOIN tablejoin j ON d.DatenbankfeldID=j.JoinColumnID WHERE j.BenutzerReportID=" + ReportTableID + ") ORDER BY DatenbankfeldID");
            FenvitoDataTable rtj = new FenvitoDataTable(Dbc, "SELECT j.* FROM tablejoin j WHERE BenutzerReportID=" + ReportTableID + " ORDER BY eJoinType,TableJoinID,JoinTableID");
            FenvitoDataTable rf = new FenvitoDataTable(Dbc, "SELECT f.* FROM filtercondition f WHERE BenutzerReportID=" + ReportTableID);

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string versionString = string.Format("{0}.{1}.{2:D2}.{3:D2}", version.Major, version.Minor, version.Build, version.Revision);
            
            rBrt.First();
            // Values follow the column order from CreateDataTables: FormatVersion, Name, Comment,
            // ModulID, FormName, FormID, FENVITO_Version, Optimize.
            dtHeader.Rows.Add(
                FormatVersion,
                rBrt[brt.aBezeichnung.ColumnName],
                rBrt[brt.aBemerkungen.ColumnName],
                rBrt[brt.ModulID.ColumnName],
                rBrt["aFormularName"],
                rBrt[brt.FormularID.ColumnName],
                versionString,
                true);

            rtt.First();
            while (!rtt.EOF)
            {
                dtTables.Rows.Add(
                    rtt[tbt.aTabellenName.ColumnName],
                    rtt[tbt.TabelleID.ColumnName]);
                rtt.Next();
            }

            rd.First();
            while (!rd.EOF)
            {
                dtFields.Rows.Add(
                    rd[dft.aFeld.ColumnName], 
                    rd[dft.DatenbankfeldID.ColumnName],
                    rd[dft.TabelleID.ColumnName],
                    rd[dft.aBezeichnung.ColumnName],
                    rd[dft.eTyp.ColumnName]);
                rd.Next();
            }

            //Bei einer Optimierung müssen Tabellen in der richtigen Reihenfolge kommen, dh die Haupttabelle(n) zuerst
            int c = rtj.GetOrdinal(tjt.JoinTableID.ColumnName);
            // Makes at most 20 passes. In each pass, the first row whose JoinTableID points to a
            // row further down is moved to the end and the pass restarts; a pass without moves
            // ends the loop. For example, row id 5 referencing row id 7 that follows it is moved
            // behind row 7, so the self-relation accepts it when added.
            for (int i = 0; i < 20; i++)
            {
                bool ready = true;
                rtj.First();
                while (!rtj.EOF)
                {
                    // Locate moves the cursor, so the position is saved and restored before
                    // advancing.
                    int cur = rtj.Cursor;
                    // A null JoinTableID reads as 0 and is treated as having no parent.
                    int val = rtj.GetNullsafeInt(c);
                    if (val != 0 && rtj.Locate("TableJoinID", val.ToString()))
                    {
                        if (rtj.Cursor > cur)
                        {
                            rtj.MoveTo(cur);
                            FenvitoDataRow dr = rtj.CurrentDataRow;
                            // Appends a copy at the end and deletes the original at its old
                            // position.
                            rtj.AddDataRow(dr);
                            rtj.DeleteRow(cur);
                            ready = false;
                            break;
                        }
                    }
                    rtj.MoveTo(cur);
                    rtj.Next();
                }
                if (ready)
                {
                    break;
                }
            }

            rtj.First();
            while (!rtj.EOF)
            {
                dtJoinTables.Rows.Add(
                    rtj[tjt.TableJoinID.ColumnName],
                    rtj[tjt.TabelleID.ColumnName],
                    rtj[tjt.aAlias.ColumnName],
                    rtj.GetByte(tjt.eJoinType.ColumnName),
                    rtj[tjt.JoinTableID.ColumnName],
                    rtj[tjt.JoinColumnID.ColumnName]);
                rtj.Next();
            }

            string value2;
            rf.First();
            while (!rf.EOF)
            {
                // An empty second value exports both Value2 and DisplayValue2 as missing; import
                // turns them back into empty strings.
                value2 = rf.GetString(fct.aWert2.ColumnName);
                dtConditions.Rows.Add(
                    rf[fct.TableID.ColumnName],
                    rf[fct.FieldID.ColumnName],
                    rf[fct.eConditionType.ColumnName],
                    rf[fct.aWert1.ColumnName],
                    rf[fct.aAnzeigeWert1.ColumnName],
                    value2 == "" ? DBNull.Value : rf[fct.aWert2.ColumnName],
                    value2 == "" ? DBNull.Value : rf[fct.aAnzeigeWert2.ColumnName]);
                rf.Next();
            }

            try
            {
                string path = saveFileDlg.FileName;
                // The check is case-sensitive, so a name ending in ".XBR" gets ".xbr" appended.
                if (!path.EndsWith(".xbr"))
                {
                    path += ".xbr";
                }
                // The inline schema is written for other readers; ImportReport reads with
                // IgnoreSchema.
                ds.WriteXml(path, XmlWriteMode.WriteSchema);
                return 1;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return -1;
            }
        }
    }
}
