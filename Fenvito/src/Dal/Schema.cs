/*
 * Column maps for five tables. Each class passes its table name and the caller's alias to the
 * Table base constructor, then fills one readonly Column field per column through the base's
 * Column method, so each field is set once per instance.
 */
using WindowsControlLibrary.Dal;

namespace Fenvito.Dal.Schema
{
	public class TabelleTable : Table
	{
		public readonly Column TabelleID, aTabellenName;

		public TabelleTable(string alias) : base("tabelle", alias)
		{
			// Each field repeats the string given to Column; renaming a field alone does not
			// change which column it names.
			TabelleID = Column("TabelleID");
			aTabellenName = Column("aTabellenName");
		}
	}

	public class TablejoinTable : Table
	{
		public readonly Column TableJoinID, BenutzerReportID, TabelleID, aAlias, eJoinType, JoinTableID, JoinColumnID;

		public TablejoinTable(string alias) : base("tablejoin", alias)
		{
			TableJoinID = Column("TableJoinID");
			BenutzerReportID = Column("BenutzerReportID");
			TabelleID = Column("TabelleID");
			aAlias = Column("aAlias");
			eJoinType = Column("eJoinType");
			JoinTableID = Column("JoinTableID");
			JoinColumnID = Column("JoinColumnID");
		}
	}

	public class BenutzerreportTable : Table
	{
		public readonly Column aBezeichnung, aBemerkungen, FormularID, ModulID, Versionhash;

		public BenutzerreportTable(string alias) : base("benutzerreport", alias)
		{
			aBezeichnung = Column("aBezeichnung");
			aBemerkungen = Column("aBemerkungen");
			FormularID = Column("FormularID");
			ModulID = Column("ModulID");
			Versionhash = Column("Versionhash");
		}
	}

	public class DatenbankfelderTable : Table
	{
		public readonly Column DatenbankfeldID, TabelleID, aFeld, aBezeichnung, eTyp;

		public DatenbankfelderTable(string alias) : base("datenbankfelder", alias)
		{
			DatenbankfeldID = Column("DatenbankfeldID");
			TabelleID = Column("TabelleID");
			aFeld = Column("aFeld");
			aBezeichnung = Column("aBezeichnung");
			eTyp = Column("eTyp");
		}
	}

	public class FilterconditionTable : Table
	{
		public readonly Column BenutzerReportID, TableID, FieldID, eConditionType, aWert1, aAnzeigeWert1, aWert2, aAnzeigeWert2;

		public FilterconditionTable(string alias) : base("filtercondition", alias)
		{
			// Here the ids are named TableID and FieldID, not TabelleID as in the other classes;
			// the string passed to Column decides the column.
			BenutzerReportID = Column("BenutzerReportID");
			TableID = Column("TableID");
			FieldID = Column("FieldID");
			eConditionType = Column("eConditionType");
			aWert1 = Column("aWert1");
			aAnzeigeWert1 = Column("aAnzeigeWert1");
			aWert2 = Column("aWert2");
			aAnzeigeWert2 = Column("aAnzeigeWert2");
		}
	}
}
