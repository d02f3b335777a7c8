/*
 * Tests the update library end to end against MariaDB. A report is exported to an .xbr file and
 * imported into a tenant whose table and field IDs differ. An update package is built from a
 * reference database, an old tenant and an update database, and it then brings another copy of the
 * old tenant to the reference structure while keeping its data. A last test round-trips view,
 * procedure, function and table definitions through their scripts, and the tenant list tests also
 * use MakePackage and Tenant.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DatabaseLibrary;
using Fenvito.Berichtsgenerator;
using UpdateLibrary;
using Xunit;

public class UpdateLibraryTests
{
	/// <summary>
	/// Package files and exports land here; the static constructor points Database_Pair.stream_path
	/// at it.
	/// </summary>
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
		// Source IDs: tables kunde 1 and lager 2, fields 10, 11 and 20.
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
		// The save dialog gets the name without an extension, and the file is expected under
		// bericht.xbr.
		Assert.Equal(1, Dialogs.Answer(() => ret = new XMLExport().ExportReport(dbc, 1), f => Dialogs.FileName(f, temp + "bericht")));
		Assert.Equal(1, ret);
		// An unknown report ID gives -1.
		Assert.Equal(-1, new XMLExport().ExportReport(dbc, 99));
		dbc.Close();
		return path;
	}

	static void AssertReportImported(DB_Connection dbc)
	{
		Assert.Equal("Kunden und Lager|Bemerkung|3", dbc.gettext("SELECT CONCAT_WS('|',aBezeichnung,aBemerkungen,ModulID) FROM benutzerreport"));
		// Tables and fields are mapped by name onto the IDs of this database (kunde 8, lager 7).
		Assert.Equal("8", dbc.gettext("SELECT TabelleID FROM tablejoin WHERE aAlias='k' AND JoinTableID IS NULL"));
		// Join column 20 of the source, lager's KundeID, must arrive as 40.
		Assert.Equal("7|40", dbc.gettext("SELECT CONCAT_WS('|',l.TabelleID,l.JoinColumnID) FROM tablejoin l JOIN tablejoin k ON k.TableJoinID=l.JoinTableID WHERE l.aAlias='l' AND k.aAlias='k'"));
		// The filter on field 11, kunde's nam, must arrive as field 31 with its display value.
		Assert.Equal("31|Huber", dbc.gettext("SELECT CONCAT_WS('|',f.FieldID,f.aAnzeigeWert1) FROM filtercondition f JOIN tablejoin k ON k.TableJoinID=f.TableID WHERE k.aAlias='k'"));
	}

	/// <summary>
	/// Target IDs differ from the source (8 and 7 instead of 1 and 2; fields 30, 31 and 40 instead
	/// of 10, 11 and 20), so copied raw IDs would fail the checks; Tenant reuses both statements.
	/// </summary>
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
		// A truncated document is refused with an error message and leaves the one imported report
		// as the only row.
		Assert.Equal(-1, x.ImportReport(dbc, "<CustomReport><Header FormatVersion=\"1\""));
		Assert.NotEqual("", x.ErrorMsg);
		Assert.Equal("1", dbc.gettext("SELECT COUNT(*) FROM benutzerreport"));
	}

	/// <summary>
	/// The reference database of the new version: kunde renamed to kunden with nam renamed to name,
	/// lager changed (menge, ort, keys, a foreign key to kunden), artikel added, altlast dropped.
	/// </summary>
	static DB_Connection Reference(string version)
	{
		return Db.Fresh("upd_neu", "tenant",
			"INSERT INTO mandant (aName,aFenvitoVersion) VALUES ('Referenz','" + version + "')",
			"CREATE TABLE kunden (KundeID INT NOT NULL AUTO_INCREMENT, name VARCHAR(80) NOT NULL DEFAULT '', PRIMARY KEY (KundeID)) ENGINE=InnoDB DEFAULT CHARSET=latin1",
			"CREATE TABLE lager (LagerID INT NOT NULL AUTO_INCREMENT, KundeID INT NULL, menge DECIMAL(10,2) NOT NULL DEFAULT 0.00, ort VARCHAR(40) NOT NULL DEFAULT '', PRIMARY KEY (LagerID), KEY ix_ort (ort), CONSTRAINT fk_lager_kunde FOREIGN KEY (KundeID) REFERENCES kunden (KundeID) ON DELETE CASCADE) ENGINE=InnoDB DEFAULT CHARSET=latin1",
			"CREATE TABLE artikel (ArtikelID INT NOT NULL AUTO_INCREMENT, aName VARCHAR(80) NOT NULL DEFAULT '', PRIMARY KEY (ArtikelID), UNIQUE KEY ux_name (aName), KEY ix_name (aName)) ENGINE=InnoDB DEFAULT CHARSET=latin1");
	}

	/// <summary>
	/// The old tenant at version 4.0.0: kunde with nam, lager with an INT menge, the alt column and
	/// key ix_alt, the altlast table, bereiche row 0 'Alle', and one customer Huber with stock 5 in
	/// 'Halle'.
	/// </summary>
	internal static DB_Connection Tenant(string name)
	{
		string[] more = new string[] {
			"INSERT INTO mandant (aName,aFenvitoVersion) VALUES ('Mandant','4.0.0')",
			"INSERT INTO bereiche (BereicheID,aBez) VALUES (0,'Alle')",
			"CREATE TABLE kunde (KundeID INT NOT NULL AUTO_INCREMENT, nam VARCHAR(80) NOT NULL DEFAULT '', PRIMARY KEY (KundeID)) ENGINE=InnoDB DEFAULT CHARSET=latin1",
			"INSERT INTO kunde (nam) VALUES ('Huber')",
			"CREATE TABLE lager (LagerID INT NOT NULL AUTO_INCREMENT, KundeID INT NULL, menge INT NOT NULL DEFAULT 0, alt VARCHAR(10) NOT NULL DEFAULT '', PRIMARY KEY (LagerID), KEY ix_alt (alt)) ENGINE=InnoDB DEFAULT CHARSET=latin1",
			"INSERT INTO lager (KundeID,menge,alt) VALUES (1,5,'Halle')",
			"CREATE TABLE altlast (ID INT NOT NULL, PRIMARY KEY (ID)) ENGINE=InnoDB DEFAULT CHARSET=latin1",
			reportTables[0], reportTables[1] };
		return Db.Fresh(name, "tenant", more);
	}

	static string Structure(DB_Connection dbc)
	{
		// Reads every table of the connection and joins their create and constraint scripts, so
		// two databases of the same structure give the same text.
		DatabaseDef d = new DatabaseDef();
		d.Build(dbc, "SHOW FULL TABLES");
		string s = "";
		foreach (TableDef td in d.tblDef)
		{
			s += td.Create_Script() + "\n";
			foreach (ConstraintDef cd in td.Constraints)
				s += cd.Add_Script(ref td.constraintNames);
		}
		return s;
	}

	/// <summary>
	/// Makes the update package of the version in the program folder from the reference, a tenant and the
	/// update database, as the package maker drives Database_Pair.
	/// </summary>
	internal static Database_Pair MakePackage(string version)
	{
		string xbr = File.ReadAllText(ExportReport());
		// The update database holds one update row for the version, a script for position 0 (its
		// doubled quotes are the SQL escape inside the literal), the stored renames kunde to
		// kunden and altlast to an empty name, and nam to name.
		DB_Connection upd = Db.Fresh("upd_upd", "update",
			"INSERT INTO updates (aVersion) VALUES ('" + version + "')",
			"INSERT INTO scripts (UpdateID,Position,Statements) VALUES (1,0,'UPDATE bereiche SET aBez=''Übersicht Größe'' WHERE BereicheID=0;')",
			"INSERT INTO tabellen_zuo (UpdateID,aName,aName_Neu) VALUES (1,'kunde','kunden'),(1,'altlast','')",
			"INSERT INTO felder_zuo (TabelleID,aName,aName_Neu) VALUES (1,'nam','name')");
		// The exported XML goes in as a parameter, so its quotes need no escaping.
		upd.nonquery("INSERT INTO xbr (UpdateID,XML) VALUES (1,@p0)", new Parameter("p0", xbr));
		// Old package files of this version are removed, so the existence checks see only files
		// this run wrote.
		foreach (string f in Directory.GetFiles(temp, "DBUpdate_" + Database_Pair.FileVersion(version) + "_*"))
			File.Delete(f);
		Database_Pair dp = new Database_Pair(Reference(version), Tenant("upd_alt"), upd, version, false, false, true, false, false);
		int steps = 0;
		// Counts progress events; at least one is expected.
		dp.Progress += (s, e) => steps++;
		Assert.Equal(0, Dialogs.Answer(() =>
		{
			dp.Scipts_n_Mapping_LoadStream(false, true, version);
			// false: the two databases still differ.
			Assert.False(dp.tabula_rasa(true));
			// The maker pairs the old field lager.alt with the new lager.ort, then compares again.
			int lager = Array.FindIndex(dp.tab_pairs, tp => tp.A.Name == "lager");
			dp.Add_FieldPair(lager, dp.tab_pairs[lager].N.sl_fielddef["ort"], dp.tab_pairs[lager].A.sl_fielddef["alt"]);
			// A pair dropped again leaves no field map behind; then the maker pairs it once more.
			dp.Drop_FieldPair(lager, dp.tab_pairs[lager].A.sl_fielddef["alt"]);
			Assert.False(dp.Tab_Field_Map.ContainsKey("lager"));
			dp.Add_FieldPair(lager, dp.tab_pairs[lager].N.sl_fielddef["ort"], dp.tab_pairs[lager].A.sl_fielddef["alt"]);
			Assert.False(dp.tabula_rasa(false));
			// Writes the package files and stores the final mappings in the update database.
			dp.SaveZ(version);
		}, f => DialogResult.Cancel));
		Assert.True(steps > 0);
		return dp;
	}

	[Fact]
	public void Package_IsWrittenWithScriptAndMappings()
	{
		Database_Pair dp = MakePackage("4.1.0");
		// Four package files, named with the version in hyphenated form.
		foreach (string kind in new string[] { "N", "TFM", "SCR", "XBR" })
			Assert.True(File.Exists(temp + "DBUpdate_4-1-0_" + kind + ".bzx"), kind);
		Encoding cp1252 = Encoding.GetEncoding(1252);
		// Both script parts are read as Windows-1252 so the umlauts of the stored script compare
		// correctly.
		string script = File.ReadAllText(dp.UpdatePath + "_0.sql", cp1252) + File.ReadAllText(dp.UpdatePath + "_1.sql", cp1252);
		// The renames, the type change of menge, the dropped table, the paired field alt to ort
		// with its key, the new table and the new foreign key all appear in the script.
		Assert.Contains("RENAME TABLE `kunde` TO `kunden`;", script);
		Assert.Contains("CHANGE COLUMN `nam` `name` varchar(80)", script);
		Assert.Contains("MODIFY COLUMN `menge` decimal(10,2)", script);
		Assert.Contains("DROP TABLE `altlast`;", script);
		Assert.Contains("CHANGE COLUMN `alt` `ort` varchar(40)", script);
		Assert.Contains("DROP KEY `ix_alt`", script);
		Assert.Contains("CREATE TABLE `artikel`", script);
		Assert.Contains("ADD CONSTRAINT  `fk_lager_kunde` FOREIGN KEY (`KundeID`) REFERENCES `kunden` (`KundeID`) ON DELETE CASCADE", script);
		// The stored script arrives with its umlauts and its quote escaping undone, and the
		// $DLL_4$ marker line is present.
		Assert.Contains("UPDATE bereiche SET aBez='Übersicht Größe'", script);
		Assert.Contains("$DLL_4$;", script);
		// The version update comes last.
		Assert.EndsWith("UPDATE mandant SET aFenvitoVersion='4.1.0';", script.Trim());

		// SaveZ keeps kunde, adds lager with its new field mapping and drops the empty altlast row.
		DB_Connection upd = Db.Root("upd_upd");
		Assert.Equal("kunde>kunden,lager>", upd.gettext("SELECT GROUP_CONCAT(CONCAT(aName,'>',aName_Neu) ORDER BY aName) FROM tabellen_zuo"));
		Assert.Equal("alt>ort,nam>name", upd.gettext("SELECT GROUP_CONCAT(CONCAT(aName,'>',aName_Neu) ORDER BY aName) FROM felder_zuo"));

		// artikel has two keys over the same column.
		Assert.Contains("artikel:  ux_name  ->  aName.", dp.aldup);
		Assert.Contains("artikel:  ix_name  ->  aName.", dp.aldup);
		dp.ExportForeignKeys(temp + "fk.txt");
		// One line per referenced table and column, a tab-indented line per referencing table and
		// column, then an empty line.
		Assert.Equal(new string[] { "kunden (KundeID):", "\t\tlager  KundeID", "" }, File.ReadAllLines(temp + "fk.txt"));

		// The maker drops kunde's field pair and pairs kunde with artikel: the stored rename follows, the field mapping goes.
		int kunde = Array.FindIndex(dp.tab_pairs, tp => tp.A.Name == "kunde");
		TableDef kundeA = dp.tab_pairs[kunde].A;
		dp.Drop_FieldPair(kunde, kundeA.sl_fielddef["nam"]);
		dp.Drop_TablePair(kunde);
		dp.Add_TablePair(dp.dbDefN.sl_tblDef["artikel"], kundeA);
		// Saved again without any window, the mappings follow the changed pairs.
		Assert.Equal(0, Dialogs.Answer(() => dp.SaveZ("4.1.0"), f => DialogResult.Cancel));
		Assert.Equal("kunde>artikel,lager>", upd.gettext("SELECT GROUP_CONCAT(CONCAT(aName,'>',aName_Neu) ORDER BY aName) FROM tabellen_zuo"));
		Assert.Equal("alt>ort", upd.gettext("SELECT GROUP_CONCAT(CONCAT(aName,'>',aName_Neu) ORDER BY aName) FROM felder_zuo"));
	}

	[Fact]
	public void Autopilot_UpdatesTenantFromPackage()
	{
		MakePackage("4.1.0");
		DB_Connection tenant = Tenant("upd_t1");
		// No reference or update database: structure, mappings, scripts and report come from the
		// package files.
		Database_Pair dp = new Database_Pair(null, tenant, null, "4.1.0", true, true, false, false, false);
		dp.Progress += (s, e) => { };
		Assert.Equal(0, Dialogs.Answer(() =>
		{
			dp.Scipts_n_Mapping_LoadStream(true, false, "4.1.0");
			Assert.True(dp.bDeserializeN);
			Assert.False(dp.tabula_rasa(true));
			Assert.False(dp.AllEqual);
			Assert.True(dp.DoUpdateDatabase());
		}, f => DialogResult.Cancel));

		tenant = Db.Root("upd_t1");
		// Compared by Structure, the updated tenant must match a fresh reference.
		Assert.Equal(Structure(Reference("4.1.0")), Structure(tenant));
		Assert.Equal("4.1.0", tenant.gettext("SELECT aFenvitoVersion FROM mandant"));
		// Data moved with the structure: nam into name, the INT 5 into DECIMAL 5.00, and alt
		// 'Halle' into ort.
		Assert.Equal("Huber|5.00|Halle", tenant.gettext("SELECT CONCAT_WS('|',k.name,l.menge,l.ort) FROM kunden k JOIN lager l ON l.KundeID=k.KundeID"));
		// One maintenance row records the update.
		Assert.Equal("4.1.0|DB-Update", tenant.gettext("SELECT CONCAT_WS('|',aVersion,aBemerkung) FROM dbwartung"));
		// The stored script of position 0 and the support stage 4 (Bereiche) ran.
		Assert.Equal("0:Übersicht Größe,1:Unternehmen", tenant.gettext("SELECT GROUP_CONCAT(CONCAT(BereicheID,':',aBez) ORDER BY BereicheID) FROM bereiche"));
		AssertReportImported(tenant);

		// Now equal: nothing to do.
		Database_Pair again = new Database_Pair(null, tenant, null, "4.1.0", true, true, false, false, false);
		again.Progress += (s, e) => { };
		Assert.Equal(0, Dialogs.Answer(() =>
		{
			again.Scipts_n_Mapping_LoadStream(true, false, "4.1.0");
			Assert.True(again.tabula_rasa(true));
		}, f => DialogResult.Cancel));
		Assert.True(again.AllEqual);
	}

	[Fact]
	public void Definitions_ParseAndScriptsRunOnMariaDB()
	{
		// The objects use forms a parser can trip on: a prefix key, a key comment, CASCADED CHECK
		// OPTION, a procedure comment with a semicolon inside quotes, a BEGIN body and a
		// single-RETURN body.
		DB_Connection dbc = Db.Fresh("upd_defs", "tenant",
			"CREATE TABLE k (KundeID INT NOT NULL AUTO_INCREMENT, nam VARCHAR(50) DEFAULT NULL, PRIMARY KEY (KundeID), KEY ix_nam (nam(10)), KEY ix_both (KundeID, nam) COMMENT 'beide') ENGINE=InnoDB DEFAULT CHARSET=latin1",
			"CREATE VIEW v AS SELECT nam FROM k WHERE KundeID > 1 WITH CASCADED CHECK OPTION",
			"CREATE PROCEDURE p(OUT x INT) COMMENT 'Anzahl; Kunden' BEGIN SELECT COUNT(*) INTO x FROM k; END",
			"CREATE FUNCTION f(s CHAR(20)) RETURNS CHAR(50) DETERMINISTIC BEGIN RETURN CONCAT('Hallo, ', s); END",
			"CREATE FUNCTION g(x INT) RETURNS INT DETERMINISTIC RETURN x + 1");
		ViewDef v = new ViewDef(dbc, "v");
		ProcedureDef p = new ProcedureDef(dbc, "p");
		FunctionDef f = new FunctionDef(dbc, "f");
		Assert.Equal("v", v.Name);
		Assert.Equal("CASCADED", v.check_option);
		Assert.Equal("p", p.Name);
		Assert.Equal("(OUT x INT)", p.proc_param);
		// The semicolon stays inside the quoted comment instead of ending the text.
		Assert.Equal("'Anzahl; Kunden'", p.comment);
		Assert.Equal("f", f.Name);
		Assert.Equal("(s CHAR(20))", f.func_param);

		foreach (string sql in new string[] { v.Drop_Script(), p.Drop_Script(), f.Drop_Script() })
			Assert.Equal(0, dbc.nonquery(sql));
		dbc.EnableExceptions();
		dbc.nonquery(v.Create_Script());
		dbc.EnableExceptions();
		dbc.nonquery(p.Create_Script());
		dbc.EnableExceptions();
		dbc.nonquery(f.Create_Script());
		dbc.EnableExceptions();
		// The view's Alter script must also run on the recreated view.
		dbc.nonquery(v.Alter_Script());
		Assert.Equal("Hallo, Welt", dbc.gettext("SELECT f('Welt')"));
		// A body of a single RETURN, and a plain WITH CHECK OPTION.
		FunctionDef g = new FunctionDef(dbc, "g");
		dbc.nonquery(g.Drop_Script());
		dbc.EnableExceptions();
		dbc.nonquery(g.Create_Script());
		Assert.Equal("2", dbc.gettext("SELECT g(1)"));
		dbc.EnableExceptions();
		dbc.nonquery(new ViewDef("CREATE ALGORITHM=UNDEFINED VIEW `w` AS SELECT nam FROM k WITH CHECK OPTION").Create_Script());
		// Recreating from the parsed scripts gives back the same stored definitions.
		Assert.Equal(v.definition, new ViewDef(dbc, "v").definition);
		Assert.Equal(p.definition, new ProcedureDef(dbc, "p").definition);

		TableDef t = new TableDef(dbc, "k");
		dbc.EnableExceptions();
		dbc.nonquery(t.Alter_Script());
		dbc.EnableExceptions();
		// Turns the table's drop script into one that drops view v, which selects from k.
		dbc.nonquery(t.Drop_Script().Replace("`k`", "`v`").Replace("TABLE", "VIEW"));
		dbc.nonquery(t.Drop_Script());
		dbc.EnableExceptions();
		dbc.nonquery(t.Create_Script());
		// The Create_Script of the table read back after recreation equals the script it was made
		// from.
		Assert.Equal(t.Create_Script(), new TableDef(dbc, "k").Create_Script());
		// Parsing the script text, without a connection, yields the charset latin1.
		Assert.Equal("latin1", new TableDef(t.Create_Script()).Charset);

		// Unknown tokens are rejected.
		Assert.Throws<Exception>(() => new FunctionDef("CREATE FUNCTION `g`() SOMETHING INT BEGIN RETURN 1; END"));
		Assert.Throws<Exception>(() => new TableDef("CREATE TABLE `x` (\n  `a` int(11) NOT NULL WHATEVER,\n) ENGINE=InnoDB"));
		Assert.Throws<Exception>(() => new TableDef("CREATE TABLE `x` (\n  `a` int(11),\n  INDEX (`a`)\n) ENGINE=InnoDB"));
		Assert.Throws<Exception>(() => new TableDef("CREATE TABLE `x` (\n  `a` int(11)\n) ENGINE=Papier"));
	}
}
