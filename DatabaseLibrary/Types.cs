using System;
using System.Globalization;

namespace DatabaseLibrary
{
	public enum DB_TYPE
	{
		MySQL,
		FenvitoPostgres,
		Ext_FenvitoDB
	}

	/// <summary>
	/// A named value for a statement; the value is always sent as a parameter.
	/// </summary>
	public class Parameter
	{
		public readonly string Name;
		public readonly object Value;

		public Parameter(string name, object value)
		{
			Name = name;
			Value = value;
		}
	}

	/// <summary>
	/// A value that stands for an SQL expression (NOW(), DEFAULT) and is written as such.
	/// </summary>
	public sealed class DBFunction
	{
		internal readonly string Sql;

		internal DBFunction(string sql)
		{
			Sql = sql;
		}
	}

	public static class DBDefaultValue
	{
		public static readonly DBFunction Value = new DBFunction("DEFAULT");
	}

	public sealed class DBFunctions
	{
		public DBFunction DateAndTime
		{
			get { return new DBFunction("NOW()"); }
		}
	}

	/// <summary>
	/// A client-side column of a FenvitoDataTable; it is never read from or written to the database.
	/// </summary>
	public class ColumnDescriptor
	{
		public readonly string Name;
		public readonly string TypeName;

		public ColumnDescriptor(string name) : this(name, null)
		{
		}

		public ColumnDescriptor(string name, string typeName)
		{
			Name = name;
			TypeName = typeName;
		}
	}

	public class FenvitoDate
	{
		private readonly DateTime value;

		public FenvitoDate(DateTime value)
		{
			this.value = value;
		}

		public DateTime Value
		{
			get { return value; }
		}

		public static explicit operator FenvitoDate(DateTime value)
		{
			return new FenvitoDate(value);
		}
	}

	public static class DbTools
	{
		/// <summary>
		/// The value as an SQL literal: quoted and escaped text, invariant number, date, NULL.
		/// </summary>
		public static string ValueToDBValue(object value)
		{
			if (value == null || value is DBNull)
				return "NULL";
			if (value is DBFunction)
				return ((DBFunction)value).Sql;
			if (value is bool)
				return (bool)value ? "1" : "0";
			if (value is DateTime)
				return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
			if (value is FenvitoDate)
				return ValueToDBValue(((FenvitoDate)value).Value);
			if (value is Enum)
				return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
			if (value is IConvertible && !(value is string) && !(value is char))
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			return "'" + value.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'";
		}
	}
}

namespace DatabaseLibrary.Dal
{
	public enum SortOrder
	{
		Ascending,
		Descending
	}
}

namespace DatabaseLibrary.Base
{
	public interface IDatensatz
	{
	}

	public interface IDatabaseRow
	{
	}
}
