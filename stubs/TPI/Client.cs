// Stand-in for the KBase full-text server and its client library (TPI), which cannot be had here:
// the members that CalvaZa calls. Each KBase host is a SQLite file <host>.db in the folder that
// the appSettings key KBaseDataFolder (or Client.DataFolder) names; the KBase-style SQL that the
// bridges send is translated and run there. Not part of the product.
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace TPI
{
    /// <summary>
    /// A connection to one KBase host.
    /// </summary>
    public class Client
    {
        public const int ERR_NO_SERVER = -1;
        public const int ERR_BAD_SQL = -2;

        /// <summary>
        /// The folder holding one SQLite file per KBase host.
        /// </summary>
        public static string DataFolder = ConfigurationManager.AppSettings["KBaseDataFolder"] ?? ".";

        private SqliteConnection l_Connection;
        private string l_LastError = "";

        public int LastErrorCode;

        public bool Connect(string host, int port, string user, string password)
        {
            string file = Path.Combine(DataFolder, host + ".db");
            if (!File.Exists(file))
            {
                LastErrorCode = ERR_NO_SERVER;
                l_LastError = "无法连接到KBase服务器 " + host + ":" + port;
                return false;
            }
            l_Connection = new SqliteConnection("Data Source=" + file);
            l_Connection.Open();
            LastErrorCode = 0;
            return true;
        }

        public string GetErrorMsg(int errorCode)
        {
            return errorCode == LastErrorCode ? l_LastError : "KBase错误 " + errorCode;
        }

        public void Close()
        {
            if (l_Connection != null)
            {
                l_Connection.Close();
                l_Connection = null;
            }
        }

        /// <summary>
        /// Runs a KBase SELECT: SYS_HOTSTAR_SYSTEM lists the tables, HOTSTAR_SYS_FIELD the fields of
        /// TABLE_NAME=t, any other table its records matching the KBase condition.
        /// </summary>
        public RecordSet OpenRecordSet(string sql)
        {
            Match match = Regex.Match(sql, @"^\s*select\s+\*\s+from\s+(?<t>[^\s]+)(\s+where\b(?<c>.*?))?(\s+order\s+by\s+(?<o>[^\s]+))?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                LastErrorCode = ERR_BAD_SQL;
                l_LastError = "KBase SQL 语法错误：" + sql;
                throw new InvalidOperationException(l_LastError);
            }
            string table = match.Groups["t"].Value;
            string condition = match.Groups["c"].Value.Trim();
            SqliteCommand command = l_Connection.CreateCommand();
            if (table.ToUpper() == "SYS_HOTSTAR_SYSTEM")
            {
                command.CommandText = "SELECT name AS TABLE_NAME FROM sqlite_master WHERE type='table' ORDER BY name";
            }
            else if (table.ToUpper() == "HOTSTAR_SYS_FIELD")
            {
                Match fieldCondition = Regex.Match(condition, @"TABLE_NAME\s*=\s*(?<t>[^\s]+)(\s+AND\s+COLUMN_NAME\s*=\s*(?<f>[^\s]+))?", RegexOptions.IgnoreCase);
                DataTable fields = sfFields(fieldCondition.Groups["t"].Value);
                for (int i = fields.Rows.Count - 1; fieldCondition.Groups["f"].Success && i >= 0; i--)
                {
                    if (fields.Rows[i]["COLUMN_NAME"].ToString() != fieldCondition.Groups["f"].Value)
                    {
                        fields.Rows.RemoveAt(i);
                    }
                }
                return new RecordSet(table, fields);
            }
            else
            {
                command.CommandText = "SELECT * FROM [" + table + "]"
                    + (condition == "" ? "" : " WHERE " + sfTranslateCondition(condition, table, command))
                    + (match.Groups["o"].Success ? " ORDER BY [" + match.Groups["o"].Value + "]" : "");
            }
            return new RecordSet(table, sfFill(command));
        }

        private static DataTable sfFill(SqliteCommand command)
        {
            DataTable table = new DataTable();
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                table.Load(reader);
            }
            return table;
        }

        /// <summary>
        /// The declared SQLite type of a KBase table's column is its KBase type, such as CHAR(200),
        /// MVCHAR or TEXT: from it come COLUMN_SIZE and the FIELD_TYPE code, which is the type's
        /// position in KBase's type list.
        /// </summary>
        private static readonly string[] l_KbaseTypes = { "CHAR", "VCHAR", "MVCHAR", "INTEGER", "DATE", "TIME", "NUM", "STRING", "TEXT",
            "SOB", "LOB", "AUTO", "STRCHAR", "TEXTCHAR", "LTEXT", "MTEXT", "MTEXTCHAR" };

        /// <summary>
        /// The fields of a table: TABLE_NAME, COLUMN_NAME, COLUMN_SIZE and FIELD_TYPE.
        /// </summary>
        private DataTable sfFields(string table)
        {
            DataTable fields = new DataTable();
            foreach (string column in new string[] { "TABLE_NAME", "COLUMN_NAME", "COLUMN_SIZE", "FIELD_TYPE" })
            {
                fields.Columns.Add(column, typeof(string));
            }
            SqliteCommand command = new SqliteCommand("PRAGMA table_info([" + table + "])", l_Connection);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    Match declaredType = Regex.Match(reader["type"].ToString(), @"^\s*(?<n>\w+)\s*(\(\s*(?<s>\d+)\s*\))?");
                    fields.Rows.Add(table, reader["name"].ToString(), declaredType.Groups["s"].Success ? declaredType.Groups["s"].Value : "0",
                        Math.Max(0, Array.IndexOf(l_KbaseTypes, declaredType.Groups["n"].Value.ToUpper())).ToString());
                }
            }
            return fields;
        }

        /// <summary>
        /// KBase conditions: field=value (a trailing ? or * is a wildcard; on TEXT-like fields = finds
        /// the value anywhere in the field), field&gt;value and the like, joined by AND, OR, NOT and
        /// parentheses. Values are unquoted and are bound as parameters.
        /// </summary>
        private string sfTranslateCondition(string condition, string table, SqliteCommand command)
        {
            DataTable fields = sfFields(table);
            string sql = Regex.Replace(condition, @"(?<f>[^\s()=<>]+)\s*(?<op>>=|<=|=|>|<)\s*(?<v>.*?)(?=\s+(AND|OR|NOT)\s|\s*\)|\s*$)", delegate (Match comparison)
            {
                string parameterName = "@p" + command.Parameters.Count;
                string field = "[" + comparison.Groups["f"].Value + "]";
                string value = comparison.Groups["v"].Value.Trim().Trim('\'', '"');
                string op = comparison.Groups["op"].Value;
                DataRow[] fieldRows = fields.Select("COLUMN_NAME='" + comparison.Groups["f"].Value.Replace("'", "''") + "'");
                string kbaseType = fieldRows.Length > 0 ? l_KbaseTypes[int.Parse(fieldRows[0]["FIELD_TYPE"].ToString())] : "";
                bool isText = Array.IndexOf(l_KbaseTypes, kbaseType) >= Array.IndexOf(l_KbaseTypes, "STRING");
                bool isNumber = kbaseType == "INTEGER" || kbaseType == "NUM" || kbaseType == "AUTO";
                if (op == "=" && Regex.IsMatch(value, @"[?*]"))
                {
                    op = "LIKE";
                    value = value.Replace('?', '%').Replace('*', '%');
                }
                else if (op == "=" && isText)
                {
                    op = "LIKE";
                    value = "%" + value + "%";
                }
                double number;
                command.Parameters.AddWithValue(parameterName, isNumber && op != "LIKE" && double.TryParse(value, out number) ? (object)number : value);
                return field + " " + op + " " + parameterName;
            }, RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\)\s*NOT\s", ") AND NOT ", RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// The records a KBase query returned, read one at a time.
    /// </summary>
    public class RecordSet
    {
        private readonly string l_TableName;
        private readonly DataTable l_Table;
        private int l_Position;

        public RecordSet(string tableName, DataTable table)
        {
            l_TableName = tableName;
            l_Table = table;
        }

        public int GetCount()
        {
            return l_Table.Rows.Count;
        }

        public string GetRecordTableName()
        {
            return l_TableName;
        }

        public void MoveFirst()
        {
            l_Position = 0;
        }

        public void MoveNext()
        {
            l_Position++;
        }

        public bool IsEOF()
        {
            return l_Position >= l_Table.Rows.Count;
        }

        public string GetValue(int index)
        {
            return l_Table.Rows[l_Position][index].ToString();
        }

        /// <summary>
        /// Throws for a field the record set does not have.
        /// </summary>
        public string GetValue(string fieldName)
        {
            return l_Table.Rows[l_Position][fieldName].ToString();
        }

        public void Close()
        {
            l_Table.Dispose();
        }
    }
}
