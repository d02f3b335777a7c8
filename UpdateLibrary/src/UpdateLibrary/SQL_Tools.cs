/*
 * Parses CREATE FUNCTION and CREATE PROCEDURE statement text into fields of two classes that share
 * the Base_FP_Def base, and builds a CREATE script header from those fields. Each Build tokenizes
 * the text with ViewDef.Tokenize and keeps two aligned arrays: upper-cased tokens for keyword
 * matching and original-case tokens for stored values. It then walks a three-stage loop over
 * header, characteristics and body. The string constructors store Build's result as the name,
 * while the connection constructors pass a kind string and the object name to the base.
 * FunctionDef's Build and both Create_Script methods reuse the inherited builder sb and clear it
 * before use.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DatabaseLibrary;
using System.Collections;

namespace UpdateLibrary
{
    /// <summary>
    /// Holds the function-specific parts. Definer, language, comment, body, label and
    /// characteristics are inherited fields that Build fills in.
    /// </summary>
    [Serializable]
    public class FunctionDef : Base_FP_Def
    {
        /// <summary>
        /// Set to true only when AGGREGATE appears in the header before RETURNS, and never reset to
        /// false.
        /// </summary>
        public bool aggregate = false;
        /// <summary>
        /// Holds the parameter list with its parentheses and with newlines removed. It stays empty
        /// when the token after the name does not start with '('.
        /// </summary>
        public String func_param = "";
        /// <summary>
        /// Holds the return type tokens in their original case, joined by single spaces.
        /// </summary>
        public String func_result = "";
        /// <summary>
        /// Set from the token after SONAME. When it is non-empty, Create_Script writes a SONAME
        /// clause instead of a line break.
        /// </summary>
        public String soname = ""; // Mitgelieferte, kompilierte Funktion aus einer Bibliothek (shared object, .so, which can be loaded dynamically)

        public FunctionDef(DB_Connection dbc, String ObjName) :
            base(dbc, "FUNCTION", ObjName)
        {
        }

        /// <summary>
        /// Parses the given statement. The name becomes whatever the FUNCTION token yielded.
        /// </summary>
        public FunctionDef(String CreateDef)
        {
			name = Build(CreateDef);
        }
		/// <summary>
		/// Returns the name field. If no CREATE or FUNCTION token occurs, it returns the name
		/// unchanged.
		/// </summary>
		protected override string Build(string sql)
		{
			int i;
			// Used only at the end of the body branch to strip trailing CR and LF characters.
			char[] crlf = { '\r', '\n' };
			// sl and slu stay index-aligned, so each look-ahead such as slu[i + 1] and sl[i + 1]
			// refers to the same token in both cases.
			String[] sl = ViewDef.Tokenize(sql, 0);
			String[] slu = new String[sl.Length];
			String[] parm;
			String parmu;
			for (i = 0; i < sl.Length; i++)
			{
				slu[i] = sl[i].TrimEnd('\n').ToUpper();
			}

			// Stage 0 skips tokens until CREATE, stage 1 reads header clauses up to RETURNS, stage
			// 2 reads characteristics and the body.
			int current_stage = 0;
			int unknow_token_count = 0;
			// Tokens that end the RETURNS type; the return type is everything before the first of
			// these.
			String[] name_stack = new String[] { "LANGUAGE", "NOT", "DETERMINISTIC", "CONTAINS", "NO", "READS", "MODIFIES", "SQL", "COMMENT", "BEGIN", "RETURN", "SONAME" };
			// Copied into an ArrayList for Contains lookups. Matching works because slu tokens are
			// already upper-cased.
			ArrayList name_stack3 = new ArrayList((ICollection)name_stack);
			for (i = 0; i < slu.Length; i++)
			{
				// Skips empty tokens, including the slots that the label handling below empties.
				if (slu[i] == "")
				{
					continue;
				}
				// Splitting on '=' lets a token such as "DEFINER=x" match by its left part. A
				// token with no '=' yields a one-element array.
				parm = slu[i].Split('=');
				parmu = parm[0].ToUpper();
				if (current_stage == 0)
				{
					// Every token before CREATE is ignored.
					if (parmu == "CREATE")
					{
						current_stage = 1;
					}
				}
				else if (current_stage == 1)
				{
					switch (parmu)
					{
						case "DEFINER":
							// A bare "DEFINER" gives one part and throws, and so does a value with
							// a second '=', which gives three parts.
							if (parm.Length != 2)
							{
								throw new Exception("Fehler bei Token 'DEFINER': " + slu[i]);
							}
							// Read from sl rather than slu so the definer keeps its original case.
							definer = sl[i].Split('=')[1].TrimEnd('\n');
							break;
						case "FUNCTION":
							// FUNCTION must be followed by a name token.
							if (slu.Length <= (i + 1))
							{
								throw new Exception("Fehler bei Token 'FUNCTION'");
							}
							i++;
							name = Toolz.Cleaner(sl[i]).TrimEnd('\n');
							// A parameter list is taken only if the next token starts with '(',
							// and it runs to the first token containing ')'.
							if (slu[i + 1].StartsWith("("))
							{
								i++;
								int j = i;
								for (; j < slu.Length; j++)
								{
									if (j == i)
									{
										func_param = sl[j];
									}
									else
									{
										func_param += ' ' + sl[j];
									}
									// For example, the tokens "(a", "INT,", "b" and "INT)" give
									// "(a INT, b INT)", and i then rests on "INT)".
									if (sl[j].IndexOf(')') != -1)
									{
										i = j;
										break;
									}
								}
								func_param = func_param.Replace("\n", "");
							}
							break;
						case "RETURNS":
							// Scans for the first keyword in name_stack. For example, "RETURNS INT
							// DETERMINISTIC" gives func_result "INT" and stops on DETERMINISTIC.
							int idx = 0;
							for (idx = i + 1; idx < slu.Length; idx++)
							{
								if (name_stack3.Contains(slu[idx]))
								{
									break;
								}
								func_result += sl[idx] + ' ';
							}
							// Without any terminating keyword after RETURNS the definition is
							// rejected.
							if (idx == slu.Length)
							{
								throw new Exception("Fehler bei Token 'RETURNS'");
							}
							func_result = func_result.TrimEnd(' ').TrimEnd('\n');
							// Set one short so the loop increment lands on the keyword that ended
							// the return type.
							i = idx - 1;
							// Stage 2 is reached only through RETURNS, so a function header
							// without RETURNS never has its body parsed.
							current_stage = 2;
							break;
                        case "AGGREGATE":
                            aggregate = true;
                            break;
                        // Any other header token throws, for example a stray word between the
                        // parameter list and RETURNS.
                        default:
							throw new Exception("Unbekannter Token '" + slu[i] + "'");
					}
				}
				else if (current_stage == 2)
				{
					switch (parmu)
					{
						case "LANGUAGE":
							if (slu.Length > (i + 1))
							{
								i++;
								// The language is stored from slu, so it is upper-cased.
								language = slu[i];
							}
							else
							{
								throw new Exception("Fehler bei Token 'LANGUAGE'");
							}
							break;
						case "NOT":
							if (slu.Length <= (i + 1))
							{
								throw new Exception("Fehler bei Token 'NOT'");
							}
							i++;
							// NOT always consumes the next token, but only DETERMINISTIC changes
							// state. "NOT X" is skipped silently.
							if (slu[i] == "DETERMINISTIC")
							{
								deterministic = false;
							}
							break;
						case "DETERMINISTIC":
							deterministic = true;
							break;
						case "COMMENT":
							if (slu.Length <= (i + 1))
							{
								throw new Exception("Fehler bei Token 'COMMENT'");
							}
							i++;
							// Taken from sl, so the comment keeps its case and any quoting the
							// tokenizer left.
							comment = sl[i].TrimEnd('\n');
							break;
						case "SQL":
							// This case sees only a leading SQL. The SQL after CONTAINS, NO, READS
							// or MODIFIES is consumed by those cases.
							if (slu.Length > (i + 2) && slu[i + 1] == "SECURITY")
							{
								if (slu[i + 2] == "DEFINER" || slu[i + 2] == "INVOKER")
                                {
									i += 2;
									security_type = slu[i];
								}
								else
								{
									throw new Exception("Fehler bei Token 'SQL'");
								}
							}
							else
							{
								throw new Exception("Fehler bei Token 'SQL'");
							}
							break;
						case "CONTAINS":
						case "NO":
							if (slu.Length > (i + 1) && slu[i + 1] == "SQL")
							{
								// Each characteristic overwrites the previous one, so the last one
								// in the text wins.
								characteristic = (parmu + " " + slu[i + 1]);
								i++;
							}
							else
							{
								throw new Exception("Fehler bei Token '" + parmu + "'");
							}
							break;
						case "READS":
						case "MODIFIES":
							if (slu.Length > (i + 2) && slu[i + 1] == "SQL" && slu[i + 2] == "DATA")
							{
								characteristic = (parmu + " SQL DATA");
								i += 2;
							}
							else
							{
								throw new Exception("Fehler bei Token 'SQL'");
							}
							break;
						case "BEGIN":
						case "RETURN":
						case "SELECT":
						case "UPDATE":
						case "DELETE":
							// Uses the shared builder inherited from the base; the body is rebuilt
							// token by token with BEGIN and END on their own lines and the rest of
							// the tokens stay the rest of the input.
							sb.Length = 0;
							// For example, the tokens RETURN, x, + and 1 build "RETURN\n x + 1".
							// After the replace this becomes "RETURN\r\n x + 1".
							for (int j = i; j < slu.Length; j++)
							{
								if (j == i || slu[j] == "BEGIN")
								{
									// The first token and each BEGIN are taken from slu, so they
									// are upper-cased. Other tokens keep their original case from
									// sl.
									sb.Append(slu[j]).Append('\n');
								}
								else if (slu[j] == "END")
								{
									// Puts END on its own line unless a line break already
									// precedes it.
									if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
									{
										sb.Append('\n');
									}
									sb.Append(slu[j]);
								}
								else if (slu[j] == ";")
								{
									// A standalone ";" replaces a trailing space so the statement
									// ends without a gap.
									if (sb.Length > 0 && sb[sb.Length - 1] == ' ')
									{
										sb[sb.Length - 1] = ';';
									}
									else
									{
										sb.Append(slu[j]);
									}
								}
								else
								{
									sb.Append(' ').Append(sl[j]);
								}
							}
							// The replace also converts newlines left inside tokens. The trim then
							// removes any trailing line break.
							definition = sb.ToString().Replace("\n", "\r\n").TrimEnd(crlf);
							// The body consumes all remaining tokens, so nothing is parsed after
							// it.
							i = slu.Length;
							break;
						// The RETURNS scan stops at SONAME because SONAME is in name_stack, so the
						// library name is parsed here in stage 2.
						case "SONAME":
							if (slu.Length <= (i + 1))
							{
								throw new Exception("Fehler bei Token 'SONAME'");
							}
							i++;
							soname = Toolz.Cleaner(sl[i]);
							break;
						default:
							// A label "x:" must be matched by "x" as the very last token; that
							// closing label is moved one slot up and the slot before it emptied,
							// so the end label is kept apart from the body.
							if (parmu.EndsWith(":"))
							{
								if (proc_label != "")
								{
									throw new Exception("Fehler bei Token '" + parmu + "', es existiert bereits ein Label.");
								}
								else
								{
									// For example, "lbl:" … "END" "lbl" sets proc_label to "lbl".
									// The last two slots then become "" and "END", so the body
									// ends at END and the closing label is skipped as empty.
									proc_label = sl[i].TrimEnd('\n').TrimEnd(':');
									int end_index = 0;
									String label = parmu.TrimEnd(':');
									for (end_index = i + 1; end_index < slu.Length; end_index++)
									{
										if (slu[end_index] == label)
										{
											break;
										}
									}
									if (end_index == slu.Length)
									{
										throw new Exception("Fehler: das Ende-Label ist nicht vorhanden (" + label + ").");
									}
									else if (end_index < (slu.Length - 1))
									{
										throw new Exception("Fehler: nach dem Ende-Label kommen noch Code.");
									}
									slu[end_index] = slu[end_index - 1];
									slu[end_index - 1] = "";
									sl[end_index] = sl[end_index - 1];
									sl[end_index - 1] = "";
								}
							}
							else
							{
								// Unrecognized stage-2 tokens before the body are counted rather
								// than rejected.
								unknow_token_count++;
							}
							break;
					}
				}
				else
				{
					throw new Exception("Unbekannter Token: '" + parmu + "' Stage: " + current_stage + ")");
				}
			}
			return name;
		}

        /// <summary>
        /// Builds only the header and passes it with "CREATE" to the inherited Gen_Script, whose
        /// result is returned.
        /// </summary>
        public String Create_Script() 
        {
            sb.Length = 0;
            // For example, name f, func_param "(a INT)" and func_result "INT" give " FUNCTION
            // `f`(a INT)\r\n  RETURNS INT\r\n".
            sb.AppendFormat(" FUNCTION `{0}`", name);
            if (func_param != "")
            {
                sb.AppendFormat("{0}", func_param);
            }
            // With SONAME the function comes from a shared library, so no line break follows the
            // return type.
            sb.Append("\r\n  RETURNS ").Append(func_result);
            if (soname != "")
            {
                sb.AppendFormat(" SONAME '{0}'", soname);
            }
            else
            {
                sb.Append("\r\n");
            }
            return (Gen_Script("CREATE", sb.ToString()));
        }

        public String Alter_Script()
        {
			// Always returns an empty string.
			return ("");
        }
    }

    /// <summary>
    /// Mirrors FunctionDef without a return type. Stage 2 begins right after the parameter list.
    /// </summary>
    [Serializable]
    public class ProcedureDef : Base_FP_Def
    {
        /// <summary>
        /// Holds the parameter list with its parentheses, joined by spaces and with newlines
        /// removed.
        /// </summary>
        public String proc_param = "";

        public ProcedureDef(DB_Connection dbc, String ObjName) : base(dbc, "PROCEDURE", ObjName)
        {
        }

		/// <summary>
		/// Parses the given statement. The name becomes whatever the PROCEDURE token yielded.
		/// </summary>
		public ProcedureDef(string CreateDef)
		{
			name = Build(CreateDef);
		}
		/// <summary>
		/// Unlike the function parser, this one ignores unknown header tokens, has no RETURN or
		/// SONAME case, and appends the body to definition directly instead of to sb, with no
		/// special handling for ";".
		/// </summary>
		protected override string Build(string sql)
		{
			int i;
			char[] crlf = { '\r', '\n' };
			String[] sl = ViewDef.Tokenize(sql, 0);
			String[] slu = new String[sl.Length];
			String[] parm;
			String parmu;
			for (i = 0; i < sl.Length; i++)
			{
				slu[i] = sl[i].TrimEnd('\n').ToUpper();
			}

			int current_stage = 0;
			int unknow_token_count = 0;
			for (i = 0; i < slu.Length; i++)
			{
				if (slu[i] == "")
				{
					continue;
				}
				parm = slu[i].Split('=');
				parmu = parm[0].ToUpper();
				if (current_stage == 0)
				{
					if (parmu == "CREATE")
					{
						current_stage = 1;
					}
				}
				else if (current_stage == 1)
				{
					switch (parmu)
					{
						case "DEFINER":
							if (parm.Length != 2)
							{
								throw new Exception("Fehler bei Token 'DEFINER': " + slu[i]);
							}
							definer = sl[i].Split('=')[1].TrimEnd('\n');
							break;
						case "PROCEDURE":
							// PROCEDURE must be followed by a name token.
							if (slu.Length <= (i + 1))
							{
								throw new Exception("Fehler bei Token 'PROCEDURE'");
							}
							i++;
							name = Toolz.Cleaner(sl[i]).TrimEnd('\n');
							// Unlike functions, the token after the name is always taken as the
							// start of the parameter list, up to the first token containing ')'.
							i++;
							int j = i;
							for (; j < slu.Length; j++)
							{
								if (j == i)
								{
									proc_param = sl[j];
								}
								else
								{
									proc_param += ' ' + sl[j];
								}
								if (sl[j].IndexOf(')') != -1)
								{
									i = j;
									break;
								}
							}
							proc_param = proc_param.Replace("\n", "");
							// Stage 2 begins here, so characteristics are read only after the
							// parameter list.
							current_stage = 2;
							break;
						// Tokens in the header before PROCEDURE, other than DEFINER, are ignored.
						default:
							continue;
					}
				}
				else if (current_stage == 2)
				{
					switch (parmu)
					{
						case "LANGUAGE":
							if (slu.Length > (i + 1))
							{
								i++;
								language = slu[i];
							}
							else
							{
								throw new Exception("Fehler bei Token 'LANGUAGE'");
							}
							break;
						case "NOT":
							if (slu.Length <= (i + 1))
							{
								throw new Exception("Fehler bei Token 'NOT'");
							}
							i++;
							if (slu[i] == "DETERMINISTIC")
							{
								deterministic = false;
							}
							break;
						case "DETERMINISTIC":
							deterministic = true;
							break;
						case "COMMENT":
							if (slu.Length <= (i + 1))
							{
								throw new Exception("Fehler bei Token 'COMMENT'");
							}
							i++;
							comment = sl[i].TrimEnd('\n');
							break;
						case "SQL":
							if (slu.Length > (i + 2) && slu[i + 1] == "SECURITY")
							{
								if (slu[i + 2] == "DEFINER" || slu[i + 2] == "INVOKER")
                                {
									i += 2;
									security_type = slu[i];
								}
								else
								{
									throw new Exception("Fehler bei Token 'SQL'");
								}
							}
							else
							{
								throw new Exception("Fehler bei Token 'SQL'");
							}
							break;
						case "CONTAINS":
						case "NO":
							if (slu.Length > (i + 1) && slu[i + 1] == "SQL")
							{
								characteristic = (parmu + " " + slu[i + 1]);
								i++;
							}
							else
							{
								throw new Exception("Fehler bei Token '" + parmu + "'");
							}
							break;
						case "READS":
						case "MODIFIES":
							if (slu.Length > (i + 2) && slu[i + 1] == "SQL" && slu[i + 2] == "DATA")
							{
								characteristic = (parmu + " SQL DATA");
								i += 2;
							}
							else
							{
								throw new Exception("Fehler bei Token 'SQL'");
							}
							break;
						case "BEGIN":
						case "SELECT":
						case "UPDATE":
						case "DELETE":
							// RETURN is not a body start for procedures. In this parser it falls
							// to the default case and is counted as unknown.
							for (int j = i; j < slu.Length; j++)
							{
								if (j == i || slu[j] == "BEGIN")
								{
									// The first token and each BEGIN are written upper-cased from
									// slu, each followed by a newline.
									definition += slu[j] + '\n';
								}
								else if (slu[j] == "END")
								{
									if (!definition.EndsWith("\n"))
									{
										definition += '\n';
									}
									definition += slu[j];
								}
								else
								{
									// All other tokens are taken from sl, keep their case, and are
									// each preceded by one space.
									definition += ' ' + sl[j];
								}
							}
							definition = definition.Replace("\n", "\r\n").TrimEnd(crlf);
							// The body takes every remaining token, so the loop ends after it.
							i = slu.Length;
							break;
						default:
							// Handles labels as in the function parser. The closing label must be
							// the last token, and it is dropped by shifting END into its slot.
							if (parmu.EndsWith(":"))
							{
								if (proc_label != "")
								{
									throw new Exception("Fehler bei Token '" + parmu + "', es existiert bereits ein Label.");
								}
								else
								{
									proc_label = sl[i].TrimEnd('\n').TrimEnd(':');
									int end_index = 0;
									String label = parmu.TrimEnd(':');
									for (end_index = i + 1; end_index < slu.Length; end_index++)
									{
										if (slu[end_index] == label)
										{
											break;
										}
									}
									if (end_index == slu.Length)
									{
										throw new Exception("Fehler: das Ende-Label ist nicht vorhanden (" + label + ").");
									}
									else if (end_index < (slu.Length - 1))
									{
										throw new Exception("Fehler: nach dem Ende-Label kommen noch Code.");
									}
									slu[end_index] = slu[end_index - 1];
									slu[end_index - 1] = "";
									sl[end_index] = sl[end_index - 1];
									sl[end_index - 1] = "";
								}
							}
							else
							{
								unknow_token_count++;
							}
							break;
					}
				}
				else
				{
					throw new Exception("Unbekannter Token: '" + parmu + "' Stage: " + current_stage + ")");
				}
			}
			return name;
		}

        public String Create_Script() 
        {
            // Clears the shared builder, because Build or an earlier call may have left text in
            // it.
            sb.Length = 0;
            sb.AppendFormat(" PROCEDURE `{0}`", name);
            if (proc_param != "")
            {
                // proc_param already holds its parentheses, as Build read them.
                sb.Append(proc_param);
            }
            // For example, name p with proc_param "(IN a INT)" passes " PROCEDURE `p`(IN a
            // INT)\r\n" to Gen_Script.
            return (Gen_Script("CREATE", sb.Append("\r\n").ToString()));
        }

        public String Alter_Script()
        {
			// Always returns an empty string.
			return ("");
        }
    }
}
