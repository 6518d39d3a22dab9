// Stand-in for SQL Server, used by the tests and the example program: not part of the product.
// This file runs the statements of one client connection on SQLite and describes their results
// with the types SQL Server would give them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>The types that result columns are sent as.</summary>
    internal enum WireType { TinyInt, SmallInt, Int, BigInt, Bit, Float, DateTime, NVarChar, VarBinary }

    /// <summary>A result column: its type and, for a table's column, where it comes from.</summary>
    internal sealed class ResultColumn
    {
        public string Name;
        public WireType Type;
        public bool Nullable;
        public bool Identity;
        public bool Key;
        public string BaseDatabase;
        public string BaseTable;
        public string BaseColumn;
    }

    /// <summary>What one statement gave: rows with their columns, or a count of changed rows.</summary>
    internal sealed class StatementResult
    {
        public string Verb;
        public List<ResultColumn> Columns;
        public List<object[]> Rows = new List<object[]>();
        public int RecordsAffected;
    }

    /// <summary>
    /// The SQLite connection of one client connection: the current database is SQLite's main, the
    /// other databases of the data folder are attached under their names, and the catalogs
    /// (sysobjects, syscolumns, sysindexes, sysindexkeys, sysdatabases) are temporary tables
    /// filled before a statement reads them.
    /// </summary>
    internal sealed class SqliteSession : IDisposable
    {
        // syscolumns.xtype of the column types that the schema and the tests use.
        private static readonly Dictionary<string, int> l_TypeCodes = new Dictionary<string, int>
        {
            { "int", 56 }, { "bigint", 127 }, { "bit", 104 }, { "float", 62 }, { "datetime", 61 },
            { "nvarchar", 231 }, { "ntext", 99 }, { "varbinary", 165 },
        };

        private readonly TdsServer l_Server;
        private SqliteConnection l_Connection;
        private string l_Files;

        static SqliteSession()
        {
            SqliteFunction.RegisterFunction(typeof(DateTimeFunction));
            SqliteFunction.RegisterFunction(typeof(GetDateFunction));
            SqliteFunction.RegisterFunction(typeof(NewIdFunction));
        }

        public SqliteSession(TdsServer server)
        {
            l_Server = server;
        }

        /// <summary>The current database's name.</summary>
        public string Database { get; private set; }

        public bool InTransaction { get; private set; }

        /// <summary>Makes the database current (made from its schema when it has no file yet).</summary>
        public void Open(string database)
        {
            string name = l_Server.EnsureDatabase(database, false);
            Dictionary<string, string> files = l_Server.DatabaseFiles();
            string fileList = string.Join("|", files.Keys);
            if (l_Connection != null && name == Database && fileList == l_Files)
            {
                return;
            }
            if (InTransaction)
            {
                throw new InvalidOperationException("The database cannot change while a transaction is open.");
            }
            Open(name, files[name], files.Where(f => f.Key != name));
            l_Files = fileList;
        }

        /// <summary>Opens a file as the current database, attaching the other databases under their names.</summary>
        /// <remarks>A database is made in WAL mode (see TdsServer.EnsureDatabase), so that readers do not wait for writers.</remarks>
        public void Open(string name, string path, IEnumerable<KeyValuePair<string, string>> others)
        {
            Dispose();
            // Journal Mode=Default: Mono.Data.Sqlite would otherwise switch the file to DELETE mode.
            l_Connection = new SqliteConnection("Data Source=" + path + ";Journal Mode=Default");
            l_Connection.Open();
            Run("PRAGMA busy_timeout=10000; PRAGMA recursive_triggers=OFF");
            // SQLite attaches at most 10 databases.
            foreach (KeyValuePair<string, string> other in others.Take(10))
            {
                Run("ATTACH DATABASE '" + other.Value.Replace("'", "''") + "' AS [" + other.Key + "]");
            }
            Run("CREATE TEMP TABLE sysobjects (name nvarchar(128) COLLATE NOCASE, id int, xtype nchar(2));"
                + "CREATE TEMP TABLE syscolumns (name nvarchar(128) COLLATE NOCASE, id int, colid smallint, xtype tinyint, length smallint);"
                + "CREATE TEMP TABLE sysindexes (id int, indid smallint, rows int, name nvarchar(128) COLLATE NOCASE);"
                + "CREATE TEMP TABLE sysindexkeys (id int, indid smallint, colid smallint, keyno smallint);"
                + "CREATE TEMP TABLE sysdatabases (name nvarchar(128) COLLATE NOCASE, dbid smallint)");
            Database = name;
        }

        /// <summary>Translates and runs one T-SQL statement, reading its whole result.</summary>
        /// <param name="statement">the T-SQL statement</param>
        /// <param name="parameters">the values of its @parameters</param>
        /// <param name="keyInfo">whether the key columns must be known (browse mode)</param>
        public StatementResult Execute(string statement, IList<KeyValuePair<string, object>> parameters, bool keyInfo)
        {
            string sql = SqlTranslator.Translate(statement, Database);
            if (SqlTranslator.UsesCatalog(sql))
            {
                FillCatalogs();
            }
            var result = new StatementResult { Verb = Regex.Match(sql, @"^\s*(\w*)").Groups[1].Value.ToUpperInvariant() };
            using (var command = new SqliteCommand(sql, l_Connection))
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.Add(new SqliteParameter(parameter.Key, ToSqlite(parameter.Value)));
                }
                using (SqliteDataReader reader = command.ExecuteReader(keyInfo ? CommandBehavior.KeyInfo : CommandBehavior.Default))
                {
                    if (reader.FieldCount == 0)
                    {
                        result.RecordsAffected = reader.RecordsAffected;
                    }
                    else
                    {
                        int count = reader.VisibleFieldCount;
                        DataTable schema = reader.GetSchemaTable();
                        while (reader.Read())
                        {
                            var row = new object[count];
                            for (int i = 0; i < count; i++)
                            {
                                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }
                            result.Rows.Add(row);
                        }
                        result.Columns = Enumerable.Range(0, count).Select(i => Describe(schema.Rows[i], result.Rows, i, keyInfo)).ToList();
                        foreach (object[] row in result.Rows)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                row[i] = Coerce(row[i], result.Columns[i].Type);
                            }
                        }
                    }
                }
            }
            string created = SqlTranslator.CreatedTable(sql);
            if (created != null)
            {
                AddDateTimeTriggers(created);
            }
            return result;
        }

        public void Begin()
        {
            Run("BEGIN");
            InTransaction = true;
        }

        public void Commit()
        {
            Run("COMMIT");
            InTransaction = false;
        }

        public void Rollback()
        {
            InTransaction = false;
            try
            {
                Run("ROLLBACK");
            }
            catch (SqliteException)
            {
                // SQLite has rolled the transaction back itself already.
            }
        }

        public void Dispose()
        {
            if (l_Connection != null)
            {
                l_Connection.Dispose();
                l_Connection = null;
            }
        }

        /// <summary>Runs statements that give no result.</summary>
        public void Run(string sql)
        {
            using (var command = new SqliteCommand(sql, l_Connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The type of a declared column type (of the schema, the tests or the catalogs), or null when it says nothing.</summary>
        public static WireType? TypeOf(string declared)
        {
            string name = Regex.Match(declared ?? "", @"^\s*(\w*)").Groups[1].Value.ToLowerInvariant();
            switch (name)
            {
                case "tinyint": return WireType.TinyInt;
                case "smallint": return WireType.SmallInt;
                case "int": return WireType.Int;
                case "bigint": return WireType.BigInt;
                case "bit": return WireType.Bit;
                case "float": return WireType.Float;
                case "datetime": return WireType.DateTime;
                case "nvarchar": case "nchar": case "ntext": return WireType.NVarChar;
                case "varbinary": return WireType.VarBinary;
            }
            return null;
        }

        private ResultColumn Describe(DataRow schema, List<object[]> rows, int index, bool keyInfo)
        {
            string name = (string)schema["ColumnName"];
            string table = schema["BaseTableName"] as string ?? "";
            string catalog = schema["BaseCatalogName"] as string ?? "";
            string declared = schema["DataTypeName"] as string ?? "";
            bool expression = table.Length == 0;
            string identity = expression || !declared.Equals("INTEGER", StringComparison.OrdinalIgnoreCase) ? null
                : IdentityType(catalog, table, (string)schema["BaseColumnName"]);
            var column = new ResultColumn
            {
                // SQL Server leaves an expression without alias (COUNT(*)) unnamed.
                Name = expression && !Regex.IsMatch(name, @"^[A-Za-z_]\w*$") ? "" : name,
                Type = TypeOf(identity ?? declared) ?? Infer(rows, index),
                Identity = identity != null,
                // NOT NULL (as SQL Server sends it: a fixed-length type) unless a value is NULL, as from an outer join.
                Nullable = (schema["AllowDBNull"] as bool? ?? true) && identity == null || rows.Any(row => row[index] == null),
                Key = keyInfo && schema["IsKey"] is bool && (bool)schema["IsKey"],
            };
            if (!expression)
            {
                column.BaseDatabase = catalog == "main" || catalog == "temp" || catalog.Length == 0 ? Database : catalog;
                column.BaseTable = table;
                column.BaseColumn = (string)schema["BaseColumnName"];
            }
            return column;
        }

        // The declared T-SQL type of a table's IDENTITY column, which CREATE TABLE keeps in a
        // comment after the column (/*identity bigint*/), else null.
        private string IdentityType(string catalog, string table, string column)
        {
            using (var command = new SqliteCommand("SELECT sql FROM [" + (catalog.Length == 0 ? "main" : catalog) + "].sqlite_master WHERE type='table' AND name=@name", l_Connection))
            {
                command.Parameters.Add(new SqliteParameter("@name", table));
                Match match = Regex.Match(command.ExecuteScalar() as string ?? "",
                    @"(^|[\s,(\[])" + Regex.Escape(column) + @"\]?\s+INTEGER PRIMARY KEY AUTOINCREMENT\b[^,]*/\*identity (\w+)\*/", RegexOptions.IgnoreCase);
                return match.Success ? match.Groups[2].Value : null;
            }
        }

        // The type of a column that SQLite cannot type (an expression), from its values.
        private static WireType Infer(List<object[]> rows, int index)
        {
            List<object> values = rows.Select(row => row[index]).Where(v => v != null).ToList();
            if (values.Count == 0 || values.Any(v => v is string))
            {
                return WireType.NVarChar;
            }
            if (values.Any(v => v is double))
            {
                return WireType.Float;
            }
            return values.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? WireType.Int : WireType.BigInt;
        }

        /// <summary>A SQLite value as the column's type gives it (long, bool, double, DateTime, string or byte[]).</summary>
        private static object Coerce(object value, WireType type)
        {
            if (value == null)
            {
                return null;
            }
            switch (type)
            {
                case WireType.TinyInt:
                case WireType.SmallInt:
                case WireType.Int:
                case WireType.BigInt:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case WireType.Bit:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
                case WireType.Float:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case WireType.DateTime:
                    // A datetime column holds SQL Server's text (see DateTimeFunction).
                    DateTime date;
                    return value is DateTime ? value : SqlDates.TryParse((string)value, out date) ? (object)date : null;
                case WireType.VarBinary:
                    return value;
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        // A parameter's value as SQLite stores it: datetimes as SQL Server's text, bits as 0/1.
        private static object ToSqlite(object value)
        {
            if (value is DateTime)
            {
                return SqlDates.Text((DateTime)value);
            }
            return value is bool ? ((bool)value ? 1L : 0L) : value;
        }

        // SQL Server turns what is written to a datetime column into its own datetime: so do
        // triggers, after each INSERT or UPDATE, with sqlserver_datetime().
        private void AddDateTimeTriggers(string table)
        {
            var columns = new List<string>();
            using (var command = new SqliteCommand("PRAGMA main.table_info([" + table + "])", l_Connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (TypeOf(reader.GetString(2)) == WireType.DateTime)
                    {
                        columns.Add("[" + reader.GetString(1) + "]");
                    }
                }
            }
            if (columns.Count == 0)
            {
                return;
            }
            string update = " BEGIN UPDATE [" + table + "] SET " + string.Join(", ", columns.Select(c => c + "=sqlserver_datetime(" + c + ")"))
                + " WHERE rowid=NEW.rowid; END";
            Run("CREATE TRIGGER [" + table + "_datetime_insert] AFTER INSERT ON [" + table + "]" + update);
            Run("CREATE TRIGGER [" + table + "_datetime_update] AFTER UPDATE OF " + string.Join(", ", columns) + " ON [" + table + "]" + update);
        }

        // Fills the catalogs of the current database as SQL Server shows them.
        private void FillCatalogs()
        {
            Run("DELETE FROM temp.sysobjects; DELETE FROM temp.syscolumns; DELETE FROM temp.sysindexes;"
                + "DELETE FROM temp.sysindexkeys; DELETE FROM temp.sysdatabases;"
                + "INSERT INTO temp.sysobjects SELECT name, rowid, CASE type WHEN 'view' THEN 'V' ELSE 'U' END"
                + " FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%'");
            foreach (object[] table in Query("SELECT name, id, xtype FROM temp.sysobjects"))
            {
                string name = "[" + table[0] + "]";
                long id = Convert.ToInt64(table[1]);
                bool hasKey = false;
                foreach (object[] column in Query("PRAGMA main.table_info(" + name + ")"))
                {
                    string declared = (string)column[2];
                    if (declared.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
                    {
                        declared = IdentityType("main", (string)table[0], (string)column[1]) ?? declared;
                    }
                    long colid = (long)column[0] + 1;
                    Query("INSERT INTO temp.syscolumns VALUES (@p0, @p1, @p2, @p3, @p4)", column[1], id, colid,
                        l_TypeCodes.TryGetValue(Regex.Match(declared, @"^\w*").Value.ToLowerInvariant(), out int code) ? code : 0, Length(declared));
                    if ((long)column[5] > 0)
                    {
                        hasKey = true;
                        Query("INSERT INTO temp.sysindexkeys VALUES (@p0, 1, @p1, @p2)", id, colid, column[5]);
                    }
                }
                int indid = 2;
                foreach (object[] index in Query("PRAGMA main.index_list(" + name + ")").Where(i => (string)i[3] != "pk"))
                {
                    foreach (object[] key in Query("PRAGMA main.index_info([" + index[1] + "])"))
                    {
                        Query("INSERT INTO temp.sysindexkeys VALUES (@p0, @p1, @p2, @p3)", id, indid, (long)key[1] + 1, (long)key[0] + 1);
                    }
                    indid++;
                }
                if ((string)table[2] == "U")
                {
                    Query("INSERT INTO temp.sysindexes SELECT @p0, @p1, COUNT(*), @p2 FROM main." + name, id, hasKey ? 1 : 0, table[0]);
                }
            }
            short dbid = 5;
            foreach (string database in l_Server.DatabaseFiles().Keys)
            {
                // master is a system database (dbid 1), the others are user databases.
                Query("INSERT INTO temp.sysdatabases VALUES (@p0, @p1)", database, database == "master" ? 1 : dbid++);
            }
        }

        // syscolumns.length: bytes, -1 for (max) types, 16 for the text pointer of ntext.
        private static int Length(string declared)
        {
            string name = Regex.Match(declared, @"^\w*").Value.ToLowerInvariant();
            Match size = Regex.Match(declared, @"\(\s*(\d+)");
            switch (name)
            {
                case "bit": return 1;
                case "int": return 4;
                case "ntext": return 16;
                case "nvarchar": return size.Success ? 2 * int.Parse(size.Groups[1].Value) : -1;
                case "varbinary": return size.Success ? int.Parse(size.Groups[1].Value) : -1;
            }
            return 8;
        }

        // Runs a statement with parameters @p0, @p1, ... and returns its rows as SQLite gives them.
        private List<object[]> Query(string sql, params object[] parameters)
        {
            using (var command = new SqliteCommand(sql, l_Connection))
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    command.Parameters.Add(new SqliteParameter("@p" + i, parameters[i]));
                }
                var rows = new List<object[]>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }
    }

    /// <summary>SQL Server's datetime: 1/300 second steps, kept in SQLite as 'yyyy-MM-dd HH:mm:ss.fff' text.</summary>
    internal static class SqlDates
    {
        public static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        /// <summary>The value rounded to SQL Server's datetime, as the text SQLite keeps.</summary>
        public static string Text(DateTime value)
        {
            int days, ticks;
            Split(value, out days, out ticks);
            return FromParts(days, ticks).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>Days since 1900-01-01 and 1/300 seconds since midnight, as TDS sends a datetime.</summary>
        public static void Split(DateTime value, out int days, out int ticks)
        {
            days = (value.Date - Epoch).Days;
            ticks = (int)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3, MidpointRounding.AwayFromZero);
            if (ticks >= 300 * 86400)
            {
                days++;
                ticks = 0;
            }
        }

        public static DateTime FromParts(int days, long ticks)
        {
            return Epoch.AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0, MidpointRounding.AwayFromZero));
        }

        /// <summary>Reads a datetime as SQL Server would take the text: its own format, the current culture's, the invariant one.</summary>
        public static bool TryParse(string text, out DateTime value)
        {
            return DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
                || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }
    }

    /// <summary>sqlserver_datetime(x): x as SQL Server stores it in a datetime column ('' is 1900-01-01).</summary>
    [SqliteFunction(Name = "sqlserver_datetime", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal sealed class DateTimeFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            object value = args[0];
            DateTime date;
            if (value is string && ((string)value).Trim().Length == 0)
            {
                return SqlDates.Text(SqlDates.Epoch);
            }
            if (value is string && SqlDates.TryParse((string)value, out date))
            {
                return SqlDates.Text(date);
            }
            if (value is string)
            {
                throw new FormatException("Conversion failed when converting date and/or time from character string.");
            }
            return value;
        }
    }

    /// <summary>getdate(): the local time as SQL Server's datetime.</summary>
    [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
    internal sealed class GetDateFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return SqlDates.Text(DateTime.Now);
        }
    }

    /// <summary>newid(): a new uniqueidentifier, as SQL Server writes it as text.</summary>
    [SqliteFunction(Name = "newid", Arguments = 0, FuncType = FunctionType.Scalar)]
    internal sealed class NewIdFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return Guid.NewGuid().ToString().ToUpperInvariant();
        }
    }
}
