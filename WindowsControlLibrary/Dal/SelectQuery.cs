/*
 * Builds MySQL SELECT text from typed pieces. Table pairs a name with an alias, Column renders as
 * `alias`.`column`, and the column operators return Condition objects that | joins with OR.
 * SelectQuery collects these through chained calls that return the same instance, and QueryString
 * joins them in clause order.
 */
using System;
using System.Text;
using DatabaseLibrary.Dal;

namespace WindowsControlLibrary.Dal
{
	/// <summary>
	/// A database table under an alias, the base of the schema table classes.
	/// </summary>
	public class Table
	{
		public readonly string TableName;
		public readonly string Alias;

		public Table(string TableName, string Alias)
		{
			this.TableName = TableName;
			this.Alias = Alias;
		}

		/// <summary>
		/// Lets derived schema classes declare columns bound to this table's alias.
		/// </summary>
		protected Column Column(string ColumnName)
		{
			return new Column(this, ColumnName);
		}
	}

	public class Column
	{
		public readonly Table Table;
		public readonly string ColumnName;

		public Column(Table Table, string ColumnName)
		{
			this.Table = Table;
			this.ColumnName = ColumnName;
		}

		internal string Sql
		{
			get { return "`" + Table.Alias + "`.`" + ColumnName + "`"; }
		}

		/// <summary>
		/// Returns a Condition, not a bool. For example, a.x == b.y gives `a`.`x`=`b`.`y`, and the
		/// int overloads print the number as is, as in `m`.`id`&lt;&gt;5.
		/// </summary>
		public static Condition operator ==(Column a, Column b)
		{
			return new Condition(a.Sql + "=" + b.Sql);
		}

		public static Condition operator !=(Column a, Column b)
		{
			return new Condition(a.Sql + "<>" + b.Sql);
		}

		public static Condition operator ==(Column a, int b)
		{
			return new Condition(a.Sql + "=" + b);
		}

		public static Condition operator !=(Column a, int b)
		{
			return new Condition(a.Sql + "<>" + b);
		}
	}

	public class Condition
	{
		internal readonly string Sql;

		internal Condition(string Sql)
		{
			this.Sql = Sql;
		}

		public static Condition operator |(Condition a, Condition b)
		{
			// The parentheses keep the OR grouped when the result is combined further: (A OR B).
			return new Condition("(" + a.Sql + " OR " + b.Sql + ")");
		}
	}

	/// <summary>
	/// Builds a SELECT statement from tables, columns and conditions.
	/// </summary>
	public class SelectQuery
	{
		private bool distinct;
		/// <summary>
		/// Without a Select call the query returns *, and without From the FROM clause stays empty.
		/// </summary>
		private string columns = "*";
		private string from = "";
		private readonly StringBuilder joins = new StringBuilder();
		private string where = "";
		private string orderBy = "";

		public SelectQuery Distinct()
		{
			distinct = true;
			return this;
		}

		public SelectQuery Select(params Column[] Columns)
		{
			string[] names = Array.ConvertAll(Columns, c => c.Sql);
			columns = string.Join(",", names);
			return this;
		}

		public SelectQuery From(Table Table)
		{
			from = Name(Table);
			return this;
		}

		public SelectQuery LeftJoin(Table Table, Condition On)
		{
			// Joins add up in call order. Where, by contrast, replaces any earlier condition, so
			// several conditions must be joined with | first.
			joins.Append(" LEFT JOIN ").Append(Name(Table)).Append(" ON ").Append(On.Sql);
			return this;
		}

		public SelectQuery Where(Condition Condition)
		{
			where = " WHERE " + Condition.Sql;
			return this;
		}

		public SelectQuery OrderBy(Column Column, SortOrder Order)
		{
			// The first call gives " ORDER BY `t`.`a` ASC", and a second call appends ",`t`.`b`
			// DESC".
			orderBy = (orderBy == "" ? " ORDER BY " : orderBy + ",") + Column.Sql + (Order == SortOrder.Descending ? " DESC" : " ASC");
			return this;
		}

		public string QueryString
		{
			// For example, From(new Table("mandanten", "m")).Select(m.aName) gives "SELECT
			// `m`.`aName` FROM `mandanten` `m`".
			get { return "SELECT " + (distinct ? "DISTINCT " : "") + columns + " FROM " + from + joins + where + orderBy; }
		}

		private static string Name(Table Table)
		{
			return "`" + Table.TableName + "` `" + Table.Alias + "`";
		}
	}
}
