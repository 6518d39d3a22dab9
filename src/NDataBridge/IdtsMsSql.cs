/*
 * Links a data-exchange job to a SQL Server source. It checks the connection and lists databases,
 * tables and columns, then previews rows and copies each source record into the target
 * MDLS_Literature_Metadata and MDLS_Literature_File tables. It also feeds records to a distributed
 * full-text index. Settings come in through the constructor, which copies them from another
 * DataBridge, while the index job reads extra public fields that callers must set first. Almost
 * every method first calls ValidConnection, which rebuilds and stores Source_ConnectionString, and
 * then queries through SqlHelper with it. Progress and errors leave only through events, and
 * caught exceptions are logged through ErrorProcessor rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Data.SqlClient;
using CalvaZa.Common;
using CalvaZa.Lingo;
using DistributedFramework;

namespace CalvaZa.NDataBridge
{
    /// <summary>
    /// Holds two jobs, the import (ExecIDts) and the index run (ExecIndexData). Both share the
    /// source settings and the raiseErrorInfo event, but each has its own progress events.
    /// </summary>
    public class IdtsMsSql : DataBridge
    {
		/// <summary>
		/// Each member pairs a column type name with a numeric code. GetFieldInfo compares
		/// syscolumns.xtype with the same codes written in decimal, e.g. "127" is i_bigint (0x7f).
		/// </summary>
		public enum SqlDataType
		{
			i_bigint = 0x7f,
			i_binary = 0xad,
			i_bit = 0x68,
			i_char = 0xaf,
			i_datetime = 0x3d,
			i_decimal = 106,
			i_float = 0x3e,
			i_image = 0x22,
			i_int = 0x38,
			i_money = 60,
			i_nchar = 0xef,
			i_ntext = 0x63,
			i_numeric = 0x6c,
			i_nvarchar = 0xe7,
			i_real = 0x3b,
			i_smalldatetime = 0x3a,
			i_smallint = 0x34,
			i_smallmoney = 0x7a,
			i_sql_variant = 0x62,
			/// <summary>
			/// i_sysname has the same value as i_nvarchar, so the two names are interchangeable as
			/// values and the code 231 cannot be turned back into just one of them.
			/// </summary>
			i_sysname = 0xe7,
			i_text = 0x23,
			i_timestamp = 0xbd,
			i_tinyint = 0x30,
			i_uniqueidentifier = 0x24,
			i_varbinary = 0xa5,
			i_varchar = 0xa7
		}

        /// <summary>
        /// Backing delegate for raiseErrorInfo. It stays null until a handler is added, which is
        /// why every raise site checks it first.
        /// </summary>
        private raiseErrorInfoEventHandler raiseErrorInfoEvent;

        public event raiseErrorInfoEventHandler raiseErrorInfo
        {
            add { raiseErrorInfoEvent += value; }
            remove { raiseErrorInfoEvent -= value; }
        }

        public delegate void raiseErrorInfoEventHandler(string strErrorInfo);

        /// <summary>
        /// Backing delegate for finishTransOne. ExecIDts raises it once per titled record with the
        /// precomputed total, the running counts and the title.
        /// </summary>
        private finishTransOneEventHandler finishTransOneEvent;

        public event finishTransOneEventHandler finishTransOne
        {
            add { finishTransOneEvent += value; }
            remove { finishTransOneEvent -= value; }
        }

        public delegate void finishTransOneEventHandler(int intTotal, int intSuccess, int intFailure, string strRecTitle);

        /// <summary>
        /// Backing delegate for finishTransAll. It is raised once at the end of ExecIDts with
        /// either the summary counts or the abort text.
        /// </summary>
        private finishTransAllEventHandler finishTransAllEvent;

        public event finishTransAllEventHandler finishTransAll
        {
            add { finishTransAllEvent += value; }
            remove { finishTransAllEvent -= value; }
        }

        public delegate void finishTransAllEventHandler(string reportInfo);




        /// <summary>
        /// Copies the connection, query, file-fetch, duplicate-check and field-mapping settings
        /// from a bridge that is already set up, then fixes Source_DataType to DT_MDLSQLSERVER.
        /// FieldMapping is assigned by reference, so both bridges share one DataTable. The
        /// index-job fields (lingoServer, lingoTable, pID, fieldDictionary, intTotal,
        /// lastIndexInfo) are not copied.
        /// </summary>
        public IdtsMsSql(DataBridge objIdts)
        {
            this.Source_DataType = ExchangeDataType.DT_MDLSQLSERVER;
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

            this.FieldMapping = objIdts.FieldMapping;

        }


        /// <summary>
        /// 验证与数据源是否可以连通
        /// </summary>
        /// <returns>错误信息，成功返回空串</returns>
        public override string ValidConnection()
        {
            // An empty string means success; on failure this holds the exception message, so
            // callers test for "" rather than null.
            string result = "";

            try
            {
                // The string is rebuilt every time from the separate host, login and database
                // settings, so any earlier Source_ConnectionString plays no part here.
                string connectionString = "Data Source=" + Source_HostDsnService + ";";
                if (Source_IntegratedSecurity)
                {
                    connectionString += "Integrated Security=SSPI;";
                }
                else
                {
                    connectionString += "User ID=" + Source_Account + ";";

                    // A blank password is left out of the string entirely rather than sent as an
                    // empty value.
                    if (Source_Password != "")
                    {
                        connectionString += "Password=" + Source_Password + ";";
                    }
                }
                if (Source_Database != "")
                {
                    connectionString += "Initial Catalog=" + Source_Database + ";";
                }
                else
                {
                    // With no database chosen the login lands in master, which lets
                    // GetDatabaseList run before any database is picked.
                    connectionString += "Initial Catalog=master;"; 
                }
                connectionString += "Connect Timeout=0;"; 

                System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString);
                connection.Open();
                // Only a string that actually opened is saved. Every later SqlHelper call in this
                // class uses this stored value, so ValidConnection has to run before them.
                this.Source_ConnectionString = connectionString;
                connection.Close();

            }
            catch (Exception ex)
            {
                result = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex);
            }

            return result;
        }

        /// <summary>
        /// 获取当前数据源中的数据库列表
        /// </summary>
        public override Microsoft.VisualBasic.Collection GetDatabaseList()
        {
            // Stays null when the connection fails or the query throws; an empty Collection means
            // the server answered but listed nothing.
            Microsoft.VisualBasic.Collection result = null;
            try
            {
                if (this.ValidConnection() == "")
                {
                    string sql;
                    // Database ids 1 to 4 belong to SQL Server's built-in databases, so the filter
                    // keeps only user databases.
                    sql = "SELECT * FROM master.dbo.sysdatabases WHERE dbid>4";
                    System.Data.SqlClient.SqlDataReader reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);
                    Microsoft.VisualBasic.Collection list = new Microsoft.VisualBasic.Collection();
                    while (reader.Read())
                    {
                        list.Add(reader["name"]);
                    }
                    reader.Close();
                    result = list;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }

        /// <summary>
        /// 获取当前数据源中的数据表/视图列表
        /// </summary>
        public override Microsoft.VisualBasic.Collection GetRecordSetList()
        {
            Microsoft.VisualBasic.Collection result = null;
            try
            {
                if (this.ValidConnection() == "")
                {
                    string sql;
                    // sysobjects is read in the database named by Initial Catalog; xtype U and V
                    // pick user tables and views, sorted by name.
                    sql = "SELECT * FROM sysobjects where (xtype='U' OR xtype='V') ORDER BY [name]";
                    System.Data.SqlClient.SqlDataReader reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);
                    Microsoft.VisualBasic.Collection list = new Microsoft.VisualBasic.Collection();
                    while (reader.Read())
                    {
                        list.Add(reader["name"]);
                    }
                    reader.Close();
                    result = list;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;

        }

        /// <summary>
        /// 获取当前数据表/视图或SQL结果集的字段列表
        /// </summary>
        public override Microsoft.VisualBasic.Collection GetFieldList()
        {
            Microsoft.VisualBasic.Collection result = null;
            try
            {
                if (this.ValidConnection() == "")
                {
                    string sql;
                    // A blank query expression means the whole table; the brackets let names with
                    // spaces through.
                    if (Source_QueryExp == "")
                    {
                        sql = "SELECT * FROM [" + this.Source_RecordSet.Replace("'", "''") + "]";
                    }
                    else
                    {
                        sql = Source_QueryExp;
                    }
                    //--条件加在GROUP BY或ORDER BY子句之前，没有则加在末尾
                    int intClause = System.Text.RegularExpressions.Regex.Match(sql, @"\s(group|order)\s+by\s|$", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Index;
                    // An existing filter, found only as lower-cased " where " with spaces on both
                    // sides, gets an extra AND term, so the original condition is kept.
                    if (sql.ToLower().IndexOf(" where ") > 0)
                    {
                        sql = sql.Insert(intClause, " AND 1<>1");
                    }
                    else
                    {
                        // 1<>1 is never true, so the server returns no rows but still describes
                        // the columns, which is all the loop below needs.
                        sql = sql.Insert(intClause, " WHERE 1<>1");
                    }
                    System.Data.SqlClient.SqlDataReader reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);
                    Microsoft.VisualBasic.Collection list = new Microsoft.VisualBasic.Collection();
                    // FieldCount and GetName come from the result schema, so names come back in
                    // select-list order even though no row was read.
                    for (int i = 0; i <= reader.FieldCount - 1; i++)
                    {
                        list.Add(reader.GetName(i));
                    }
                    reader.Close();
                    result = list;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }


        /// <summary>
        /// 获取指定字段的属性信息
        /// </summary>
        public override LingoFieldInfo GetFieldInfo(string fldName)
        {
            // Null when the connection fails or any query throws. Otherwise the type and length
            // stay at their defaults if no matching column row was found.
            LingoFieldInfo result = null;
            try
            {
                string sql;

                LingoFieldInfo fieldInfo = new LingoFieldInfo();

                if (this.ValidConnection() == "")
                {
                    System.Data.SqlClient.SqlDataReader reader = null;
                    // Finds the column by name inside the object named Source_RecordSet. Both
                    // names pass through StrHelper.sfGetSqlString before going into the text.
                    sql = "SELECT * FROM syscolumns WHERE [name]= " + StrHelper.sfGetSqlString(fldName) + " AND id=(SELECT id FROM sysobjects WHERE [name]=" + StrHelper.sfGetSqlString(this.Source_RecordSet) + ")";
                    reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);

                    if (reader.Read())
                    {
                        // This first list maps to UT_NUMERIC. It holds the decimal forms of the
                        // bigint, decimal, float, int, money, numeric, real, smallint, smallmoney,
                        // tinyint and uniqueidentifier codes, e.g. "36" is 0x24.
                        if ((reader["xtype"].ToString() == "127") || (reader["xtype"].ToString() == "106") || (reader["xtype"].ToString() == "62") || (reader["xtype"].ToString() == "56") || (reader["xtype"].ToString() == "60") || (reader["xtype"].ToString() == "108") || (reader["xtype"].ToString() == "59") || (reader["xtype"].ToString() == "52") || (reader["xtype"].ToString() == "122") || (reader["xtype"].ToString() == "48") || (reader["xtype"].ToString() == "36"))
                        {
                            fieldInfo.UniDataType = Lingo.UNIFIELDTYPE.UT_NUMERIC;
                        }
                        else if ((reader["xtype"].ToString() == "175") || (reader["xtype"].ToString() == "239") || (reader["xtype"].ToString() == "99") || (reader["xtype"].ToString() == "231") || (reader["xtype"].ToString() == "35") || (reader["xtype"].ToString() == "167"))
                        {
                            // Reached for 175, 239, 99, 231, 35 and 167, i.e. char, nchar, ntext,
                            // nvarchar, text and varchar; 231 also covers i_sysname.
                            fieldInfo.UniDataType = Lingo.UNIFIELDTYPE.UT_TEXT;
                        }
                        else if ((reader["xtype"].ToString() == "104"))
                        {
                            // Only code 104 (i_bit, 0x68) maps to boolean.
                            fieldInfo.UniDataType = Lingo.UNIFIELDTYPE.UT_BOOLEAN;
                        }
                        else if ((reader["xtype"].ToString() == "61") || (reader["xtype"].ToString() == "58"))
                        {
                            // 61 and 58 are i_datetime (0x3d) and i_smalldatetime (0x3a).
                            fieldInfo.UniDataType = Lingo.UNIFIELDTYPE.UT_DATETIME;
                        }
                        else
                        {
                            // Any other code, such as binary, image, timestamp or sql_variant,
                            // falls to UT_OTHER.
                            fieldInfo.UniDataType = Lingo.UNIFIELDTYPE.UT_OTHER;
                        }

                        // The boxed value is unboxed straight to short, so it must arrive as a
                        // smallint. Any other type throws, and the whole method returns null.
                        fieldInfo.Length = (short)reader["length"];


                    }
                    // A separate connection opens only to read ServerVersion, which chooses
                    // between the catalog-view queries and the older system-table queries below.
                    System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(this.Source_ConnectionString);
                    connection.Open();
                    string strVersion = connection.ServerVersion;
                    connection.Close();

                    // The branch depends only on whether the reported version string begins with
                    // "90"; any other string takes the sysindexkeys path.
                    if (strVersion.StartsWith("90"))
                    {
                        // A hit in sys.index_columns means the column belongs to some index,
                        // whatever the index kind.
                        sql = "select * from sys.index_columns WHERE object_id=object_id(" + StrHelper.sfGetSqlString(this.Source_RecordSet) + ") and column_id=(select column_id from sys.columns WHERE object_id=object_id(" + StrHelper.sfGetSqlString(this.Source_RecordSet) + ") AND name=" + StrHelper.sfGetSqlString(fldName) + ")";
                        reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);

                        if (reader.Read())
                        {
                            fieldInfo.UniIndexType = Lingo.UNIINDEXTYPE.UX_NORMAL;
                        }
                        else
                        {
                            fieldInfo.UniIndexType = Lingo.UNIINDEXTYPE.UX_NO;
                        }
                        reader.Close();

                        sql = "select * from sys.fulltext_index_columns WHERE object_id=object_id(" + StrHelper.sfGetSqlString(this.Source_RecordSet) + ") and column_id=(select column_id from sys.columns WHERE object_id=object_id(" + StrHelper.sfGetSqlString(this.Source_RecordSet) + ") AND name=" + StrHelper.sfGetSqlString(fldName) + ")";
                        reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);

                        // Full-text membership builds on the earlier result. Normal plus full-text
                        // becomes UX_NORMALFULLTEXT, full-text alone becomes UX_FULLTEXT, and no
                        // row leaves the value unchanged.
                        if (reader.Read())
                        {
                            if (fieldInfo.UniIndexType == Lingo.UNIINDEXTYPE.UX_NORMAL)
                            {
                                fieldInfo.UniIndexType = Lingo.UNIINDEXTYPE.UX_NORMALFULLTEXT;
                            }
                            else
                            {
                                fieldInfo.UniIndexType = Lingo.UNIINDEXTYPE.UX_FULLTEXT;
                            }
                        }
                        reader.Close();

                    }
                    else
                    {
                        // The same index test against sysindexkeys and syscolumns, matching on
                        // colid.
                        sql = "SELECT * FROM sysindexkeys WHERE id=object_id(" + StrHelper.sfGetSqlString(this.Source_RecordSet) + ") AND colid=(SELECT colid FROM syscolumns WHERE id=object_id(" + StrHelper.sfGetSqlString(this.Source_RecordSet) + ") AND name=" + StrHelper.sfGetSqlString(fldName) + ")";
                        reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);

                        if (reader.Read())
                        {
                            fieldInfo.UniIndexType = Lingo.UNIINDEXTYPE.UX_NORMAL;
                        }
                        else
                        {
                            fieldInfo.UniIndexType = Lingo.UNIINDEXTYPE.UX_NO;
                        }
                        reader.Close();

                        // Any exception from sp_help_fulltext_columns is swallowed. The index type
                        // from the previous step stays and the method still returns its result.
                        try
                        {
                            sql = "sp_help_fulltext_columns " + StrHelper.sfGetSqlString(this.Source_RecordSet) + " , " + StrHelper.sfGetSqlString(fldName);
                            reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);

                            if (reader.Read())
                            {
                                if (fieldInfo.UniIndexType == Lingo.UNIINDEXTYPE.UX_NORMAL)
                                {
                                    fieldInfo.UniIndexType = Lingo.UNIINDEXTYPE.UX_NORMALFULLTEXT;
                                }
                                else
                                {
                                    fieldInfo.UniIndexType = Lingo.UNIINDEXTYPE.UX_FULLTEXT;
                                }
                            }
                            reader.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    result = fieldInfo;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }


        /// <summary>
        /// 测试使用SQL表达式可以检索到记录集
        /// </summary>
        /// <returns>返回-1表示无法连接数据源，返回0表示语法错误（没有记录返回），返回1表示SQL正确</returns>
        public override int ValidSqlExp()
        {
            // Stays -1 whenever the connection check fails or the query throws, so a query with a
            // syntax error also gives -1. 0 means it ran with no row, 1 means at least one row.
            int result = -1;
            try
            {
                if (this.ValidConnection() == "")
                {
                    // The expression runs exactly as given, with no row limit, and only the first
                    // row is read.
                    string sql = Source_QueryExp;
                    System.Data.SqlClient.SqlDataReader reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);
                    if (reader.Read())
                    {
                        result = 1;
                    }
                    else
                    {
                        result = 0;
                    }
                    reader.Close();

                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }


        /// <summary>
        /// 浏览源数据列表100条
        /// </summary>
        public override System.Data.DataTable ExecPreview()
        {
            // Null when the connection fails or the query throws. The inner catch logs the error
            // and still reaches connection.Close.
            System.Data.DataTable result = null;
            try
            {
                if (this.ValidConnection() == "")
                {
                    System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(this.Source_ConnectionString);
                    connection.Open();
                    if (Source_Database != "")
                    {
                        connection.ChangeDatabase(Source_Database);
                    }
                    try
                    {
                        string sql;
                        if (Source_QueryExp == "")
                        {
                            // Only the table path is capped at 100 rows; a custom Source_QueryExp
                            // is filled in full.
                            sql = "SELECT TOP 100 * FROM [" + this.Source_RecordSet.Replace("'", "''") + "]";
                        }
                        else
                        {
                            sql = Source_QueryExp;
                        }
                        System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter(sql, connection);
                        System.Data.DataTable table = new System.Data.DataTable();
                        adapter.Fill(table);
                        result = table;
                    }
                    catch (Exception ex)
                    {
                        ErrorProcessor.sfWriteErrorLog(ex);
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }


        /// <summary>
        /// 执行数据移植
        /// </summary>
        public void ExecIDts()
        {
            try
            {
                // A DataView over FieldMapping lets each target field be looked up with RowFilter
                // instead of looping over the mapping rows.
                DataView mappingView = new DataView(FieldMapping);
                string sql;
                // Collects target fields whose structure row has DataType 2 and a Lang that is
                // blank or 汉语. These fields get multi-value handling during import.
                sql = "SELECT Field FROM [" + Target_DatabaseCode.Replace("'", "''") + "].[dbo].[MDLS_Database_Structure] WHERE DataType=2 AND (Lang='' OR Lang='汉语')";
                System.Data.SqlClient.SqlDataReader structureReader = SqlHelper.ExecuteReader(this.Target_ConnectionString, System.Data.CommandType.Text, sql);
                // Source names of those fields are joined with #, e.g. "#Author#Keyword#".
                // ExecSingleIdts then tests membership with IndexOf("#Keyword#"), and the
                // surrounding # signs keep "Key" from matching inside "Keyword".
                string multivalueFields = "#";
                while (structureReader.Read())
                {
                    // Only the first mapping row for a target field is used; structure fields with
                    // no mapping are skipped.
                    mappingView.RowFilter = "TargetField=" + StrHelper.sfGetSqlString(structureReader[0].ToString());
                    if (mappingView.Count > 0)
                    {
                        multivalueFields += mappingView[0]["SourceField"] + "#";
                    }
                }
                structureReader.Close();

                int intSuccess = 0;
                int intFailure = 0;
                int recordCount = 0;

                // Called to refresh Source_ConnectionString before the source query; the returned
                // error text is not checked.
                this.ValidConnection();
                if (Source_QueryExp == "")
                {
                    sql = "SELECT * FROM " + Source_RecordSet;
                }
                else
                {
                    sql = Source_QueryExp;
                }

                //--计算数据集的数量
                System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(this.Source_ConnectionString);
                // The query runs twice on this connection. First it fills a DataTable just to
                // count rows for progress, then it streams through a reader for the actual import.
                connection.Open();
                System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter(sql, connection);
                System.Data.DataTable table = new System.Data.DataTable();
                adapter.Fill(table);
                recordCount = table.Rows.Count;
                table.Dispose();

                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql, connection);
                command.CommandText = sql;
                System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                // The source reader stays open while ExecSingleIdts opens its own target
                // connection for each row.
                while (reader.Read())
                {
                    // A blank or NULL title counts as a failure without touching the target, and
                    // no finishTransOne is raised for it. The number in the message is the success
                    // count plus the failure count after the increment, so the third processed
                    // record reports 3.
                    if (SfReadSqlDataReaderValue(reader, this.Source_TitleField) == "")
                    {
                        intFailure += 1;
                        if (raiseErrorInfoEvent != null)
                            raiseErrorInfoEvent("第" + (intSuccess + intFailure).ToString() + "条记录没有标题，程序拒绝导入！");
                    }
                    else
                    {
                        // "" means the record and any file row were committed. Any other text is
                        // the rollback reason, reported under the title in 『』 brackets.
                        string reportInfo = this.ExecSingleIdts(ref reader, multivalueFields);
                        if (reportInfo == "")
                        {
                            intSuccess += 1;
                        }
                        else
                        {
                            intFailure += 1;
                            if (raiseErrorInfoEvent != null)
                                raiseErrorInfoEvent("\u300e" + SfReadSqlDataReaderValue(reader, this.Source_TitleField) + "\u300f\r\n" + reportInfo);
                        }
                        // Raised after every titled record, success or failure. Its counts also
                        // include earlier records that had no title.
                        if (this.finishTransOneEvent != null)
                            finishTransOneEvent(recordCount, intSuccess, intFailure, SfReadSqlDataReaderValue(reader, this.Source_TitleField));

                    }
                }
                reader.Close();
                connection.Close();
                // The total in the summary is success plus failure; details are left to the log.
                if (this.finishTransAllEvent != null)
                    finishTransAllEvent("本次操作共处理记录" + (intSuccess + intFailure).ToString() + "条，其中成功" + intSuccess + "条，失败" + intFailure + "条，详细错误信息请查看执行日志。");

            }
            catch (Exception ex)
            {
                // Any exception outside the per-record call, such as a failing count query, ends
                // the whole run. The stack trace and message go to raiseErrorInfo, and
                // finishTransAll gets the abort text instead of the summary.
                if (raiseErrorInfoEvent != null)
                    raiseErrorInfoEvent(ex.StackTrace + "\r\n" + ex.Message);
                if (finishTransAllEvent != null)
                    finishTransAllEvent("本次操作被异常中止，详细错误信息请查看执行日志。");
                ErrorProcessor.sfWriteErrorLog(ex);
            }

        }

        /// <summary>
        /// 执行单记录的转换
        /// </summary>
        private string ExecSingleIdts(ref System.Data.SqlClient.SqlDataReader reader, string multivalueFields)
        {
            // Returns "" on commit and the exception message on rollback. Each call opens, uses
            // and closes its own target connection and transaction, so one bad record cannot undo
            // others.
            string result = "";
            System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(this.Target_ConnectionString);
            connection.Open();
            connection.ChangeDatabase(this.Target_DatabaseCode);

            System.Data.SqlClient.SqlCommand command = connection.CreateCommand();
            System.Data.SqlClient.SqlTransaction transaction;
            // Start a local transaction
            transaction = connection.BeginTransaction("SampleTransaction");
            // The command must carry the transaction itself; SqlClient rejects commands on a
            // connection with a pending local transaction unless Transaction is set.
            command.Connection = connection;
            command.Transaction = transaction;
            // Allows each statement up to 600 seconds, including the update that writes file
            // bytes.
            command.CommandTimeout = 600;

            int intTime2CreateMetaNode = 0;
            int intTime2UpdateMetaNode = 0;
            int intTime2CreateFileNode = 0;
            int intTime2Trans = 0;

            DateTime dtmStart = DateTime.Now;
            try
            {
                // A placeholder row with an empty title is inserted first to get its identity; the
                // real values are written later through an adapter. Only Target_TitleField is
                // named, so all other columns take their database defaults.
                string sql = "INSERT INTO MDLS_Literature_Metadata(" + this.Target_TitleField.Replace("'", "''") + ") VALUES(''); SELECT CAST(@@IDENTITY AS int)";
                command.CommandText = sql;
                System.Data.SqlClient.SqlDataReader identityReader = command.ExecuteReader();
                identityReader.Read();
                // The SELECT casts @@IDENTITY to int, so the boxed value unboxes as Int32.
                int intMetaSysID = (int)identityReader[0];
                identityReader.Close();

                System.Data.DataTable table = new System.Data.DataTable();
                // Reloading the new row by SYSID gives a one-row DataTable that the
                // SqlCommandBuilder can turn into an UPDATE when adapter.Update runs.
                command.CommandText = "SELECT * FROM [MDLS_Literature_Metadata] WHERE SYSID=" + intMetaSysID;
                System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter(command);
                System.Data.SqlClient.SqlCommandBuilder commandBuilder = new System.Data.SqlClient.SqlCommandBuilder(adapter);
                adapter.Fill(table);
                System.Data.DataRow row = table.Rows[0];

                // Multi-value text is split on ordinary spaces only.
                char[] separator = { ' ' };
                // Every mapping row is applied. A failure on one field, such as a source column
                // missing from the reader or a target column missing from the row, is logged and
                // the remaining fields are still written.
                foreach (System.Data.DataRow mappingRow in this.FieldMapping.Rows)
                {
                    try
                    {
                        string fieldValue = SfReadSqlDataReaderValue(reader, mappingRow["SourceField"].ToString());
                        // Literal "#xD;" and "#xA;" markers become CR and LF, and NUL characters
                        // are dropped.
                        fieldValue = fieldValue.Replace("#xD;", "\r");
                        fieldValue = fieldValue.Replace("#xA;", "\n");
                        fieldValue = fieldValue.Replace("\0", "");
                        // Multi-valued fields become semicolon lists. Slashes and ideographic
                        // spaces turn into spaces, and full-width semicolons, full-width and ASCII
                        // commas and the 、 mark turn into ";".
                        if (multivalueFields.IndexOf("#" + mappingRow["SourceField"] + "#") >= 0)
                        {
                            // 如果是多值字段，且空格作为分隔符，则替换为分号作为分隔符  
                            fieldValue = fieldValue.Replace("/", " ");
                            fieldValue = fieldValue.Replace("\u3000", " ");
                            fieldValue = fieldValue.Replace("；", ";");
                            fieldValue = fieldValue.Replace("，", ";");
                            fieldValue = fieldValue.Replace(",", ";");
                            fieldValue = fieldValue.Replace("、", ";");
                            // The value is split only when the trimmed text has an inner space and
                            // no semicolon. So "alpha beta/gamma" becomes "alpha;beta;gamma",
                            // while "a，b c" becomes "a;b c" and stays as is.
                            if (fieldValue.Trim().IndexOf(" ") > 0 && fieldValue.IndexOf(";") < 0)
                            {
                                string[] keywords = fieldValue.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                                fieldValue = "";
                                foreach (string word in keywords)
                                {
                                    // Rejoins the words with ";"; RemoveEmptyEntries drops the
                                    // gaps left by repeated spaces.
                                    fieldValue = fieldValue == "" ? word : fieldValue + ";" + word;
                                }
                            }
                        }
                        // A value the target column cannot take throws here and is caught per
                        // field, so that single column keeps its previous value.
                        row[(string)mappingRow["targetField"]] = fieldValue;
                    }
                    catch (Exception ex)
                    {
                        ErrorProcessor.sfWriteErrorLog(ex);
                    }
                }

                // The level defaults to 0 and stays 0 when no security field is configured or
                // reading it throws.
                int intSecurityLevel = 0;
                if (this.Source_SecurityField != "")
                {
                    try
                    {
                        string strMJ = reader[this.Source_SecurityField].ToString();
                        intSecurityLevel = this.sfExecGetSecurityLevel(strMJ);
                    }
                    catch (Exception ex)
                    {
                        ErrorProcessor.sfWriteErrorLog(ex);
                    }
                }
                // Written on every record, so a blank security field still stores level 0.
                row["SYS_Security_Level"] = intSecurityLevel;


                if (this.blnSetRec2Audited)
                {
                    // Without blnSetRec2Audited this column keeps the value loaded from the
                    // placeholder row.
                    row["SYS_Check_State"] = 2;

                }
                //--写入属性表修改
                adapter.Update(table);
                intTime2CreateMetaNode = (int)DateTime.Now.Subtract(dtmStart).TotalSeconds;
                // SYS_MetaID is never assigned here, so it holds what the database stored when the
                // placeholder row was inserted.
                int intMetaID = (int)table.Rows[0]["SYSID"];
                string strMetaGUID = (string)table.Rows[0]["SYS_MetaID"];

                string strFilePath = "";
                // A file path is resolved only for fetch modes 1 to 4. For any other mode
                // strFilePath stays "" and only the metadata row is committed.
                if (this.Source_DataType != ExchangeDataType.DT_XML && this.Source_objFile_FetchMode >= 1 && this.Source_objFile_FetchMode <= 4)
                {
                    strFilePath = ExecResolverFormattedProfile(ref reader, this.Source_objFileProfile);
                }
                intTime2UpdateMetaNode = (int)DateTime.Now.Subtract(dtmStart).TotalSeconds;

                // Modes 3 and 4 store a link to the file rather than its bytes. The other branch
                // reads the file and stores its content.
                if (this.Source_objFile_FetchMode == 4 || Source_objFile_FetchMode == 3)
                {
                    if (strFilePath != "")
                    {//--如果存在全文数据，开始导出文件
                        //--如果是从本地文件系统直接复制文件则检查文件存在性，如果是从字段中获取文件则不用检查是否存在
                        bool blnFileExist = true;
                        // Only mode 3 checks the path on disk; in mode 4 the path is stored
                        // without any existence check.
                        if (this.Source_objFile_FetchMode == 3)
                        {
                            blnFileExist = System.IO.File.Exists(strFilePath);
                        }
                        if (blnFileExist == true)
                        {
                            //--新结构，将MetaData和MetaFile联合起来
                            //--直接操作在MDLS_Literature_File表插入标记后更新数据。
                            int contentType = 1;
                            int fileSize = 0;
                            string fileFormat = "";
                            // Separators become / before splitting, so "D:\docs\a.b.pdf" gives the
                            // format "pdf" (case kept) and the name "a.b.pdf". A path with no dot
                            // gives the whole path as its format.
                            string fileName = strFilePath.Replace("\\", "/");
                            fileFormat = fileName.Substring(fileName.LastIndexOf(".") + 1);
                            fileName = fileName.Substring(fileName.LastIndexOf("/") + 1);

                            byte readOnline = 0;

                            table = new System.Data.DataTable();
                            // Like the metadata step, a file row is inserted with only MetaID to
                            // get its identity and then filled through an adapter. It uses the
                            // same command, so it joins the same transaction.
                            sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + intMetaSysID + "); SELECT CAST(@@IDENTITY AS int)";
                            command.CommandText = sql;
                            System.Data.SqlClient.SqlDataReader fileIdReader = command.ExecuteReader();
                            fileIdReader.Read();
                            int intFileSysID = (int)fileIdReader[0];
                            fileIdReader.Close();

                            command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + intFileSysID;
                            adapter.SelectCommand = command;
                            System.Data.SqlClient.SqlCommandBuilder fileCommandBuilder = new System.Data.SqlClient.SqlCommandBuilder(adapter);
                            adapter.Fill(table);
                            adapter = new System.Data.SqlClient.SqlDataAdapter(command);
                            commandBuilder = new System.Data.SqlClient.SqlCommandBuilder(adapter);
                            adapter.Fill(table);
                            // From here row refers to the file row, not the metadata row.
                            row = table.Rows[0];

                            row["MetaID"] = intMetaSysID;
                            row["Type"] = "T";
                            row["Format"] = fileFormat;
                            row["SYS_FileName"] = fileName;
                            // Link rows carry size 0 and an empty MD5 because the file is never
                            // read in this branch.
                            row["SYS_FileSize"] = fileSize;
                            row["SYS_MD5"] = "";
                            row["SYS_Content_Type"] = contentType;
                            row["SYS_FileLink"] = strFilePath.Replace("\\", "/");
                            row["SYS_ReadOnline"] = readOnline;
                            adapter.Update(table);

                        }
                        else
                        {
                            // A missing file fails the record only when blnIgnorePureXml is set.
                            // Err().Raise throws, so the catch rolls back the metadata row too;
                            // without the flag the metadata is committed with no file row.
                            if (this.blnIgnorePureXml == true)
                            {
                                Microsoft.VisualBasic.Information.Err().Raise(-2147220990, "忽略无对象文件的记录", "记录没有对象文件[" + strFilePath + "]，按用户设置被忽略");
                            }
                        }
                    }
                }
                else
                {
                    //--计算是否存在对象数据
                    if (strFilePath != "")
                    {//--如果存在全文数据，开始导出文件
                        if (this.Source_objFile_FetchMode == 4)
                        {//--获取远程文件
                            strFilePath = sfExecDownloadRemoteFile(strFilePath);
                        }
                        // Here the file must exist locally. Otherwise the same blnIgnorePureXml
                        // rule decides between a rollback and a commit without a file row.
                        if (System.IO.File.Exists(strFilePath))
                        {
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(strFilePath);
                            int fileSize = (int)(fileInfo.Length);
                            string fileName = fileInfo.Name;
                            string fileExtension = fileInfo.Extension;
                            string fileFormat;
                            if (fileExtension == "")
                            {
                                fileFormat = "";
                            }
                            else
                            {
                                // Stored upper-case without the dot, e.g. ".pdf" becomes "PDF",
                                // whereas the link branch keeps the original case.
                                fileFormat = fileExtension.Replace(".", "").ToUpper();
                            }

                            byte[] fileContent;
                            //--md5校验，加入重复性判断
                            System.IO.BinaryReader fileReader = new System.IO.BinaryReader(new System.IO.StreamReader(strFilePath).BaseStream);
                            // The whole file is read into memory, and the same bytes feed both the
                            // MD5 hash and SYS_FileContent.
                            fileContent = fileReader.ReadBytes((int)fileInfo.Length);
                            fileReader.Close();
                            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                            Byte[] hash = md5.ComputeHash(fileContent);
                            string md5Value = "";
                            // Each hash byte becomes two lower-case hex digits, with a single
                            // digit padded by 0. So 0x0a gives "0a" and 0xff gives "ff", and the
                            // 16-byte hash becomes 32 characters.
                            foreach (byte b in hash)
                            {
                                if (System.Convert.ToString(b, 16).Length == 1)
                                {
                                    md5Value = md5Value + "0" + Convert.ToString(Convert.ToInt32(b), 16).ToLower();
                                }
                                else
                                {
                                    md5Value += Convert.ToString(Convert.ToInt32(b), 16).ToLower();
                                }
                            }

                            // With MD5 checking on, an existing file row with the same hash raises
                            // an error that rolls back this record, metadata included. When
                            // blnCheckRepeatByFileName is also set, the existing row must have the
                            // same file name as well.
                            if (this.blnCheckRepeatByMD5)
                            {//--启用md5查重
                                if (this.blnCheckRepeatByFileName)
                                {//--同时增加检查文件名，可以允许md5相同但是文件名不同的记录入库（解决某些材料，译文里包含原文件）
                                    sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(md5Value) + " AND SYS_FileName=" + StrHelper.sfGetSqlString(fileName);
                                }
                                else
                                {
                                    sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(md5Value);
                                }
                                command.CommandText = sql;
                                System.Data.SqlClient.SqlDataReader duplicateReader = command.ExecuteReader();
                                bool blnDuplicate = duplicateReader.Read();
                                duplicateReader.Close();
                                if (blnDuplicate)
                                {
                                    Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "MD5查重", "MD5值(" + md5Value + ")相同的全文文件(" + strFilePath + ")已经存在");
                                }
                            }
                            //--设置是否在线阅读标记，目前MLF文件即为能够在线阅读
                            byte readOnline = 0;
                            // Only the mlf and nh formats, compared case-insensitively, are
                            // flagged for online reading.
                            if (fileFormat.ToLower() == "mlf" || fileFormat.ToLower() == "nh")
                            {
                                readOnline = 1;
                            }
                            else
                            {
                                readOnline = 0;
                            }
                            //--新结构，将MetaData和MetaFile联合起来
                            table = new System.Data.DataTable();
                            sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + intMetaSysID + "); SELECT CAST(@@IDENTITY AS int)";
                            command.CommandText = sql;
                            System.Data.SqlClient.SqlDataReader fileIdReader = command.ExecuteReader();
                            fileIdReader.Read();
                            int intFileSysID = (int)fileIdReader[0];
                            fileIdReader.Close();
                            command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + intFileSysID;
                            adapter.SelectCommand = command;
                            System.Data.SqlClient.SqlCommandBuilder fileCommandBuilder = new System.Data.SqlClient.SqlCommandBuilder(adapter);
                            adapter.Fill(table);
                            adapter = new System.Data.SqlClient.SqlDataAdapter(command);
                            commandBuilder = new System.Data.SqlClient.SqlCommandBuilder(adapter);
                            adapter.Fill(table);
                            row = table.Rows[0];

                            row["MetaID"] = intMetaSysID;
                            row["Type"] = "T";
                            row["Format"] = fileFormat;
                            row["SYS_FileName"] = fileName;
                            row["SYS_FileSize"] = fileSize;
                            row["SYS_MD5"] = md5Value;
                            row["SYS_ReadOnline"] = readOnline;
                            // The file bytes are stored in the row itself, next to the computed
                            // MD5.
                            row["SYS_FileContent"] = fileContent;
                            adapter.Update(table);
                        }
                        else
                        {
                            if (this.blnIgnorePureXml == true)
                            {
                                Microsoft.VisualBasic.Information.Err().Raise(-2147220990, "忽略无对象文件的记录", "记录没有对象文件[" + strFilePath + "]，按用户设置被忽略");
                            }
                        }
                    }
                }


                intTime2CreateFileNode = (int)DateTime.Now.Subtract(dtmStart).TotalSeconds;

                // Commits only after both rows are written. Any earlier exception, including the
                // raised duplicate and missing-file errors, undoes both inserts.
                transaction.Commit();
                intTime2Trans = (int)DateTime.Now.Subtract(dtmStart).TotalSeconds;
            }
            catch (Exception ex)
            {
                // Attempt to roll back the transaction
                transaction.Rollback();
                // This message becomes the failure text ExecIDts reports for the record.
                result = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            // The connection is closed on both paths, since the catch does not rethrow.
            connection.Close();
            return result;

        }

        /// <summary>
        /// 执行流得下载
        /// </summary>
        private string sfExecDownloadRemoteFile(string remoteFileName)
        {
            return "";
        }

        /// <summary>
        /// 将标准代码密级转换为整型数值
        /// </summary>
        private int sfExecGetSecurityLevel(string stringMJ)
        {
            int result = 0;
            // The input is lower-cased first, so "MM" and "mm" both give 2. Levels run from 0 to
            // 4, each accepting a Chinese label or a short Latin code. Blank or unknown text gives
            // 0.
            switch (stringMJ.ToLower())
            {
                case "":
                case "公开":
                case "gk":
                    result = 0;
                    break;
                case "内部":
                case "军内":
                case "nb":
                    result = 1;
                    break;
                case "秘密":
                case "mm":
                    result = 2;
                    break;
                case "机密":
                case "jm":
                    result = 3;
                    break;
                case "绝密":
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
        /// Returns "" for a database NULL and the value's ToString otherwise. GetOrdinal throws
        /// IndexOutOfRangeException for a column not in the result; ExecSingleIdts catches that per
        /// field.
        /// </summary>
        public string SfReadSqlDataReaderValue(System.Data.SqlClient.SqlDataReader reader, string strFieldName)
        {
            string result;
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
        /// 根据定义的格式配置获取文件路径
        /// </summary>
        public string ExecResolverFormattedProfile(ref System.Data.SqlClient.SqlDataReader reader, string formattedProfile)
        {
            // Builds a path by joining the +-separated parts of the profile, read from the current
            // reader row. Any parse or read failure gives "", except with blnIgnorePureXml set,
            // where the exception is rethrown so the caller's record rolls back.
            string result = "";
            try
            {
                // A full-width plus also works as a separator.
                formattedProfile = formattedProfile.Replace("＋", "+");
                // For example, "D:/files/"+{Code}+".pdf" with Code = 42 resolves to
                // D:/files/42.pdf.
                string[] parts = formattedProfile.Split('+');
                string part;
                string resolvedPath = "";
                string fieldName;

                for (int i = parts.GetLowerBound(0); i <= parts.GetUpperBound(0); i++)
                {
                    part = parts[i].Trim();
                    // An empty part, such as one from "a++b" or a trailing +, rejects the whole
                    // profile; Err().Raise throws into the catch.
                    if (part == "")
                    {
                        Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + formattedProfile);
                    }
                    //--提取字符串左侧的N位字符
                    if (part.IndexOf("left(") + 1 == 1)
                    {
                        // Reached only when the part begins with lower-case "left(". The field
                        // name sits between the first { and }, and N between the first comma and
                        // the first ). An empty name or N, or N below 1, raises an error. Example:
                        // left({Code},3) on "ABCDEFG" gives "ABC".
                        int startIndex = part.IndexOf("{");
                        int endIndex = part.IndexOf("}");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part);
                        }
                        fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);
                        startIndex = part.IndexOf(",");
                        endIndex = part.IndexOf(")");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part);
                        }
                        int intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
                        if (intLength <= 0)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "LEFT函数参数错误：" + intLength);
                        }
                        // An empty or NULL field value is an error, not an empty segment.
                        if (SfReadSqlDataReaderValue(reader, fieldName) == "")
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "字段值为空：" + fieldName);
                        }
                        part = Microsoft.VisualBasic.Strings.Left(SfReadSqlDataReaderValue(reader, fieldName), intLength);

                    }
                    //--提取字符串右侧的N位字符
                    if (part.IndexOf("right(") + 1 == 1)
                    {
                        // Same syntax for right({Field},N), which keeps the last N characters:
                        // right({Code},2) on "ABCDEFG" gives "FG".
                        int startIndex = part.IndexOf("{");
                        int endIndex = part.IndexOf("}");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part);
                        }
                        fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);
                        startIndex = part.IndexOf(",");
                        endIndex = part.IndexOf(")");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part);
                        }
                        int intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
                        if (intLength <= 0)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "RIGHT函数参数错误：" + intLength);
                        }
                        if (SfReadSqlDataReaderValue(reader, fieldName) == "")
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "字段值为空：" + fieldName);
                        }
                        part = Microsoft.VisualBasic.Strings.Right(SfReadSqlDataReaderValue(reader, fieldName), intLength);

                    }
                    //--提取字符串中间的N位字符
                    if (part.IndexOf("mid(") + 1 == 1)
                    {
                        // Handles mid({Field},Start,Length) and mid({Field},Start); Start is
                        // 1-based, as in Strings.Mid.
                        int startIndex = part.IndexOf("{");
                        int endIndex = part.IndexOf("}");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part);
                        }
                        fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);
                        if (SfReadSqlDataReaderValue(reader, fieldName) == "")
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "字段值为空：" + fieldName);
                        }

                        startIndex = part.LastIndexOf(",");
                        endIndex = part.LastIndexOf(")");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "格式错误：" + part);
                        }
                        // Two commas mean a length was given. For mid({Code},3,2) on "ABCDEFG",
                        // the text between the last comma and ) gives length 2 and the text
                        // between the two commas gives start 3, so the result is "CD".
                        if (startIndex > part.IndexOf(","))
                        {
                            int intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

                            startIndex = part.IndexOf(",");
                            endIndex = part.LastIndexOf(",");
                            int intStart = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

                            // Start must be at least 1 and the length must not be negative; a
                            // length of 0 is allowed and yields an empty segment.
                            if (intStart <= 0 || intLength < 0)
                            {
                                Microsoft.VisualBasic.Information.Err().Raise(-2147220991, "格式化字符串解析失败", "ID函数参数错误" + intLength);
                            }
                            part = Microsoft.VisualBasic.Strings.Mid(SfReadSqlDataReaderValue(reader, fieldName), intStart, intLength);
                        }
                        else
                        {
                            // With one comma the number is the start and the rest of the value is
                            // kept, so mid({Code},5) gives "EFG".
                            int intStart = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
                            part = Microsoft.VisualBasic.Strings.Mid(SfReadSqlDataReaderValue(reader, fieldName), intStart);

                        }
                    }

                    // A part beginning with { is a plain field reference. The braces are stripped
                    // and the field's value is used, with "" for NULL.
                    if (part.IndexOf("{") + 1 == 1)
                    {
                        part = part.Replace("{", "");
                        part = part.Replace("}", "");
                        part = SfReadSqlDataReaderValue(reader, part);
                    }
                    // A part beginning with a double quote is a literal, and every quote in it is
                    // removed. Parts matching none of the forms are appended as written.
                    if (part.IndexOf("\"") + 1 == 1)
                    {
                        part = part.Replace("\"", "");
                    }
                    resolvedPath += part;
                }
                result = resolvedPath;
            }
            catch (Exception ex)
            {
                // Logged in every case. The rethrow after it happens only with blnIgnorePureXml
                // and keeps the original stack.
                ErrorProcessor.sfWriteErrorLog(ex);
                //--忽略无对象文件的记录时，解析失败的记录不导入
                if (this.blnIgnorePureXml) throw;
            }
            return result;
        }

        /// <summary>
        /// 根据web文件路径获取文件路径
        /// </summary>
        /// <param name="formattedProfile">配置字符串</param>
        public string ExecResolverWebPathProfile(ref System.Data.SqlClient.SqlDataReader reader, string formattedProfile, string odlValue, string newValue)
        {
            // Returns a local file path read from a web page. It gives "" when the download fails,
            // when nothing matches, or when the path does not exist on this machine.
            string result = "";
            try
            {

                //--目前仅配置为解析web路径文件，MLF文件还没想好是否能够使用
                string webUrl = this.ExecResolverFormattedProfile(ref reader, formattedProfile);
                // The URL comes from resolving the profile against the current row. A rethrow from
                // that step is caught and logged below, so this method still returns "".
                System.Net.WebClient webClient = new System.Net.WebClient();
                string content = webClient.DownloadString(new System.Uri(webUrl));

                // Takes the text between a > and a later < on one line; the match is greedy and .
                // stops at line breaks. So "<p>D:\a.pdf</p>" gives "D:\a.pdf", and only the first
                // matching line is used.
                content = System.Text.RegularExpressions.Regex.Match(content, "(?<=\\>).*(?=\\<)").Value;
                if (System.IO.File.Exists(content))
                {
                    result = content;
                }
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }

		/// <summary>
		/// Backing delegate for beginIndexEvent, raised once at the start of ExecIndexData before
		/// the connection check.
		/// </summary>
		private beginIndexEventEventHandler beginIndexEventEvent;

		public event beginIndexEventEventHandler beginIndexEvent
		{
			add { beginIndexEventEvent += value; }
			remove { beginIndexEventEvent -= value; }
		}

		public delegate void beginIndexEventEventHandler();

		/// <summary>
		/// Backing delegate for updateIndexEvent, raised after every record with intTotal and the
		/// running counts.
		/// </summary>
		private updateIndexEventEventHandler updateIndexEventEvent;

		public event updateIndexEventEventHandler updateIndexEvent
		{
			add { updateIndexEventEvent += value; }
			remove { updateIndexEventEvent -= value; }
		}

		public delegate void updateIndexEventEventHandler(int intTotal, int intSuccess, int intFailure);

		/// <summary>
		/// Backing delegate for endIndexEvent, carrying a message and the resume condition. It
		/// fires twice in a run stopped by ten straight failures: once at the stop and again with
		/// the summary.
		/// </summary>
		private endIndexEventEventHandler endIndexEventEvent;

		public event endIndexEventEventHandler endIndexEvent
		{
			add { endIndexEventEvent += value; }
			remove { endIndexEventEvent -= value; }
		}

		public delegate void endIndexEventEventHandler(string reportInfo, string lastIndexInfo);

		/// <summary>
		/// Supplies the compute unit that indexes and compacts; it must be set before
		/// ExecIndexData.
		/// </summary>
		public Lingo.DistributedServer lingoServer;

		/// <summary>
		/// Its field list fixes the slot order of every indexed record, and its Name is passed to
		/// Index and Compact.
		/// </summary>
		public CoreEx.Entity.TableInfo lingoTable;

		/// <summary>
		/// Written into slot 0 of every record sent to the index.
		/// </summary>
		public int pID;

		/// <summary>
		/// Keyed by source column name. Only entries with a non-blank VirtualField are indexed,
		/// each into the lingoTable field of that name.
		/// </summary>
		public Dictionary<string, LingoFieldInfo> fieldDictionary;

		/// <summary>
		/// ExecIndexData only reports this value and never sets it, so the caller supplies it, for
		/// instance from ExecCalcUnIndex.
		/// </summary>
		public int intTotal;

		/// <summary>
		/// A condition of the form IdField&gt;value, used as the WHERE clause of the next run; ""
		/// means index everything.
		/// </summary>
		public string lastIndexInfo;

		/// <summary>
		/// 执行全文检索数据库的索引
		/// </summary>
		public void ExecIndexData()
		{
			try
			{
				if ((this.beginIndexEventEvent != null))
				{
					this.beginIndexEventEvent();
				}

				if ((this.ValidConnection() == ""))
				{
                    // A single one-row Records buffer is built here and reused for every source
                    // record.
                    DistributedFramework.IComputeUnit lingDisp = this.lingoServer.GetDistributedServer();
                    DistributedFramework.Records lingRs = new DistributedFramework.Records();
					// Field names are copied in lingoTable order, and the value row has the same
					// length.
					string[] fieldNames = new string[(this.lingoTable.Fields.Count)];

					int i;
					for (i = 0; (i <= (this.lingoTable.Fields.Count - 1)); i++)
					{
						fieldNames[i] = this.lingoTable.Fields[i].Name;
					}

					lingRs.FieldNames = fieldNames;
					lingRs.Values = new string[1][];
					lingRs.Values[0] = new string[(this.lingoTable.Fields.Count)];

					// Maps a field name to its slot, so a virtual field name can be turned into an
					// index in the value row; a repeated name would make Add throw.
					Dictionary<string, int> vFieldDictionary = new Dictionary<string, int>();
					int fieldIndex = 0;
					foreach (CoreEx.Entity.FieldInfo field in this.lingoTable.Fields)
					{
						vFieldDictionary.Add(field.Name, fieldIndex);
						fieldIndex++;
					}

					string sql;
					if ((this.lastIndexInfo == ""))
					{
						sql = ("SELECT * FROM " + this.Source_RecordSet);
					}
					else
					{
						// The saved condition is appended as it is, so the run resumes after the
						// last id reached before.
						sql = ((("SELECT * FROM " + this.Source_RecordSet) + " WHERE ") + this.lastIndexInfo);
					}

					//--按ID顺序读取，最后读到的ID即为下次索引的起点
					sql += " ORDER BY " + this.Source_IdField;

					int intSuccess = 0;
					int intFailure = 0;
					// Counts failures in a row, and a success resets it. Failures on records 5 to
					// 14 end the run after record 14, while failures that alternate with successes
					// never stop it.
					int intErrorCount = 0;
					SqlDataReader reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);
					while (intErrorCount < 10 && reader.Read())
					{
						string reportInfo = this.ExecIndexSingleData(lingDisp, lingRs, ref reader, vFieldDictionary, this.lingoTable.Name);
						if ((reportInfo != ""))
						{
							if ((this.raiseErrorInfoEvent != null))
							{
								this.raiseErrorInfoEvent(reportInfo);
							}

							intFailure++;
							intErrorCount++;
							if ((intErrorCount == 10))
							{
								if ((this.endIndexEventEvent != null))
									this.endIndexEventEvent("检测到连续错误，索引操作被自动终止。", this.lastIndexInfo);
							}
						}
						else
						{
							intSuccess++;
							intErrorCount = 0;
						}

						if ((this.updateIndexEventEvent != null))
							this.updateIndexEventEvent(this.intTotal, intSuccess, intFailure);

						// Advanced after every record read, failed ones included, so the next
						// run's condition skips rows that failed.
						this.lastIndexInfo = (this.Source_IdField + (">" + StrHelper.sfGetSqlString(reader[this.Source_IdField].ToString())));
					}

					reader.Close();

					//--调用压缩操作，数据量较小时跳过压缩可以提高索引效率，如果不压缩则数据库占用空间很大，检索效率下降
					lingDisp.Compact(this.lingoTable.Name);
					// Compaction runs and the summary is sent even when the loop stopped on ten
					// consecutive failures.
					if ((this.endIndexEventEvent != null))
						this.endIndexEventEvent((((((("共索引数据" + this.intTotal) + "条，成功") + intSuccess) + "条，失败") + intFailure) + "条。"), this.lastIndexInfo);
				}
				else
				{
					// The resume condition is passed back unchanged because nothing was read.
					if ((this.endIndexEventEvent != null))
						this.endIndexEventEvent("连接数据源失败，索引操作无法进行。", this.lastIndexInfo);
				}
			}
			catch (Exception ex)
			{
				// Any exception, including one from the index server, is reported both as an error
				// and as an end message. The end message carries the lastIndexInfo reached so far,
				// so the caller can resume.
				if ((this.raiseErrorInfoEvent != null))
				{
					this.raiseErrorInfoEvent(ex.Message);
				}

				if ((this.endIndexEventEvent != null))
					this.endIndexEventEvent(("执行异常，错误描述：" + ex.Message), this.lastIndexInfo);
			}
		}

		private string ExecIndexSingleData(IComputeUnit dispatcher, Records lingRs, ref SqlDataReader reader, Dictionary<string, int> vFieldDictionary, string vTableName)
		{
			// Returns "" when the index call succeeds and the exception message otherwise; this
			// method does not log.
			string result = "";
			try
			{
				int i;
				// Clears every slot except 0, because the buffer still holds the previous record's
				// values.
				for (i = 1; (i <= (lingRs.Values[0].Length - 1)); i++)
				{
					lingRs.Values[0][i] = "";
				}

				lingRs.Values[0][0] = this.pID.ToString();
				int icolIndex = 0;
				string value = "";
				foreach (KeyValuePair<string, LingoFieldInfo> fieldKeyValue in this.fieldDictionary)
				{
					// Several source fields may share one VirtualField, and their values are
					// joined with a space. Title "A&B" and Subtitle "C#" both mapped to Text give
					// "AB C", since & and # are removed after trimming.
					if ((fieldKeyValue.Value.VirtualField.Trim() != ""))
					{
						// A VirtualField missing from lingoTable throws KeyNotFoundException,
						// which fails this record.
						icolIndex = vFieldDictionary[fieldKeyValue.Value.VirtualField];
						value = System.Text.RegularExpressions.Regex.Replace(StrHelper.sfGetFieldValue(reader, fieldKeyValue.Key).Trim(), "[&#]", "");
						lingRs.Values[0][icolIndex] = (((lingRs.Values[0][icolIndex] == "")
						? value
						: (lingRs.Values[0][icolIndex] + (" " + value))));
					}
				}

				dispatcher.Index(vTableName, lingRs);
			}
			catch (Exception ex)
			{
				result = ex.Message;
			}

			return result;
		}

		/// <summary>
		/// 获取指定条件下的记录数量
		/// </summary>
		/// <returns>返回表中的记录数量值</returns>
		public int ExecCalcUnIndex(string lastIndexInfo)
		{
			// Returns 0 when the connection fails or the count throws, the same value as an empty
			// result.
			int result = 0;
			try
			{
				if ((this.ValidConnection() == ""))
				{
					string sql;
					// The parameter, not the lastIndexInfo field, picks the condition. Pass "" to
					// count the whole table, or the saved condition to count what a resume would
					// index.
					if ((lastIndexInfo == ""))
					{
						sql = ("SELECT COUNT(*) FROM [" + (this.Source_RecordSet.Replace("'", "''") + "]"));
					}
					else
					{
						sql = ((("SELECT COUNT(*) FROM [" + (this.Source_RecordSet.Replace("'", "''") + "] WHERE ")) + lastIndexInfo));
					}

					SqlDataReader reader = SqlHelper.ExecuteReader(this.Source_ConnectionString, System.Data.CommandType.Text, sql);
					if (reader.Read())
					{
						// COUNT(*) yields an int, so the direct unboxing cast matches.
						result = ((int)(reader[0]));
					}

					reader.Close();
				}
			}
			catch (Exception ex)
			{
				ErrorProcessor.sfWriteErrorLog(ex);
			}

			return result;
		}
    }
}
