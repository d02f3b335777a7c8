using System;

namespace UpdateLibrary
{
	/// <summary>
	/// Comparison state of one old/new pair; the values are plain numbers, not bit flags.
	/// </summary>
	public enum StatusTag
	{
		None=0,
		Checked=1,
		Equal=2,Not_Equal=3,
		Add=4,Drop=5,
		Modify=6,Ren_Mdfy=7,
		Rename=8,Updated=9,
		Ignore=10,
		Custom_Drop=11
	}

	/// <summary>
	/// Bit flags for which parts of a table pair differ; Full (0x1f) sets all five bits.
	/// </summary>
	[Flags]
	public enum PairStatus
	{
		None = 0,
		Fields = 1,
		Keys = 2,
		Indices = 4,
		Constr = 8,
		KeyIdx = Keys | Indices,
		Table = 16,Full=0x1f
	}

	/// <summary>
	/// vergleicht Feld Defintionen
	/// </summary>
	public struct Field_Pair
	{
		/// <summary>
		/// N and A are the two sides of one compared field; only one of them is set when the field
		/// exists on one side only.
		/// </summary>
		public FieldDef N, A;			// 1 Eintrag im Aktuellen Status
		public StatusTag Tag;
	}


	public struct Key_Pair
	{
		public KeyDef N, A;			// 1 Eintrag im Aktuellen Status
		public StatusTag Tag;
	}


	public struct Index_Pair
	{
		public IndexDef N, A;			// 1 Eintrag im Aktuellen Status
		public StatusTag Tag;
	}


	public struct Constraint_Pair
	{
		public ConstraintDef N, A;			// 1 Eintrag im Aktuellen Status
		public StatusTag Tag;
	}

	public struct View_Pair
	{
		public ViewDef N, A;			// 1 Eintrag im Aktuellen Status
		public StatusTag Tag;
	}

	public struct Sequence_Pair
	{
		public SequenceDef N, A;			// 1 Eintrag im Aktuellen Status
		public StatusTag Tag;
	}

	public struct Procedure_Pair
	{
		public ProcedureDef N, A;			// 1 Eintrag im Aktuellen Status
		public StatusTag Tag;
	}

	public struct Function_Pair
	{
		public FunctionDef N, A;			// 1 Eintrag im Aktuellen Status
		public StatusTag Tag;
	}

	/// <summary>
	/// Pairs two table definitions; FP, KP and CP hold the per-field, per-key and per-constraint
	/// comparisons, and PStat collects the affected parts.
	/// </summary>
	public struct Table_Pair
	{
		public TableDef N, A;			// 1 Eintrag im Aktuellen Status
		public Field_Pair[] FP;
		public Key_Pair[] KP;
		public Constraint_Pair[] CP;
		public StatusTag Tag;
		public PairStatus PStat;
	}
}
