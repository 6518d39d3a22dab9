// Stand-in for SQL Server, used by the tests and the example program: not part of the product.
// This file turns the T-SQL that the library sends into SQL that SQLite runs.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>Splits T-SQL batches into statements and rewrites them in SQLite's dialect.</summary>
    internal static class SqlTranslator
    {
        private const RegexOptions l_Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex l_Literal = new Regex("\u0001(\\d+)\u0002");
        private static readonly Regex l_BatchOption = new Regex(@"\GSET\s+(FMTONLY|NO_BROWSETABLE)\b", RegexOptions.IgnoreCase);
        private static readonly Regex l_Catalog = new Regex(@"\b(sysobjects|syscolumns|sysindexes|sysindexkeys|sysdatabases)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Splits a batch into its statements: at ';' and before the SET FMTONLY and
        /// SET NO_BROWSETABLE that SqlCommand wraps around a command.
        /// </summary>
        public static List<string> Split(string batch)
        {
            string masked = Mask(batch);
            var bounds = new List<int[]>();
            int start = 0, depth = 0;
            for (int i = 0; i < masked.Length; i++)
            {
                char c = masked[i];
                depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                if (depth != 0)
                {
                    continue;
                }
                if (c == ';')
                {
                    bounds.Add(new[] { start, i });
                    start = i + 1;
                }
                else if (i > start && char.IsLetter(c) && !IsWordChar(masked[i - 1]) && l_BatchOption.IsMatch(masked, i))
                {
                    bounds.Add(new[] { start, i });
                    start = i;
                }
            }
            bounds.Add(new[] { start, batch.Length });
            // Pieces with nothing but comments and blanks are no statements.
            return bounds.Where(b => masked.Substring(b[0], b[1] - b[0]).Trim().Length > 0)
                .Select(b => batch.Substring(b[0], b[1] - b[0])).ToList();
        }

        /// <summary>Whether the catalogs (sysobjects and the others) are read by the statement.</summary>
        public static bool UsesCatalog(string sql)
        {
            return l_Catalog.IsMatch(sql);
        }

        /// <summary>Rewrites one T-SQL statement in SQLite's dialect.</summary>
        /// <param name="statement">the statement</param>
        /// <param name="currentDatabase">the connection's database, which SQLite knows as main</param>
        public static string Translate(string statement, string currentDatabase)
        {
            var literals = new List<string>();
            string sql = Protect(statement, literals);
            if (Regex.IsMatch(sql, @"^\s*CREATE\s+TABLE\b", l_Options))
            {
                sql = CreateTable(sql);
            }
            sql = IfNotExistsInsert(sql);
            sql = Regex.Replace(sql, @"(\[[^\]]+\]|\b[A-Za-z_]\w*)\s*\.\s*(\[dbo\]|dbo)?\s*\.\s*(?=[\[A-Za-z_])", m =>
            {
                // master's catalogs are the temporary tables (sysdatabases).
                string database = m.Groups[1].Value.Trim('[', ']');
                if (string.Equals(database, "master", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
                return string.Equals(database, currentDatabase, System.StringComparison.OrdinalIgnoreCase) ? "main." : "[" + database + "].";
            }, l_Options);
            Match top = Regex.Match(sql, @"^(\s*SELECT\s+(DISTINCT\s+)?)TOP\s*\(?\s*(\d+)\s*\)?", l_Options);
            if (top.Success)
            {
                sql = top.Groups[1].Value + sql.Substring(top.Length) + " LIMIT " + top.Groups[3].Value;
            }
            sql = Regex.Replace(sql, @"@@IDENTITY\b", "last_insert_rowid()", l_Options);
            sql = Regex.Replace(sql, @"\bobject_id\s*\(\s*\u0001(\d+)\u0002\s*\)", m =>
            {
                string name = literals[int.Parse(m.Groups[1].Value)].Replace("[", "").Replace("]", "");
                name = Regex.Replace(name, @"^'(dbo\.)?", "'", l_Options);
                literals.Add(name);
                return "(SELECT id FROM sysobjects WHERE name=\u0001" + (literals.Count - 1) + "\u0002)";
            }, l_Options);
            sql = ConvertToCast(sql);
            return l_Literal.Replace(sql, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>The name of the table that a CREATE TABLE statement creates, else null.</summary>
        public static string CreatedTable(string sql)
        {
            Match match = Regex.Match(sql, @"^\s*CREATE\s+TABLE\s+((\[[^\]]+\]|\w+)\s*\.\s*)?(\[[^\]]+\]|\w+)", l_Options);
            return match.Success ? match.Groups[3].Value.Trim('[', ']') : null;
        }

        // Blanks out string literals, quoted names and comments (keeping the length), so that the
        // splitter sees only the code.
        private static string Mask(string sql)
        {
            var masked = new StringBuilder(sql);
            for (int i = 0; i < sql.Length; i++)
            {
                int end = EndOfQuoted(sql, i);
                if (end == i && sql[i] == '-' && At(sql, i, "--"))
                {
                    end = sql.IndexOf('\n', i) < 0 ? sql.Length : sql.IndexOf('\n', i);
                }
                for (int j = i; j < end; j++)
                {
                    masked[j] = ' ';
                }
                i = System.Math.Max(i, end - 1);
            }
            return masked.ToString();
        }

        // The end (exclusive) of the quoted literal or name starting at i, or i when none starts there.
        private static int EndOfQuoted(string sql, int i)
        {
            char open = sql[i];
            if (open != '\'' && open != '"' && open != '[')
            {
                return i;
            }
            char close = open == '[' ? ']' : open;
            for (int j = i + 1; j < sql.Length; j++)
            {
                if (sql[j] == close)
                {
                    if (j + 1 < sql.Length && sql[j + 1] == close)
                    {
                        j++;
                        continue;
                    }
                    return j + 1;
                }
            }
            return sql.Length;
        }

        // Replaces string literals by \u0001n\u0002 (n indexes literals) and removes comments.
        private static string Protect(string sql, List<string> literals)
        {
            var code = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                {
                    int end = EndOfQuoted(sql, i);
                    literals.Add(sql.Substring(i, end - i));
                    code.Append('\u0001').Append(literals.Count - 1).Append('\u0002');
                    i = end - 1;
                }
                else if (At(sql, i, "--"))
                {
                    i = sql.IndexOf('\n', i) < 0 ? sql.Length : sql.IndexOf('\n', i) - 1;
                }
                else if (sql[i] == '[')
                {
                    int end = EndOfQuoted(sql, i);
                    code.Append(sql, i, end - i);
                    i = end - 1;
                }
                else
                {
                    code.Append(sql[i]);
                }
            }
            return code.ToString();
        }

        // IF NOT EXISTS (query) INSERT INTO t (columns) VALUES (values)
        //   becomes INSERT INTO t (columns) SELECT values WHERE NOT EXISTS (query).
        private static string IfNotExistsInsert(string sql)
        {
            Match match = Regex.Match(sql, @"^\s*IF\s+NOT\s+EXISTS\s*\(", l_Options);
            if (!match.Success)
            {
                return sql;
            }
            int close = MatchingParenthesis(sql, match.Length - 1);
            string query = sql.Substring(match.Length, close - match.Length);
            Match insert = Regex.Match(sql.Substring(close + 1),
                @"^\s*INSERT\s+INTO\s+(.+?)\s*\(([^()]*)\)\s*VALUES\s*\((.*)\)\s*$", l_Options);
            if (!insert.Success)
            {
                return sql;
            }
            return "INSERT INTO " + insert.Groups[1].Value + " (" + insert.Groups[2].Value + ") SELECT "
                + insert.Groups[3].Value + " WHERE NOT EXISTS (" + query + ")";
        }

        // CONVERT(type, value[, style]) becomes CAST(value AS type).
        private static string ConvertToCast(string sql)
        {
            Match match;
            while ((match = Regex.Match(sql, @"\bCONVERT\s*\(", l_Options)).Success)
            {
                int close = MatchingParenthesis(sql, match.Index + match.Length - 1);
                List<string> arguments = SplitTopLevel(sql.Substring(match.Index + match.Length, close - match.Index - match.Length));
                sql = sql.Substring(0, match.Index) + "CAST(" + arguments[1].Trim() + " AS " + arguments[0].Trim() + ")" + sql.Substring(close + 1);
            }
            return sql;
        }

        // CREATE TABLE as the schema and the tests write it, for SQLite: an IDENTITY PRIMARY KEY
        // column becomes the rowid (INTEGER PRIMARY KEY AUTOINCREMENT) with its declared type kept
        // in a comment (/*identity bigint*/); (max) lengths go; text columns compare without case
        // as under SQL Server's default collation.
        private static string CreateTable(string sql)
        {
            int open = sql.IndexOf('(');
            int close = MatchingParenthesis(sql, open);
            var identity = new Regex(@"^\s*(\w+)\s+(bigint|int)\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s*PRIMARY\s+KEY", l_Options);
            var columns = new List<string>();
            foreach (string column in SplitTopLevel(sql.Substring(open + 1, close - open - 1)))
            {
                string item = Regex.Replace(column, @"\(\s*max\s*\)", "", l_Options);
                Match match = identity.Match(item);
                if (match.Success)
                {
                    item = Regex.Match(item, @"^\s*").Value + match.Groups[1].Value + " INTEGER PRIMARY KEY AUTOINCREMENT"
                        + item.Substring(match.Length) + " /*identity " + match.Groups[2].Value.ToLowerInvariant() + "*/";
                }
                item = Regex.Replace(item, @"^(\s*(\[[^\]]+\]|\w+)\s+(nvarchar|ntext)\b(\s*\(\s*\d+\s*\))?)", "$1 COLLATE NOCASE", l_Options);
                columns.Add(item);
            }
            return sql.Substring(0, open + 1) + string.Join(",", columns) + ")";
        }

        private static int MatchingParenthesis(string sql, int open)
        {
            int depth = 0;
            for (int i = open; i < sql.Length; i++)
            {
                depth += sql[i] == '(' ? 1 : sql[i] == ')' ? -1 : 0;
                if (depth == 0)
                {
                    return i;
                }
            }
            throw new System.FormatException("Incorrect syntax: missing ')'.");
        }

        // Splits at the commas outside parentheses (literals are protected already).
        private static List<string> SplitTopLevel(string sql)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                depth += sql[i] == '(' ? 1 : sql[i] == ')' ? -1 : 0;
                if (depth == 0 && sql[i] == ',')
                {
                    parts.Add(sql.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(sql.Substring(start));
            return parts;
        }

        private static bool At(string sql, int i, string text)
        {
            return string.CompareOrdinal(sql, i, text, 0, text.Length) == 0;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }
    }
}
