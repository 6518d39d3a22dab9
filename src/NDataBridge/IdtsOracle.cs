/*
 * Moves records from an Oracle source into a SQL Server literature store, and feeds the same
 * source into a distributed full-text index. The setup methods first rebuild and test the Oracle
 * connection string through ValidConnection, then list tables, columns and column types, and
 * preview rows. ExecIDts reads each source row and calls ExecSingleIdts, which writes one metadata
 * row and at most one file row inside its own SQL Server transaction; ExecResolverFormattedProfile
 * turns a path profile into a file path for it. ExecIndexData reads rows after the stored
 * lastIndexInfo condition in ID order, indexes each one through ExecIndexSingleData, and keeps
 * lastIndexInfo current so a later run can resume. Progress, errors and summaries go out through
 * the events rather than through return values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using CalvaZa.Common;
using CalvaZa.Lingo;
using System.Data.OracleClient;
using System.Security.Cryptography;


namespace CalvaZa.NDataBridge
{
    /// <summary>
    /// Holds no open connection between calls: each method builds, opens and closes its own Oracle
    /// or SQL Server connection.
    /// </summary>
    public class IdtsOracle : DataBridge
    {
        /// <summary>
        /// Upper-case Oracle type names matched against USER_TAB_COLUMNS.DATA_TYPE in GetFieldInfo.
        /// Only the text, number and date names have a case there, so RAW, BLOB, ROWID and the
        /// others reach the default branch and give UT_OTHER.
        /// </summary>
        private const string OracleType_CHAR = "CHAR";
        private const string OracleType_VARCHAR2 = "VARCHAR2";
        private const string OracleType_NCHAR = "NCHAR";
        private const string OracleType_NVARCHAR2 = "NVARCHAR2";
        private const string OracleType_NUMBER = "NUMBER";
        private const string OracleType_DATE = "DATE";
        private const string OracleType_LONG = "LONG";
        private const string OracleType_RAW = "RAW";
        private const string OracleType_LONGRAW = "LONGRAW";
        private const string OracleType_ROWID = "ROWID";
        private const string OracleType_BLOB = "BLOB";
        private const string OracleType_CLOB = "CLOB";
        private const string OracleType_NCLOB = "NCLOB";
        private const string OracleType_BFILE = "BFILE";
        private const string OracleType_UROWID = "UROWID";
        private const string OracleType_FLOAT = "FLOAT";

        /// <summary>
        /// Error numbers passed to Err().Raise, which throws. ErrorCodeFailure is used for profile
        /// parse errors and MD5 duplicates, and ErrorCodeNoAttachment when a record's file is
        /// missing and blnIgnorePureXml is set. Whichever catch receives the throw decides what
        /// follows.
        /// </summary>
        private const int ErrorCodeFailure = Microsoft.VisualBasic.Constants.vbObjectError + 513;
        private const int ErrorCodeNoAttachment = Microsoft.VisualBasic.Constants.vbObjectError + 514;

        /// <summary>
        /// Callback shapes for the events below: ExecIDts raises the transfer events and
        /// raiseErrorInfo, and ExecIndexData raises the index events.
        /// </summary>
        public delegate void finishTransAllEventHandler(string reportInfo);
        public delegate void finishTransOneEventHandler(int intTotal, int intSuccess, int intFailure, string strRecTitle);
        public delegate void beginIndexEventEventHandler();
        public delegate void updateIndexEventEventHandler(int intTotal, int intSuccess, int intFailure);
        public delegate void endIndexEventEventHandler(string reportInfo, string lastIndexInfo);
        public delegate void raiseErrorInfoEventHandler(string strErrorInfo);
        
        /// <summary>
        /// Backing fields for the explicit events. Each raise site checks for null first, so an
        /// event with no subscriber is skipped.
        /// </summary>
        private raiseErrorInfoEventHandler raiseErrorInfoEvent;
        private finishTransOneEventHandler finishTransOneEvent;
        private finishTransAllEventHandler finishTransAllEvent;
        private beginIndexEventEventHandler beginIndexEventEvent;
        private updateIndexEventEventHandler updateIndexEventEvent;
        private endIndexEventEventHandler endIndexEventEvent;

        /// <summary>
        /// Used only by ExecIndexData and ExecIndexSingleData and never assigned in this class.
        /// They hold the server to index on, the index table whose Fields give the column order,
        /// the value put in column 0 of every indexed row, and the map from source field to its
        /// virtual field.
        /// </summary>
        public DistributedServer lingoServer;
        public CoreEx.Entity.TableInfo lingoTable;
        public int pID;
        public Dictionary<string, LingoFieldInfo> fieldDictionary;
        /// <summary>
        /// Only read here: ExecIndexData reports it as the total in its progress and end events.
        /// </summary>
        public int intTotal = 0;
        /// <summary>
        /// A WHERE condition of the form Source_IdField&gt;value. ExecIndexData adds it to its
        /// query when it is not empty and rewrites it after each row read, so a later call resumes
        /// after the last row reached.
        /// </summary>
        public string lastIndexInfo;

        public event raiseErrorInfoEventHandler raiseErrorInfo
        {
            add { raiseErrorInfoEvent += value; }
            remove { raiseErrorInfoEvent -= value; }
        }

        /// <summary>
        /// Raised after each titled record with the row count from the first pass, the running
        /// counts and the record's title.
        /// </summary>
        public event finishTransOneEventHandler finishTransOne
        {
            add { finishTransOneEvent += value; }
            remove { finishTransOneEvent -= value; }
        }

        public event finishTransAllEventHandler finishTransAll
        {
            add { finishTransAllEvent += value; }
            remove { finishTransAllEvent -= value; }
        }

        public IdtsOracle() { }

        /// <summary>
        /// Copies the source, target, duplicate-check and mapping settings from another bridge and
        /// fixes the source type to Oracle. The indexing fields and event subscriptions are not
        /// copied.
        /// </summary>
        public IdtsOracle(DataBridge objIdts)
        {
            this.Source_DataType = (int)DataBaseType.OracleDb;

            this.Target_ConnectionString = objIdts.Target_ConnectionString;
            this.Target_DatabaseCode = objIdts.Target_DatabaseCode;
            this.Target_TitleField = objIdts.Target_TitleField;

            this.Source_HostDsnService = objIdts.Source_HostDsnService;
            this.Source_IntegratedSecurity = objIdts.Source_IntegratedSecurity;
            this.Source_Account = objIdts.Source_Account;
            this.Source_Password = objIdts.Source_Password;
            this.Source_ConnectionString = objIdts.Source_ConnectionString;
            this.Source_Database = objIdts.Source_Database;

            this.Source_RecordSet = objIdts.Source_RecordSet;
            this.Source_QueryExp = objIdts.Source_QueryExp;

            this.Source_objFile_FetchMode = objIdts.Source_objFile_FetchMode;
            this.Source_objFileProfile = objIdts.Source_objFileProfile;
            this.Source_objFileFlag = objIdts.Source_objFileFlag;

            this.Source_TitleField = objIdts.Source_TitleField;
            this.Source_IdField = objIdts.Source_IdField;
            this.Source_SecurityField = objIdts.Source_SecurityField;

            this.blnCheckRepeatByMD5 = objIdts.blnCheckRepeatByMD5;
            this.blnCheckRepeatByFileName = objIdts.blnCheckRepeatByFileName;
            this.blnIgnorePureXml = objIdts.blnIgnorePureXml;
            this.blnSetRec2Audited = objIdts.blnSetRec2Audited;

            // The assignment copies the reference, so this bridge and objIdts share the same
            // FieldMapping DataTable.
            this.FieldMapping = objIdts.FieldMapping;
        }

        /// <summary>
        /// Builds an Oracle connection string, opens it as a test and stores it in
        /// Source_ConnectionString. Returns "" on success, otherwise the error message.
        /// </summary>
        public override string ValidConnection()
        {
            // An empty string means success; any exception's message is returned instead and is
            // also logged.
            string result = "";
            try
            {
                string connectionString;
                connectionString = "Data Source=" + this.Source_HostDsnService + ";";

                // With integrated security no account or password goes into the string. Without
                // it, an empty password is left out entirely.
                if (this.Source_IntegratedSecurity)
                {
                    connectionString = connectionString + "Integrated Security=true;";
                }
                else
                {
                    connectionString = connectionString + "User ID=" + this.Source_Account + ";";

                    if (this.Source_Password != "")
                    {
                        connectionString = connectionString + "Password=" + this.Source_Password + ";";
                    }
                }

                connectionString = connectionString + "connection Lifetime=0;";

                // The string is stored only after Open succeeds, so a failed test leaves the
                // previous Source_ConnectionString in place. Every query method here calls this
                // first and then opens a fresh connection from that stored string.
                OracleConnection connection = new OracleConnection(connectionString);
                connection.Open();

                //将获得的连接串传递出去
                this.Source_ConnectionString = connectionString;
                connection.Close();
            }
            catch (Exception ex)
            {
                result = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        public override Microsoft.VisualBasic.Collection GetDatabaseList()
        {
            // Callers always get null from this override.
            return null;
        }

        /// <summary>
        /// The tables and views of the connected user.
        /// </summary>
        public override Microsoft.VisualBasic.Collection GetRecordSetList()
        {
            // null means the connection test or the query failed; the error is only logged.
            Microsoft.VisualBasic.Collection result = null;
            try
            {
                if (this.ValidConnection() == "")
                {
                    OracleConnection connection = new OracleConnection(this.Source_ConnectionString);
                    connection.Open();

                    // UNION drops duplicate names and ORDER BY 1 sorts by the single name column.
                    // Only tables and views owned by the connected user are listed.
                    OracleCommand command = new OracleCommand("SELECT TABLE_NAME FROM USER_TABLES UNION SELECT VIEW_NAME FROM USER_VIEWS ORDER BY 1", connection);
                    OracleDataReader reader = command.ExecuteReader();

                    Microsoft.VisualBasic.Collection list = new Microsoft.VisualBasic.Collection();
                    while (reader.Read())
                    {
                        list.Add(reader[0]);
                    }
                    reader.Close();

                    result = list;
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        public override Microsoft.VisualBasic.Collection GetFieldList()
        {
            // null means the connection test or the query failed; the error is only logged.
            Microsoft.VisualBasic.Collection result = null;
            try
            {
                if (this.ValidConnection() == "")
                {
                    OracleConnection connection = new OracleConnection(this.Source_ConnectionString);
                    connection.Open();

                    string sql;
                    // An empty Source_QueryExp means the whole Source_RecordSet table; otherwise
                    // the user's query is used as written.
                    if (this.Source_QueryExp == "")
                    {
                        sql = "SELECT * FROM " + this.Source_RecordSet;
                    }
                    else
                    {
                        sql = this.Source_QueryExp;
                    }

                    // Adding an always-false condition returns the columns but no rows. The check
                    // looks only for " where " with spaces, so a WHERE next to a line break gets a
                    // second WHERE. The condition goes before a GROUP BY or ORDER BY clause, or
                    // else at the end.
                    int intClause = System.Text.RegularExpressions.Regex.Match(sql, @"\s(group|order)\s+by\s|$", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Index;
                    // Example: for "SELECT a FROM t ORDER BY a" the match is the space before
                    // ORDER, giving "SELECT a FROM t WHERE 1<>1 ORDER BY a". With no such clause
                    // the match is at the end, so the condition is appended.
                    if (sql.ToLower().IndexOf(" where ") > 0)
                    {
                        sql = sql.Insert(intClause, " AND 1<>1");
                    }
                    else
                    {
                        sql = sql.Insert(intClause, " WHERE 1<>1");
                    }

                    OracleDataReader reader;
                    OracleCommand command = new OracleCommand(sql, connection);
                    reader = command.ExecuteReader();

                    Microsoft.VisualBasic.Collection list = new Microsoft.VisualBasic.Collection();
                    
                    // Column names come from the reader's schema, so they are returned even though
                    // no row is read.
                    for (int i = 0; i <= reader.FieldCount - 1; i++)
                    {
                        list.Add(reader.GetName(i));
                    }
                    reader.Close();

                    result = list;
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        /// <summary>
        /// The field's type and length from USER_TAB_COLUMNS, and its index type from the indexes
        /// on it (a DOMAIN index is an Oracle Text full-text index).
        /// </summary>
        public override CalvaZa.Lingo.LingoFieldInfo GetFieldInfo(string fldName)
        {
            // null on a failed connection test or any exception.
            CalvaZa.Lingo.LingoFieldInfo result = null;
            try
            {
                if (this.ValidConnection() == "")
                {
                    CalvaZa.Lingo.LingoFieldInfo fieldInfo = new CalvaZa.Lingo.LingoFieldInfo();

                    OracleConnection connection = new OracleConnection(this.Source_ConnectionString);
                    connection.Open();

                    // The bind variables :t and :c stay on the command and are reused by the index
                    // query below. The names are compared exactly, so a name whose case differs
                    // from the stored dictionary name finds no row.
                    OracleCommand command = new OracleCommand("SELECT DATA_TYPE, DATA_LENGTH FROM USER_TAB_COLUMNS WHERE TABLE_NAME=:t AND COLUMN_NAME=:c", connection);
                    command.Parameters.Add(new OracleParameter("t", this.Source_RecordSet));
                    command.Parameters.Add(new OracleParameter("c", fldName));
                    OracleDataReader reader = command.ExecuteReader();
                    // If no row matches, fieldInfo keeps its default type and length, and only the
                    // index type is set below.
                    if (reader.Read())
                    {
                        // Example: VARCHAR2 and CLOB give UT_TEXT and NUMBER gives UT_NUMERIC. A
                        // type stored with a suffix, such as TIMESTAMP(6), matches no case and
                        // gives UT_OTHER.
                        switch (reader["DATA_TYPE"].ToString())
                        {
                            case OracleType_CHAR:
                            case OracleType_VARCHAR2:
                            case OracleType_NCHAR:
                            case OracleType_NVARCHAR2:
                            case OracleType_LONG:
                            case OracleType_CLOB:
                            case OracleType_NCLOB:
                                fieldInfo.UniDataType = UNIFIELDTYPE.UT_TEXT;
                                break;
                            case OracleType_NUMBER:
                            case OracleType_FLOAT:
                                fieldInfo.UniDataType = UNIFIELDTYPE.UT_NUMERIC;
                                break;
                            case OracleType_DATE:
                                fieldInfo.UniDataType = UNIFIELDTYPE.UT_DATETIME;
                                break;
                            default:
                                fieldInfo.UniDataType = UNIFIELDTYPE.UT_OTHER;
                                break;
                        }
                        fieldInfo.Length = Convert.ToInt32(reader["DATA_LENGTH"]);
                    }
                    reader.Close();

                    // Returns one row per index that contains the column. A column can be in
                    // several indexes, so both flags can end up true.
                    command.CommandText = "SELECT i.INDEX_TYPE FROM USER_IND_COLUMNS c, USER_INDEXES i WHERE c.INDEX_NAME=i.INDEX_NAME AND c.TABLE_NAME=:t AND c.COLUMN_NAME=:c";
                    reader = command.ExecuteReader();
                    bool blnNormal = false;
                    bool blnFulltext = false;
                    while (reader.Read())
                    {
                        if (reader[0].ToString() == "DOMAIN")
                        {
                            blnFulltext = true;
                        }
                        else
                        {
                            blnNormal = true;
                        }
                    }
                    reader.Close();
                    connection.Close();

                    // The flags combine as follows: none gives UX_NO, normal only gives UX_NORMAL,
                    // DOMAIN only gives UX_FULLTEXT, and both give UX_NORMALFULLTEXT.
                    if (blnNormal)
                    {
                        fieldInfo.UniIndexType = UNIINDEXTYPE.UX_NORMAL;
                    }
                    else
                    {
                        fieldInfo.UniIndexType = UNIINDEXTYPE.UX_NO;
                    }
                    if (blnFulltext)
                    {
                        if (fieldInfo.UniIndexType == UNIINDEXTYPE.UX_NORMAL)
                        {
                            fieldInfo.UniIndexType = UNIINDEXTYPE.UX_NORMALFULLTEXT;
                        }
                        else
                        {
                            fieldInfo.UniIndexType = UNIINDEXTYPE.UX_FULLTEXT;
                        }
                    }
                    result = fieldInfo;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        public override int ValidSqlExp()
        {
            // Returns -1 when the connection test fails or the query throws, 1 when
            // Source_QueryExp returns at least one row, and 0 when it returns none.
            int result = -1;
            try
            {
                if (this.ValidConnection() == "")
                {
                    OracleConnection connection = new OracleConnection(this.Source_ConnectionString);
                    connection.Open();

                    // Only Source_QueryExp is run here; Source_RecordSet is not used.
                    string sql = this.Source_QueryExp;

                    OracleCommand command = new OracleCommand(sql, connection);
                    OracleDataReader reader = command.ExecuteReader();

                    if (reader.Read())
                    {
                        result = 1;
                    }
                    else
                    {
                        result = 0;
                    }
                    reader.Close();
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        public override DataTable ExecPreview()
        {
            // null on a failed connection test or any failure while reading.
            DataTable result = null;

            try
            {
                if (this.ValidConnection() == "")
                {
                    OracleConnection connection = new OracleConnection(this.Source_ConnectionString);
                    connection.Open();

                    // The inner catch lets a failing query still reach connection.Close below;
                    // result then stays null.
                    try
                    {
                        string sql;
                        if (this.Source_QueryExp == "")
                        {
                            // The table form is limited to 100 rows by ROWNUM, and single quotes
                            // in the table name are doubled first. A user query is run as written
                            // and fills every row it returns.
                            sql = "SELECT * FROM " + this.Source_RecordSet.Replace("'", "''") + " WHERE ROWNUM <= 100";
                        }
                        else
                        {
                            sql = this.Source_QueryExp;
                        }

                        OracleDataAdapter adapter = new OracleDataAdapter(sql, connection);
                        DataTable table = new DataTable();
                        adapter.Fill(table);

                        result =  table;
                    }
                    catch (Exception ex)
                    {
                        ErrorProcessor.sfWriteErrorLog(ex, "");
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        /// <summary>
        /// Imports every row of the source query into the target store, one transaction per row,
        /// and reports through the events. finishTransAll is raised once: with the counts at the
        /// end, or with an abort message if something outside a single record's handling throws.
        /// </summary>
        public void ExecIDts()
        {
            try
            {
                //生成定性字段汇总串
                DataView mappingView = new DataView(this.FieldMapping);

                // Asks the target database for its fields with DataType 2 and Lang empty or '汉语',
                // then keeps those that appear as TargetField in FieldMapping. The list holds
                // their source names between '#' marks, such as "#KW#AUTHOR#", so ExecSingleIdts
                // can test a field by looking for "#" + name + "#".
                string sql = "SELECT Field FROM [" + this.Target_DatabaseCode.Replace("'", "''") + "].[dbo].[MDLS_Database_Structure] WHERE DataType=2 AND (Lang='' OR Lang='汉语')";
                SqlDataReader structureReader = SqlHelper.ExecuteReader(this.Target_ConnectionString, CommandType.Text, sql);

                string multivalueFields = "#";

                while (structureReader.Read())
                {
                    mappingView.RowFilter = "TargetField=" + StrHelper.sfGetSqlString(structureReader[0].ToString());

                    // Only the first mapping row for a target field is used.
                    if (mappingView.Count > 0)
                    {
                        multivalueFields = multivalueFields + mappingView[0]["SourceField"] + "#";
                    }
                }
                structureReader.Close();

                int intSuccess = 0;
                int intFailure = 0;
                int recordCount = 0;

                // Called to store Source_ConnectionString, and its result is not checked. If the
                // test fails, the Open below uses whatever string was stored before.
                this.ValidConnection();

                if (this.Source_QueryExp == "")
                {
                    sql = "SELECT * FROM " + this.Source_RecordSet;
                }
                else
                {
                    sql = this.Source_QueryExp;
                }

                OracleConnection connection = new OracleConnection(this.Source_ConnectionString);
                connection.Open();

                // A first full pass loads every row only to count them for the progress events;
                // the rows are then read again through a reader.
                OracleDataAdapter adapter = new OracleDataAdapter(sql, connection);
                DataTable table = new DataTable();
                adapter.Fill(table);
                recordCount = table.Rows.Count;
                table.Dispose();

                OracleCommand command = new OracleCommand(sql, connection);

                command.CommandText = sql;
                OracleDataReader reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // A record with an empty or null title is refused. It counts as a failure, is
                    // reported by its 1-based position (successes plus failures after the
                    // increment), and gets no finishTransOne event.
                    if (SfReadOracleDataReaderValue(reader, this.Source_TitleField) == "")
                    {
                        intFailure = intFailure + 1;

                        if (raiseErrorInfoEvent != null)
                        {
                            raiseErrorInfoEvent("第" + (intSuccess + intFailure).ToString() + "条记录没有标题，程序拒绝导入！");
                        }
                    }
                    else
                    {
                        // Although reader is passed by ref, neither ExecSingleIdts nor the
                        // resolvers reassign or advance it; they only read the current row.
                        string reportInfo = ExecSingleIdts(ref reader, multivalueFields);

                        // An empty string from ExecSingleIdts means the record's transaction was
                        // committed. Any other text is the message of the exception that rolled it
                        // back.
                        if (reportInfo == "")
                        {
                            intSuccess = intSuccess + 1;
                        }
                        else
                        {
                            intFailure = intFailure + 1;

                            if (raiseErrorInfoEvent != null)
                            {
                                raiseErrorInfoEvent("『" + SfReadOracleDataReaderValue(reader, this.Source_TitleField) + "』\r\n" + reportInfo);
                            }

                        }

                        if (finishTransOneEvent != null)
                        {
                            finishTransOneEvent(recordCount, intSuccess, intFailure, SfReadOracleDataReaderValue(reader, this.Source_TitleField));
                        }
                    }
                }

                reader.Close();
                connection.Close();

                if (finishTransAllEvent != null)
                {
                    finishTransAllEvent("本次操作共处理记录" + (intSuccess + intFailure).ToString() + "条，其中成功" + intSuccess + "条，失败" + intFailure + "条，详细错误信息请查看执行日志。");
                }

            }
            catch (Exception ex)
            {
                // Anything thrown outside a record's own handling lands here, so the loop stops at
                // that row and the counts so far are not reported.
                if (raiseErrorInfoEvent != null)
                {
                    raiseErrorInfoEvent(ex.StackTrace + "\r\n" + ex.Message);
                }
                if (finishTransAllEvent != null)
                {
                    finishTransAllEvent("本次操作被异常中止，详细错误信息请查看执行日志。");
                }
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }
        }

        /// <summary>
        /// Writes one source row into the target SQL Server database inside a single transaction on
        /// its own connection, so a failure at any step undoes both the metadata row and any file
        /// row. Returns an empty string on commit, otherwise the exception message.
        /// </summary>
        private string ExecSingleIdts(ref OracleDataReader reader, string multivalueFields)
        {
            string result = "";

            SqlConnection connection = new SqlConnection(this.Target_ConnectionString);
            connection.Open();
            // Open, ChangeDatabase and BeginTransaction run outside the try. If one of them fails,
            // the error goes up to ExecIDts and ends the whole run instead of failing only this
            // record.
            connection.ChangeDatabase(this.Target_DatabaseCode);

            SqlCommand command = connection.CreateCommand();
            SqlTransaction transaction;
            transaction = connection.BeginTransaction("SampleTransaction");
            command.Connection = connection;
            command.Transaction = transaction;
            // Every command below shares this connection, this transaction and the 600-second
            // timeout.
            command.CommandTimeout = 600;

            int intTime2CreateMetaNode = 0;
            int intTime2UpdateMetaNode = 0;
            int intTime2CreateFileNode = 0;
            int intTime2Trans = 0;
            DateTime dtmStart = System.DateTime.Now;

            try
            {
                // A row with a blank title is inserted first to get the new SYSID from @@IDENTITY.
                // The row is then loaded back so the mapped values can be set on it and written
                // with an UPDATE that SqlCommandBuilder builds.
                string sql = "INSERT INTO MDLS_Literature_Metadata(" + this.Target_TitleField.Replace("'", "''") + ") VALUES(''); SELECT CAST(@@IDENTITY AS int)";
                command.CommandText = sql;
                SqlDataReader identityReader = command.ExecuteReader();
                identityReader.Read();
                int intSysID = (int)identityReader[0];
                identityReader.Close();

                DataTable table = new DataTable();
                command.CommandText = "SELECT * FROM [MDLS_Literature_Metadata] WHERE SYSID=" + intSysID;
                SqlDataAdapter adapter = new SqlDataAdapter(command);
                SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
                adapter.Fill(table);

                // Rows[0] exists because the INSERT above ran on the same transaction.
                DataRow row = table.Rows[0];

                char[] separator = { ' ' };

                //按必填字段检索到的记录，写入原数据值字段，应用数据类型转换方案
                foreach (DataRow mappingRow in this.FieldMapping.Rows)
                {
                    try
                    {
                        // Any failure for one mapping, such as an unknown source or target column,
                        // is logged and skipped, so the record is still imported without that
                        // field.
                        string fieldValue = SfReadOracleDataReaderValue(reader, mappingRow["SourceField"].ToString());
                        
                        // The markers #xD; and #xA; become carriage return and line feed, and NUL
                        // characters are removed.
                        fieldValue = fieldValue.Replace("#xD;", "\r");
                        fieldValue = fieldValue.Replace("#xA;", "\n");
                        fieldValue = fieldValue.Replace("\0", ""); //除去结尾处的非法字符

                        // For fields in multivalueFields, slashes and full-width spaces become
                        // spaces, and the listed commas and enumeration marks become ';'. If the
                        // trimmed value then has an inner space and still no ';', its
                        // space-separated words are joined with ';'. Example: "a/b c" becomes "a b
                        // c" and then "a;b;c", while "a，b c" becomes "a;b c" and keeps its space
                        // because it already has a ';'.
                        if (multivalueFields.IndexOf("#" + mappingRow["SourceField"] + "#") >= 0)
                        {
                            fieldValue = fieldValue.Replace("/", " ");
                            fieldValue = fieldValue.Replace("　", " ");
                            fieldValue = fieldValue.Replace("；", ";");
                            fieldValue = fieldValue.Replace("，", ";");
                            fieldValue = fieldValue.Replace(",", ";");
                            fieldValue = fieldValue.Replace("、", ";");
                            // The test runs on the trimmed text, so leading and trailing spaces
                            // alone do not trigger the split; " a " is left as it is.
                            if (fieldValue.Trim().IndexOf(" ") > 0 && fieldValue.IndexOf(";") < 0)
                            {
                                string[] keywords = fieldValue.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                                fieldValue = "";
                                foreach (string word in keywords)
                                {
                                    fieldValue = fieldValue == "" ? word : fieldValue + ";" + word;
                                }
                            }
                        }
                        
                        row[mappingRow["targetField"].ToString()] = fieldValue;
                    }
                    catch (Exception ex)
                    {
                        ErrorProcessor.sfWriteErrorLog(ex, "");
                    }
                }

                // Level 0 is used when no security field is set or when reading it fails.
                int intSecurityLevel = 0;
                {
                    //取密级标识
                    if (this.Source_SecurityField != "")
                    {
                        try
                        {
                            // Read through the reader indexer, so a DB null becomes "" through
                            // ToString and maps to level 0.
                            string strMJ = reader[this.Source_SecurityField].ToString();
                            intSecurityLevel = sfExecGetSecurityLevel(strMJ);
                        }
                        catch (Exception ex)
                        {
                            ErrorProcessor.sfWriteErrorLog(ex, "");
                        }
                    }

                    //确定编目关键字段的写入
                    row["SYS_Security_Level"] = intSecurityLevel;

                    //启动已编目状态标识
                    if (this.blnSetRec2Audited == true)
                    {
                        // State 2 is written only when blnSetRec2Audited is set; otherwise the
                        // column keeps what the insert gave it.
                        row["SYS_Check_State"] = 2;
                    }

                    //提交整个修改至数据库
                    adapter.Update(table);

                    //检查点1，将书目记录写入数据库
                    intTime2CreateMetaNode = (int)System.DateTime.Now.Subtract(dtmStart).TotalSeconds;

                    // SYSID and SYS_MetaID are read from the row loaded after the insert, so
                    // SYS_MetaID holds whatever the database filled in when the row was created.
                    int intMetaID = (int)table.Rows[0]["SYSID"];
                    string strMetaGUID = (string)table.Rows[0]["SYS_MetaID"];

                    string strFilePath = "";

                    // With Source_DataType 4 no path is resolved and strFilePath stays "", so no
                    // file row is written. Otherwise fetch modes 1 to 4 build the path from
                    // Source_objFileProfile for the current row, and any other mode also leaves it
                    // "".
                    if (this.Source_DataType == 4)
                    {
                        //不需要把文件写入原数据库的源数据表
                    }
                    else
                    {
                        switch (this.Source_objFile_FetchMode)
                        {
                            case 1: //地址型，路径表达式
                            case 2: //地址型，URL路径表达式
                            case 3: //全文型，MLF路径表达式
                            case 4: //全文型，NH路径表达式
                                // A profile error returns "" here unless blnIgnorePureXml is set;
                                // in that case it throws and the record is rolled back.
                                strFilePath = ExecResolverFormattedProfile(ref reader, this.Source_objFileProfile);
                                break;
                        }
                    }

                    //检查点2，将被整理的路径表达式内容返回
                    intTime2UpdateMetaNode = (int)System.DateTime.Now.Subtract(dtmStart).TotalSeconds;

                    // Defaults for the file row. In modes 3 and 4 the size and MD5 stay 0 and ""
                    // because only a link is stored.
                    string fileType = "T";
                    string fileFormat = "";
                    string md5Value = "";
                    int readOnline = 0;
                    int fileSize = 0;
                    string fileName = "";
                    int contentType = 0;
                    string fileLink = "";

                    //全文保存方式设置为存路径表达式的话，则只需一个DataSet加入
                    if (this.Source_objFile_FetchMode == 4 || this.Source_objFile_FetchMode == 3)
                    {
                        if (strFilePath != "")
                        {
                            //路径表达式方式下判断文件是否存在
                            bool blnFileExist = true;
                            if (this.Source_objFile_FetchMode == 3)
                            {
                                blnFileExist = File.Exists(strFilePath);
                            }

                            if (blnFileExist)
                            {
                                // 全文保存级别为1，即按全文文件保存
                                contentType = 1;
                                readOnline = 0;

                                // Example: d:\f\7.mlf gives the link "d:/f/7.mlf", the format
                                // "mlf" and the name "7.mlf". A path without a dot gives the whole
                                // link as the format, because LastIndexOf returns -1 and Substring
                                // then starts at 0. The format keeps its case here.
                                fileLink = strFilePath.Replace("\\", "/");
                                fileFormat = fileLink.Substring(fileLink.LastIndexOf(".") + 1);
                                fileName = fileLink.Substring(fileLink.LastIndexOf(@"/") + 1);

                                table = new DataTable();
                                // The file row follows the same insert-then-load pattern as the
                                // metadata row: a row holding only MetaID gets its SYSID and is
                                // then loaded into a new table to be updated.
                                sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + intMetaID + "); SELECT CAST(@@IDENTITY AS int)";
                                command.CommandText = sql;
                                identityReader = command.ExecuteReader();
                                identityReader.Read();
                                intSysID = (int)identityReader[0];
                                identityReader.Close();

                                command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + intSysID;
                                adapter.SelectCommand = command;
                                commandBuilder = new SqlCommandBuilder(adapter);
                                adapter.Fill(table);

                                adapter = new SqlDataAdapter(command);
                                commandBuilder = new SqlCommandBuilder(adapter);
                                adapter.Fill(table);

                                row = table.Rows[0];

                                row["MetaID"] = intMetaID;
                                row["Type"] = fileType;
                                row["Format"] = fileFormat;
                                row["SYS_FileName"] = fileName;
                                row["SYS_FileSize"] = fileSize;
                                row["SYS_MD5"] = md5Value;
                                row["SYS_Content_Type"] = contentType;
                                // SYS_Content_Type is set only in this link branch, to 1.
                                row["SYS_FileLink"] = fileLink;
                                row["SYS_ReadOnline"] = readOnline;

                                adapter.Update(table);
                            }
                            else if (blnIgnorePureXml == true)
                            {
                                Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeNoAttachment, "忽略无对象文件的记录", "记录没有对象文件[" + strFilePath + "]，按用户设置被忽略", null, null);
                            }
                        }
                    }
                    else
                    {
                        // Modes 1 and 2 reach here with a path and store the file's own bytes.
                        if (strFilePath != "")
                        {
                            if (this.Source_objFile_FetchMode == 4)
                            {
                                strFilePath = sfExecDownloadRemoteFile(strFilePath);
                            }

                            if (File.Exists(strFilePath))
                            {
                                //存全文
                                FileInfo fileInfo = new FileInfo(strFilePath);
                                fileSize = (int)fileInfo.Length;
                                fileName = fileInfo.Name;
                                string fileExtension = fileInfo.Extension;
                                // The extension ".pdf" gives "PDF", and a file without an
                                // extension gives "".
                                if (fileExtension == "")
                                {
                                    fileFormat = "";
                                }
                                else
                                {
                                    fileFormat = fileExtension.Replace(".", "").ToUpper();
                                }

                                // The whole file is read into memory; the same bytes are hashed
                                // and then stored in SYS_FileContent.
                                BinaryReader fileReader = new BinaryReader(new StreamReader(strFilePath).BaseStream);
                                byte[] fileContent = fileReader.ReadBytes((int)fileInfo.Length);
                                fileReader.Close();
                                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                                byte[] hash = md5.ComputeHash(fileContent);

                                // Conversion.Hex gives upper-case digits with no leading zero, so
                                // each byte is padded to two lower-case digits. For example, 0x0A
                                // gives "0a" and 0xFF gives "ff", so the 16 hash bytes give 32
                                // characters.
                                foreach (byte b in hash)
                                {
                                    if (Microsoft.VisualBasic.Conversion.Hex(b).ToString().Length == 1)
                                    {
                                        md5Value = md5Value + "0" + Microsoft.VisualBasic.Conversion.Hex(b).ToString().ToLower();
                                    }
                                    else
                                    {
                                        md5Value = md5Value + Microsoft.VisualBasic.Conversion.Hex(b).ToString().ToLower();
                                    }
                                }

                                //将文件的MD5的值与库中值进行匹配，相同则不操作
                                if (this.blnCheckRepeatByMD5 == true)
                                {
                                    // Within the MD5 check, blnCheckRepeatByFileName narrows a
                                    // match to rows with the same hash and the same file name. A
                                    // match either way raises ErrorCodeFailure, which rolls the
                                    // record back. The file-name flag does nothing without the MD5
                                    // check.
                                    if (this.blnCheckRepeatByFileName == true)
                                    {
                                        sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(md5Value) + " AND SYS_FileName=" + StrHelper.sfGetSqlString(fileName);
                                    }
                                    else
                                    {
                                        sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(md5Value);
                                    }

                                    command.CommandText = sql;
                                    SqlDataReader duplicateReader = command.ExecuteReader();

                                    // Read() alone tells whether any row exists; the reader is
                                    // closed before the next command runs on the same connection.
                                    bool blnDuplicate = duplicateReader.Read();
                                    duplicateReader.Close();

                                    if (blnDuplicate)
                                    {
                                        Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "MD5查重", "MD5值(" + md5Value + ")相同的全文文件(" + strFilePath + ")已经存在", null, null);
                                    }
                                }

                                //根据文件扩展名设置全文的开放权限（只允许*.MLF和*.NH直接开放）
                                if (fileFormat.ToLower() == "mlf" || fileFormat.ToLower() == "nh")
                                {
                                    // The format was upper-cased above, so the ToLower comparison
                                    // matches "MLF" and "NH". These two formats get readOnline 1
                                    // and every other format gets 0.
                                    readOnline = 1;
                                }
                                else
                                {
                                    readOnline = 0;
                                }

                                table = new DataTable();
                                // Same insert-then-load sequence as in the link branch; here
                                // SYS_Content_Type is not set and the file bytes go into
                                // SYS_FileContent.
                                sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + intMetaID + "); SELECT CAST(@@IDENTITY AS int)";
                                command.CommandText = sql;
                                identityReader = command.ExecuteReader();
                                identityReader.Read();
                                intSysID = (int)identityReader[0];
                                identityReader.Close();

                                command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + intSysID;
                                adapter.SelectCommand = command;
                                commandBuilder = new SqlCommandBuilder(adapter);
                                adapter.Fill(table);

                                adapter = new SqlDataAdapter(command);
                                commandBuilder = new SqlCommandBuilder(adapter);
                                adapter.Fill(table);

                                row = table.Rows[0];

                                row["MetaID"] = intMetaID;
                                row["Type"] = fileType;
                                row["Format"] = fileFormat;
                                row["SYS_FileName"] = fileName;
                                row["SYS_FileSize"] = fileSize;
                                row["SYS_MD5"] = md5Value;
                                row["SYS_ReadOnline"] = readOnline;
                                row["SYS_FileContent"] = fileContent;

                                adapter.Update(table);
                            }
                            else if (blnIgnorePureXml == true)
                            {
                                Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeNoAttachment, "忽略无对象文件的记录", "记录没有对象文件[" + strFilePath + "]，按用户设置被忽略", null, null);
                            }
                        }
                    }

                    //检查点3，将文件保存到硬盘
                    intTime2CreateFileNode = (int)System.DateTime.Now.Subtract(dtmStart).TotalSeconds;

                    // The commit comes only after both rows are written; an exception anywhere
                    // above skips it and goes to the rollback.
                    transaction.Commit();

                    //检查点4，提交操作
                    intTime2Trans = (int)System.DateTime.Now.Subtract(dtmStart).TotalSeconds;
                }
            }
            catch (Exception ex)
            {
                // The record's rows are undone, and the message becomes the return value that
                // ExecIDts reports.
                transaction.Rollback();
                result = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            connection.Close();

            return result;
        }

        private string sfExecDownloadRemoteFile(string remoteFileName)
        {
            // Returns "" for any input.
            return "";
        }

        /// <summary>
        /// Maps a security label to a level from 0 to 4 after lower-casing it, so "GK" and "gk"
        /// both give 0 and "JM" gives 3. Empty and unknown labels give 0.
        /// </summary>
        private int sfExecGetSecurityLevel(string stringMJ)
        {
            int result = 0;

            switch (stringMJ.ToLower())
            {
                case "":
                    result = 0;
                    break;
                case "公开":
                    result = 0;
                    break;
                case "gk":
                    result = 0;
                    break;
                case "内部":
                    result = 1;
                    break;
                case "军内":
                    result = 1;
                    break;
                case "nb":
                    result = 1;
                    break;
                case "秘密":
                    result = 2;
                    break;
                case "mm":
                    result = 2;
                    break;
                case "机密":
                    result = 3;
                    break;
                case "jm":
                    result = 3;
                    break;
                case "绝密":
                    result = 4;
                    break;
                case "juem":
                    result = 4;
                    break;
                default:
                    result = 0;
                    break;
            }

            return result;
        }

        /// <summary>
        /// A DB null gives "". Any other value is given as text. An unknown field name throws from
        /// GetOrdinal.
        /// </summary>
        public string SfReadOracleDataReaderValue(OracleDataReader reader, string strFieldName)
        {
            string result;

            // GetOrdinal runs before the null test, so an unknown name throws even where the value
            // would be null.
            if (reader.IsDBNull(reader.GetOrdinal(strFieldName)))
            {
                result = "";
            }
            else
            {
                result = reader[strFieldName].ToString();
            }

            return result;
        }

        /// <summary>
        /// Builds a path from terms joined by '+' (full-width '＋' is accepted). A term can be
        /// left({F},n), right({F},n), mid({F},start[,len]), {F} for a field value, or a literal in
        /// quotes. "\"d:/f/\"+{ID}+\".mlf\"" with ID "7" gives "d:/f/7.mlf". Any parse error is
        /// logged and returns "", or is passed on when records without a file are ignored.
        /// </summary>
        public string ExecResolverFormattedProfile(ref OracleDataReader reader, string formattedProfile)
        {

            string result = "";

            try
            {
                // The full-width plus is turned into '+' before splitting, so both kinds separate
                // terms; a '+' inside a quoted literal also splits it.
                formattedProfile = formattedProfile.Replace("＋", "+");

                string[] parts = formattedProfile.Split('+');

                string resolvedPath = "";

                for (int i = parts.GetLowerBound(0); i <= parts.GetUpperBound(0); i++)
                {
                    string part = parts[i].Trim();

                    // An empty term, as in "a++b" or after a trailing '+', throws through
                    // Err().Raise.
                    if (part == "")
                    {
                        Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "格式错误：" + formattedProfile, null, null);
                    }

                    // IndexOf(...) + 1 == 1 is true only when the term starts with the lower-case
                    // text "left(". A term such as LEFT({A},3) is not recognised and is appended
                    // as written.
                    if (part.IndexOf("left(") + 1 == 1)
                    {
                        int startIndex;
                        int endIndex;

                        // The field name lies between the first '{' and the first '}'. Both must
                        // exist, in that order, with at least one character between them.
                        startIndex = part.IndexOf("{");
                        endIndex = part.IndexOf("}");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        string fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);

                        // The length lies between the first ',' and the first ')'. Example:
                        // left({CODE},3) with CODE "ABCDE" gives "ABC", and a length past the
                        // value's end gives the whole value.
                        startIndex = part.IndexOf(",");
                        endIndex = part.IndexOf(")");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        // int.Parse throws on text such as "3a"; like every throw in this method,
                        // it reaches the catch below.
                        int intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

                        if (intLength <= 0)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "LEFT函数参数错误：" + intLength, null, null);
                        }

                        // An empty or null field value is refused before the substring is taken.
                        if (SfReadOracleDataReaderValue(reader, fieldName) == "")
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "字段值为空：" + fieldName, null, null);
                        }

                        part = Microsoft.VisualBasic.Strings.Left(SfReadOracleDataReaderValue(reader, fieldName), intLength);
                    }

                    // right( works like left( but keeps the last characters: right({CODE},2) with
                    // "ABCDE" gives "DE".
                    if (part.IndexOf("right(") + 1 == 1)
                    {
                        int startIndex;
                        int endIndex;

                        startIndex = part.IndexOf("{");
                        endIndex = part.IndexOf("}");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        string fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);

                        startIndex = part.IndexOf(",");
                        endIndex = part.IndexOf(")");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        int intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

                        if (intLength <= 0)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "RIGHT函数参数错误：" + intLength, null, null);
                        }

                        if (SfReadOracleDataReaderValue(reader, fieldName) == "")
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "字段值为空：" + fieldName, null, null);
                        }

                        part = Microsoft.VisualBasic.Strings.Right(SfReadOracleDataReaderValue(reader, fieldName), intLength);
                    }

                    // mid( takes a 1-based start and an optional length.
                    if (part.IndexOf("mid(") + 1 == 1)
                    {
                        int startIndex;
                        int endIndex;

                        startIndex = part.IndexOf("{");
                        endIndex = part.IndexOf("}");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        string fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);

                        if (SfReadOracleDataReaderValue(reader, fieldName) == "")
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "字段值为空：" + fieldName, null, null);
                        }

                        // LastIndexOf finds the final ',' and ')'. With two commas, the start lies
                        // between the first and last comma and the length between the last comma
                        // and ')'. Example: mid({CODE},2,3) with "ABCDE" gives "BCD".
                        startIndex = part.LastIndexOf(",");
                        endIndex = part.LastIndexOf(")");

                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }

                        // A last comma after the first comma means both arguments were given.
                        if (startIndex > part.IndexOf(","))
                        {
                            //含有长度参数的（前面两个参数）
                            int intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

                            startIndex = part.IndexOf(",");
                            endIndex = part.LastIndexOf(",");

                            int intStart = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

                            // The start must be 1 or more and the length 0 or more; a length of 0
                            // yields "".
                            if (intStart <= 0 || intLength < 0)
                            {
                                Microsoft.VisualBasic.Information.Err().Raise(ErrorCodeFailure, "格式化字符串解析失败", "ID函数参数错误" + intLength, null, null);
                            }

                            part = Microsoft.VisualBasic.Strings.Mid(SfReadOracleDataReaderValue(reader, fieldName), intStart, intLength);
                        }
                        else
                        {
                            // 不含有长度参数的(后面一个参数)
                            int intStart = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

                            // With one comma the start lies between it and ')', so mid({CODE},2)
                            // gives "BCDE". This form has no range check, and a start of 0 or less
                            // makes Strings.Mid throw.
                            part = Microsoft.VisualBasic.Strings.Mid(SfReadOracleDataReaderValue(reader, fieldName), intStart);
                        }
                    }

                    // A term starting with '{' becomes a field name once every brace is removed;
                    // {ID} reads field ID.
                    if (part.IndexOf("{") + 1 == 1)
                    {
                        part = part.Replace("{", "");
                        part = part.Replace("}", "");
                        part = SfReadOracleDataReaderValue(reader, part);
                    }

                    // A term starting with '"' has every double quote removed. A term matching
                    // none of the forms, such as a bare word, is appended as written.
                    if (part.IndexOf("\"") + 1 == 1)
                    {
                        part = part.Replace("\"", "");
                    }

                    resolvedPath = resolvedPath + part;

                }
                result = resolvedPath;
            }
            catch (Exception ex)
            {
                // The error is logged either way. Returning "" lets ExecSingleIdts go on without a
                // file path.
                ErrorProcessor.sfWriteErrorLog(ex, "");
                // Records without a file are to be ignored: one whose profile fails is not imported.
                if (blnIgnorePureXml) throw;
            }

            return result;
        }

        /// <summary>
        /// Resolves the profile to a URL, downloads its text, and takes the text from a '&gt;' to
        /// the last '&lt;' on the same line as a local path, so "&lt;p&gt;d:/f/7.mlf&lt;/p&gt;"
        /// gives "d:/f/7.mlf". The path is returned only when a file exists there, otherwise "". An
        /// empty URL from the resolver makes new Uri throw, which ends in the catch.
        /// </summary>
        public string ExecResolverWebPathProfile(ref OracleDataReader reader, string formattedProfile, string odlValue, string newValue)
        {

            string result = "";

            try
            {
                string webUrl = ExecResolverFormattedProfile(ref reader, formattedProfile);

                System.Net.WebClient webClient = new System.Net.WebClient();

                string content = webClient.DownloadString(new Uri(webUrl));

                content = System.Text.RegularExpressions.Regex.Match(content, @"(?<=\>).*(?=\<)").Value;

                if (File.Exists(content))
                {
                    result = content;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        public event beginIndexEventEventHandler beginIndexEvent
        {
            add { beginIndexEventEvent += value; }
            remove { beginIndexEventEvent -= value; }
        }

        public event updateIndexEventEventHandler updateIndexEvent
        {
            add { updateIndexEventEvent += value; }
            remove { updateIndexEventEvent -= value; }
        }

        public event endIndexEventEventHandler endIndexEvent
        {
            add { endIndexEventEvent += value; }
            remove { endIndexEventEvent -= value; }
        }

        /// <summary>
        /// Indexes the source rows that come after lastIndexInfo into the lingoTable index, raising
        /// begin, update and end events along the way.
        /// </summary>
        public void ExecIndexData()
        {
            try
            {
                if (beginIndexEventEvent != null)
                {
                    beginIndexEventEvent();
                }

                // When the connection test fails, only an end event with a failure message is
                // raised.
                if (this.ValidConnection() == "")
                {
                    DistributedFramework.IComputeUnit lingDisp = this.lingoServer.GetDistributedServer();
                    // One record is indexed at a time, with every field of the index table.
                    DistributedFramework.Records lingRs = new DistributedFramework.Records();
                    string[] fieldNames = new string[this.lingoTable.Fields.Count];
                    Dictionary<string, int> vFieldDictionary = new Dictionary<string, int>();
                    // vFieldDictionary maps each index field name to its column position. A
                    // duplicate field name makes Add throw and ends the run in the catch.
                    for (int i = 0; i <= this.lingoTable.Fields.Count - 1; i++)
                    {
                        fieldNames[i] = this.lingoTable.Fields[i].Name;
                        vFieldDictionary.Add(this.lingoTable.Fields[i].Name, i);
                    }
                    lingRs.FieldNames = fieldNames;
                    // A single reusable row of values; ExecIndexSingleData refills it for every
                    // record.
                    lingRs.Values = new string[][] { new string[this.lingoTable.Fields.Count] };

                    string sql = "SELECT * FROM " + this.Source_RecordSet;
                    // Example: with table T, Source_IdField ID and a lastIndexInfo of ID>X, the
                    // query becomes SELECT * FROM T WHERE ID>X ORDER BY ID.
                    if (this.lastIndexInfo != "")
                    {
                        sql = sql + " WHERE " + this.lastIndexInfo;
                    }
                    // Read in ID order, so the last ID read is where the next run starts.
                    sql = sql + " ORDER BY " + this.Source_IdField;

                    int intSuccess = 0;
                    int intFailure = 0;
                    int intErrorCount = 0;
                    OracleConnection connection = new OracleConnection(this.Source_ConnectionString);
                    connection.Open();
                    OracleDataReader reader = new OracleCommand(sql, connection).ExecuteReader();
                    // intErrorCount counts consecutive failures and resets on each success, and
                    // the loop stops once it reaches 10. Nine failures followed by a success start
                    // the count again from 0. After such a stop the summary end event below is
                    // still raised, so subscribers get two end events.
                    while (intErrorCount < 10 && reader.Read())
                    {
                        string reportInfo = ExecIndexSingleData(lingDisp, lingRs, reader, vFieldDictionary, this.lingoTable.Name);
                        if (reportInfo != "")
                        {
                            if (raiseErrorInfoEvent != null)
                            {
                                raiseErrorInfoEvent(reportInfo);
                            }
                            intFailure = intFailure + 1;
                            intErrorCount = intErrorCount + 1;
                            if (intErrorCount == 10 && endIndexEventEvent != null)
                            {
                                endIndexEventEvent("检测到连续错误，索引操作被自动终止。", this.lastIndexInfo);
                            }
                        }
                        else
                        {
                            intSuccess = intSuccess + 1;
                            intErrorCount = 0;
                        }

                        if (updateIndexEventEvent != null)
                        {
                            updateIndexEventEvent(this.intTotal, intSuccess, intFailure);
                        }
                        // Updated after every row read, failed or not, so a later run skips the
                        // rows already tried.
                        this.lastIndexInfo = this.Source_IdField + ">" + StrHelper.sfGetSqlString(reader[this.Source_IdField].ToString());
                    }
                    reader.Close();
                    connection.Close();

                    // Compact runs on the index table after every finished read loop, including
                    // one stopped by errors.
                    lingDisp.Compact(this.lingoTable.Name);
                    if (endIndexEventEvent != null)
                    {
                        endIndexEventEvent("共索引数据" + this.intTotal + "条，成功" + intSuccess + "条，失败" + intFailure + "条。", this.lastIndexInfo);
                    }
                }
                else if (endIndexEventEvent != null)
                {
                    endIndexEventEvent("连接数据源失败，索引操作无法进行。", this.lastIndexInfo);
                }
            }
            catch (Exception ex)
            {
                // An exception raises both an error event and an end event. lastIndexInfo keeps
                // the last row reached, so a new call resumes there.
                if (raiseErrorInfoEvent != null)
                {
                    raiseErrorInfoEvent(ex.Message);
                }
                if (endIndexEventEvent != null)
                {
                    endIndexEventEvent("执行异常，错误描述：" + ex.Message, this.lastIndexInfo);
                }
            }
        }

        /// <summary>
        /// Indexes one record; source fields with the same virtual field are joined by spaces.
        /// Returns "" on success, otherwise the error message.
        /// </summary>
        private string ExecIndexSingleData(DistributedFramework.IComputeUnit dispatcher, DistributedFramework.Records lingRs, OracleDataReader reader, Dictionary<string, int> vFieldDictionary, string vTableName)
        {
            string result = "";
            try
            {
                // Columns 1 and up are cleared because lingRs is shared across records; column 0
                // always carries pID.
                for (int i = 1; i <= lingRs.Values[0].Length - 1; i++)
                {
                    lingRs.Values[0][i] = "";
                }
                lingRs.Values[0][0] = this.pID.ToString();
                // Only entries with a non-blank VirtualField are indexed. Each value is trimmed
                // and has '&' and '#' removed, so "a&b" and "c" on the same virtual field give "ab
                // c".
                foreach (KeyValuePair<string, LingoFieldInfo> fieldKeyValue in this.fieldDictionary)
                {
                    if (fieldKeyValue.Value.VirtualField.Trim() != "")
                    {
                        // A VirtualField that is not a field of the index table throws
                        // KeyNotFoundException, which becomes this record's error message.
                        int icolIndex = vFieldDictionary[fieldKeyValue.Value.VirtualField];
                        string value = System.Text.RegularExpressions.Regex.Replace(StrHelper.sfGetFieldValue(reader, fieldKeyValue.Key).Trim(), "[&#]", "");
                        lingRs.Values[0][icolIndex] = lingRs.Values[0][icolIndex] == "" ? value : lingRs.Values[0][icolIndex] + " " + value;
                    }
                }
                dispatcher.Index(vTableName, lingRs);
            }
            catch (Exception ex)
            {
                // Errors are returned rather than logged, so ExecIndexData decides how to report
                // them.
                result = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Counts the source rows matching the given condition, or all rows when the condition is
        /// empty. The result is 0 both when there are no rows and when the connection or query
        /// fails; failures are logged.
        /// </summary>
        public int ExecCalcUnIndex(string lastIndexInfo)
        {
            try
            {
                if (this.ValidConnection() == "")
                {
                    string sql = "SELECT COUNT(*) FROM " + this.Source_RecordSet;
                    if (lastIndexInfo != "")
                    {
                        sql = sql + " WHERE " + lastIndexInfo;
                    }
                    OracleConnection connection = new OracleConnection(this.Source_ConnectionString);
                    connection.Open();
                    int intCount = Convert.ToInt32(new OracleCommand(sql, connection).ExecuteScalar());
                    connection.Close();
                    return intCount;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return 0;
            }
        }
    }
}
