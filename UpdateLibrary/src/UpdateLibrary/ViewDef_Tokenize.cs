using System;
using System.Collections.Generic;
using System.Text;

namespace UpdateLibrary
{
	public partial class ViewDef
	{
		/// <summary>
		/// Splits an SQL text into tokens at blanks and line breaks. Quoted text ('..', `..`, "..")
		/// stays whole, a quoted name right before '(' ends its token, a token that ends a line
		/// keeps its '\n', and ';' is a token of its own.
		/// </summary>
		public static string[] Tokenize(string sql, int start)
		{
			List<string> tokens = new List<string>();
			StringBuilder tok = new StringBuilder();
			int i = start;
			while (i < sql.Length)
			{
				char c = sql[i];
				if (c == '\'' || c == '"' || c == '`')
				{
					int end = i + 1;
					while (end < sql.Length)
					{
						if (sql[end] == '\\' && c != '`')
							end += 2;
						else if (sql[end] == c && end + 1 < sql.Length && sql[end + 1] == c)
							end += 2;
						else if (sql[end] == c)
							break;
						else
							end++;
					}
					end = Math.Min(end + 1, sql.Length);
					tok.Append(sql, i, end - i);
					i = end;
					if (c == '`' && i < sql.Length && sql[i] == '(')
						Flush(tokens, tok);
					continue;
				}
				switch (c)
				{
					case ' ':
					case '\t':
					case '\r':
						Flush(tokens, tok);
						break;
					case '\n':
						if (tok.Length > 0)
						{
							tok.Append('\n');
							Flush(tokens, tok);
						}
						break;
					case ';':
						Flush(tokens, tok);
						tokens.Add(";");
						break;
					default:
						tok.Append(c);
						break;
				}
				i++;
			}
			Flush(tokens, tok);
			return tokens.ToArray();
		}

		private static void Flush(List<string> tokens, StringBuilder tok)
		{
			if (tok.Length > 0)
				tokens.Add(tok.ToString());
			tok.Length = 0;
		}
	}
}
