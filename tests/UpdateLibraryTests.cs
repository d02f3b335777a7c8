using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using DatabaseLibrary;
using Fenvito.Berichtsgenerator;
using UpdateLibrary;
using Xunit;

public class UpdateLibraryTests
{
	static readonly string temp = Path.Combine(Path.GetTempPath(), "updatelib_tests") + "/";

	static UpdateLibraryTests()
	{
		Directory.CreateDirectory(temp);
		Database_Pair.stream_path = temp;
		// Toolz.Decompress_Raw loads libbz2.dll from the program folder, here the test host's.
		string lib = Path.Combine(Application.StartupPath, "libbz2.dll");
		if (!File.Exists(lib))
			File.Copy(typeof(WindowsControlLibrary.Bzip2.BzipStream).Assembly.Location, lib);
	}

	/// <summary>
	/// A report over two tables with a join, a join column and a filter condition, exported
	/// through the save dialog to an .xbr file.
	/// </summary>
	static string ExportReport()
	{
		DB_Connection dbc = Db.Fresh("rep_a", "tenant",
			"INSERT INTO tabelle VALUES (1,'kunde'),(2,'lager')",
			"INSERT INTO datenbankfelder VALUES (10,1,'KundeID','Nummer',1),(11,1,'nam','Name',2),(20,2,'KundeID','Kunde',1)",
			"INSERT INTO formulare VALUES (5,'Kundenliste')",
			"INSERT INTO benutzerreport VALUES (1,'Kunden und Lager','Bemerkung',5,3,'x')",
			// Join 100 refers to join 101, which comes later: the export writes 101 first.
			"INSERT INTO tablejoin VALUES (100,1,2,'l',0,101,20),(101,1,1,'k',0,NULL,NULL)",
			"INSERT INTO filtercondition VALUES (1,1,101,11,2,'H%','Huber','','')");
		string path = temp + "bericht.xbr";
		File.Delete(path);
		int ret = 0;
		Assert.Equal(1, Dialogs.Answer(() => ret = new XMLExport().ExportReport(dbc, 1), f => Dialogs.FileName(f, temp + "bericht")));
		Assert.Equal(1, ret);
		Assert.Equal(-1, new XMLExport().ExportReport(dbc, 99));
		dbc.Close();
		return path;
	}

	static void AssertReportImported(DB_Connection dbc)
	{
		Assert.Equal("Kunden und Lager|Bemerkung|3", dbc.gettext("SELECT CONCAT_WS('|',aBezeichnung,aBemerkungen,ModulID) FROM benutzerreport"));
		// Tables and fields are mapped by name onto the IDs of this database (kunde 8, lager 7).
		Assert.Equal("8", dbc.gettext("SELECT TabelleID FROM tablejoin WHERE aAlias='k' AND JoinTableID IS NULL"));
		Assert.Equal("7|40", dbc.gettext("SELECT CONCAT_WS('|',l.TabelleID,l.JoinColumnID) FROM tablejoin l JOIN tablejoin k ON k.TableJoinID=l.JoinTableID WHERE l.aAlias='l' AND k.aAlias='k'"));
		Assert.Equal("31|Huber", dbc.gettext("SELECT CONCAT_WS('|',f.FieldID,f.aAnzeigeWert1) FROM filtercondition f JOIN tablejoin k ON k.TableJoinID=f.TableID WHERE k.aAlias='k'"));
	}

	static string[] reportTables = new string[] {
		"INSERT INTO tabelle VALUES (7,'lager'),(8,'kunde')",
		"INSERT INTO datenbankfelder VALUES (30,8,'KundeID','Nummer',1),(31,8,'nam','Name',2),(40,7,'KundeID','Kunde',1)" };

	[Fact]
	public void Report_ExportThenImportIntoOtherTenant()
	{
		string path = ExportReport();
		DB_Connection dbc = Db.Fresh("rep_b", "tenant", reportTables);
		int ret = 0;
		Assert.Equal(1, Dialogs.Answer(() => ret = new XMLExport().ImportReport(dbc, null), f => Dialogs.FileName(f, path)));
		Assert.Equal(1, ret);
		AssertReportImported(dbc);

		XMLExport x = new XMLExport();
		Assert.Equal(-1, x.ImportReport(dbc, "<CustomReport><Header FormatVersion=\"1\""));
		Assert.NotEqual("", x.ErrorMsg);
		Assert.Equal("1", dbc.gettext("SELECT COUNT(*) FROM benutzerreport"));
	}
}
