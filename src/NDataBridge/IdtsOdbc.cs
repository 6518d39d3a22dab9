/*
 * Moves records from an ODBC data source into the target database's literature tables and feeds
 * them to a distributed index, as one kind of DataBridge. ValidConnection builds a DSN connection
 * string from the Source_ settings and stores it in Source_ConnectionString. Every other operation
 * calls it first and then opens its own connection from that stored value. The listing, schema,
 * validation and preview methods answer setup questions, while ExecIDts reads the source query row
 * by row and hands each row to ExecSingleIdts, which writes a metadata row and an optional file
 * row inside one transaction per record. Progress, errors and completion go out through the event
 * fields, each tested for null before it is raised, and ExecIndexData walks the same source in ID
 * order from the lastIndexInfo position, pushing each row to the index through
 * ExecIndexSingleData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.IO;
using Microsoft.VisualBasic;
using System.Security.Cryptography;
using System.Net;
using System.Text.RegularExpressions;
using CoreEx.Entity;
using DistributedFramework;
using CalvaZa.Common;
using CalvaZa.Lingo;

namespace CalvaZa.NDataBridge
{
    /// <summary>
    /// Every operation reads the Source_ and Target_ settings and the bln flags inherited from
    /// DataBridge; the members here add the ODBC access, the import into the target tables and the
    /// index feed.
    /// </summary>
    public class IdtsOdbc : DataBridge
    {
         #region ODBC扩展用户定义数据类型
        /// <summary>
        /// The names of the .NET types of ODBC columns, as GetFieldInfo reads them.
        /// </summary>
        private const string ODBCType_ANSIString = "System.AnsiString";
        private const string ODBCType_AnsiStringFixedLength = "System.AnsiStringFixedLength";
        private const string ODBCType_Byte = "System.Byte";
        /// <summary>
        /// GetFieldInfo's switch has no case for System.Byte[], System.Binary, System.Guid or
        /// System.Object, so columns reporting these type names are classed UT_OTHER.
        /// </summary>
        private const string ODBCType_ByteArray = "System.Byte[]";
        private const string ODBCType_Binary = "System.Binary";
        private const string ODBCType_Boolean = "System.Boolean";
        private const string ODBCType_Currency = "System.Currency";
        private const string ODBCType_Decimal = "System.Decimal";
        private const string ODBCType_Double = "System.Double";
        private const string ODBCType_Date = "System.Date";
        private const string ODBCType_DateTime = "System.DateTime";
        private const string ODBCType_Guid = "System.Guid";
        private const string ODBCType_Int64 = "System.Int64";
        private const string ODBCType_Int32 = "System.Int32";
        private const string ODBCType_Int16 = "System.Int16";
        private const string ODBCType_Object = "System.Object";
        private const string ODBCType_SByte = "System.SByte";
        private const string ODBCType_Single = "System.Single";
        private const string ODBCType_String = "System.String";
        private const string ODBCType_StringFixedLength = "System.StringFixedLength";
        private const string ODBCType_Time = "System.Time";
        private const string ODBCType_UInt16 = "System.UInt16";
        private const string ODBCType_UInt32 = "System.UInt32";
        private const string ODBCType_UInt64 = "System.UInt64";
        private const string ODBCType_VarNumeric = "System.VarNumeric";
        #endregion

        #region 定义Odbc事件类型
        /// <summary>
        /// Handlers get one text per problem: an untitled or failed record in ExecIDts, a failed
        /// record in ExecIndexData, or the message of an exception that ended either run.
        /// </summary>
        public delegate void raiseErrorInfoEventHandler(string strErrorInfo);
        /// <summary>
        /// 触发错误信息
        /// </summary>
        private raiseErrorInfoEventHandler raiseErrorInfoEvent;

        /// <summary>
        /// 触发错误信息
        /// </summary>
        public event raiseErrorInfoEventHandler raiseErrorInfo
        {
            add
            {
                // Delegate.Combine returns value itself when the field is still null, so the first
                // subscriber needs no special case; the field stays null while nobody subscribes,
                // which is why each raise site tests it first.
                raiseErrorInfoEvent = (raiseErrorInfoEventHandler)System.Delegate.Combine(raiseErrorInfoEvent, value);
            }
            remove
            {
                // Removing the last handler leaves the field null again, and removing one that was
                // never added leaves it unchanged.
                raiseErrorInfoEvent = (raiseErrorInfoEventHandler)System.Delegate.Remove(raiseErrorInfoEvent, value);
            }
        }

        /// <summary>
        /// ExecIDts passes the row count from its first fill of the source query as intTotal, the
        /// running success and failure counts, and the current record's title text.
        /// </summary>
        public delegate void finishTransOneEventHandler(int intTotal, int intSuccess, int intFailure, string strRecTitle);
        /// <summary>
        /// 完成一条记录的转换
        /// </summary>
        private finishTransOneEventHandler finishTransOneEvent;

        /// <summary>
        /// 完成一条记录的转换
        /// </summary>
        public event finishTransOneEventHandler finishTransOne
        {
            add
            {
                finishTransOneEvent = (finishTransOneEventHandler)System.Delegate.Combine(finishTransOneEvent, value);
            }
            remove
            {
                finishTransOneEvent = (finishTransOneEventHandler)System.Delegate.Remove(finishTransOneEvent, value);
            }
        }

        /// <summary>
        /// Raised once per ExecIDts run: with the success and failure summary when the loop ends,
        /// or with an abort notice when an exception stops it.
        /// </summary>
        public delegate void finishTransAllEventHandler(string reportInfo);
        /// <summary>
        /// 完成整个任务
        /// </summary>
        private finishTransAllEventHandler finishTransAllEvent;

        /// <summary>
        /// 完成整个任务
        /// </summary>
        public event finishTransAllEventHandler finishTransAll
        {
            add
            {
                finishTransAllEvent = (finishTransAllEventHandler)System.Delegate.Combine(finishTransAllEvent, value);
            }
            remove
            {
                finishTransAllEvent = (finishTransAllEventHandler)System.Delegate.Remove(finishTransAllEvent, value);
            }
        }
        #endregion

        /// <summary>
        /// 资源类，IdtsOdbc 类的默认构造方法
        /// </summary>
        public IdtsOdbc()
        {
        }

        /// <summary>
        /// 资源类，DataBridge 类用于复制的构造方法
        /// </summary>
        /// <param name="objIdts">DataBridge类型对象，将被复制使用</param>
        public IdtsOdbc(DataBridge objIdts)
        {
            // A copy always gets 3 rather than the source object's value; ExecSingleIdts resolves
            // object file paths only when this is not 4, so copies always take that path.
            this.Source_DataType = 3; //源数据类型
            this.Target_ConnectionString = objIdts.Target_ConnectionString;   //目标数据库连接字符串
            this.Target_DatabaseCode = objIdts.Target_DatabaseCode;   //目标库名
            this.Target_TitleField = objIdts.Target_TitleField;    //目标标题字段
            this.Source_HostDsnService = objIdts.Source_HostDsnService;  //主机服务名(DSN)
            this.Source_IntegratedSecurity = objIdts.Source_IntegratedSecurity; //是否集成数据库身份验证
            this.Source_Account = objIdts.Source_Account; //用户名
            this.Source_Password = objIdts.Source_Password;  //口令
            this.Source_ConnectionString = objIdts.Source_ConnectionString;  //连接字符串
            this.Source_Database = objIdts.Source_Database;  //源库
            this.Source_RecordSet = objIdts.Source_RecordSet; //表
            this.Source_QueryExp = objIdts.Source_QueryExp; //SQL过滤条件
            this.Source_objFile_FetchMode = objIdts.Source_objFile_FetchMode; //采集对象文件的方式
            this.Source_objFileProfile = objIdts.Source_objFileProfile; //对象文件路径
            this.Source_objFileFlag = objIdts.Source_objFileFlag;//文件路径类型
            this.Source_TitleField = objIdts.Source_TitleField;//标题字段
            this.Source_IdField = objIdts.Source_IdField;//ID字段
            this.Source_SecurityField = objIdts.Source_SecurityField;//密级字段
            // The four flags copied here steer ExecSingleIdts: the MD5 and file-name duplicate
            // checks, failing records whose object file is missing, and setting SYS_Check_State to
            // 2 on imported records.
            this.blnCheckRepeatByMD5 = objIdts.blnCheckRepeatByMD5; //MD5查重
            this.blnCheckRepeatByFileName = objIdts.blnCheckRepeatByFileName;// 查重是否判断文件名
            this.blnIgnorePureXml = objIdts.blnIgnorePureXml; //忽略无对象文件的记录导入
            this.blnSetRec2Audited = objIdts.blnSetRec2Audited; //是否设置为已审核
            // FieldMapping supplies the SourceField and TargetField columns that ExecIDts filters
            // for multi-value fields and ExecSingleIdts walks row by row.
            this.FieldMapping = objIdts.FieldMapping;  //源库 RecordSet 字段列表
        }

        #region 连接到源数据表
        /// <summary>
        /// 连接到指定的ODBC数据源
        /// </summary>
        /// <returns>错误信息，连接成功返回空字符串</returns>
        public override string ValidConnection()
        {
            // An empty result means the connection opened; every caller compares against an empty
            // string rather than testing for null.
            string result = "";
            try
            {
                // Example: DSN Lib with account reader, no password and no integrated security
                // gives DSN=Lib;UID=reader; as the connection string.
                string connectionString = "DSN=" + Source_HostDsnService + ";";

                // With integrated security the account and password are left out entirely, even
                // when they are set.
                if (Source_IntegratedSecurity)
                {
                    connectionString = connectionString + "Trusted_Connection=yes;";
                }
                else
                {
                    // An empty account or password adds no UID or PWD entry, so the string carries
                    // only the values that are set.
                    if (Source_Account != "")
                    {
                        connectionString = connectionString + "UID=" + Source_Account + ";";

                    }
                    if (Source_Password != "")
                    {
                        connectionString = connectionString + "PWD=" + Source_Password + ";";
                    }
                }
                OdbcConnection connection = new OdbcConnection(connectionString);
                // Open throws when the DSN is unknown or the login fails; the catch then returns
                // the exception message and Source_ConnectionString keeps its earlier value.
                connection.Open();
                // The string is stored only after a successful open, and the other methods all
                // connect through Source_ConnectionString after calling this, so they use the
                // value tested here.
                Source_ConnectionString = connectionString; //* 保存连接字符串
                connection.Close();
            }
            catch (Exception ex)
            {
                //写错误日志
                result = ex.Message;
                // Failures are both logged and returned, so callers can show the message without
                // reading the log.
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }
        #endregion

        /// <summary>
        /// 资源类，获取数据库列表 GetDatabaseList
        /// </summary>
        /// <returns>Collection类型变量</returns>
        public override Microsoft.VisualBasic.Collection GetDatabaseList()
        {
            // Stays null if reading the registry throws, so callers receive null rather than a
            // partial or empty list.
            Microsoft.VisualBasic.Collection result = null;
            try
            {
                //从注册表中读取数据源名称
                Microsoft.VisualBasic.Collection list = new Microsoft.VisualBasic.Collection();
                Microsoft.Win32.RegistryKey rootKey;
                string strRegKey;
                string[] dsnNames;

                // Machine-wide DSNs are collected first and per-user ones after; each value name
                // under the key is taken as one DSN name.
                rootKey = Microsoft.Win32.Registry.LocalMachine;
                strRegKey = "SOFTWARE\\\\ODBC\\\\ODBC.INI\\\\ODBC Data Sources";
                Microsoft.Win32.RegistryKey machineKey = rootKey.OpenSubKey(strRegKey);
                // When a key is missing, OpenSubKey returns null and that place adds no names.
                if (machineKey != null)
                {
                    dsnNames = machineKey.GetValueNames();
                    foreach (string dsnName in dsnNames)
                    {
                        // The VB Collection is added to without keys, so a DSN defined both for
                        // the machine and for the user appears twice.
                        list.Add(dsnName);
                    }
                    //关闭目前已经打开的 KeyValue
                    machineKey.Close();
                }
                rootKey.Close();

                // The same subkey is read under CurrentUser; a missing key there just skips the
                // user DSNs.
                rootKey = Microsoft.Win32.Registry.CurrentUser;
                strRegKey = "SOFTWARE\\\\ODBC\\\\ODBC.INI\\\\ODBC Data Sources";
                Microsoft.Win32.RegistryKey userKey = rootKey.OpenSubKey(strRegKey);
                if (userKey != null)
                {
                    dsnNames = userKey.GetValueNames();
                    foreach (string dsnName in dsnNames)
                    {
                        list.Add(dsnName);
                    }
                    //关闭目前已经打开的 KeyValue
                    userKey.Close();
                }
                rootKey.Close();

                result = list;
            }
            catch (Exception ex)
            {
                //写错误日志
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }

        /// <summary>
        /// 资源类，获取记录集列表 GetRecordSetList
        /// </summary>
        /// <returns>Collection类型变量</returns>
        public override Microsoft.VisualBasic.Collection GetRecordSetList()
        {
            // Null when the connection test fails, as well as when listing throws.
            Microsoft.VisualBasic.Collection result = null;
            try
            {
                // ValidConnection refreshes Source_ConnectionString, which the new connection
                // below relies on.
                if (ValidConnection() == "")
                {
                    Microsoft.VisualBasic.Collection list = new Microsoft.VisualBasic.Collection();

                    //连接到ODBC数据源
                    OdbcConnection connection = new OdbcConnection(Source_ConnectionString);
                    connection.Open();
                    DataTable schemaTable;
                    // Driver holds the driver's file name, lowered so the case labels match
                    // whatever case the driver reports. The first two labels keep only dbo views,
                    // the third drops system tables, and the rest list every table and view the
                    // schema returns.
                    switch (connection.Driver.ToLower())
                    {
                        case "sqlsrv32.dll":
                        case "sqlncli.dll":
                            schemaTable = connection.GetSchema("Tables");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                // The TABLE_NAME values are added as the objects the schema row
                                // holds, not converted to string.
                                list.Add(row["TABLE_NAME"]);
                            }
                            schemaTable = connection.GetSchema("Views");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                // Only views owned by the dbo schema are kept for these drivers;
                                // tables are listed from every schema.
                                if (row["TABLE_SCHEM"].ToString() == "dbo")
                                {
                                    list.Add(row["TABLE_NAME"]);
                                }
                            }
                            break;
                        case "odbcjt32.dll":
                            schemaTable = connection.GetSchema("Tables");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                // Rows whose TABLE_TYPE is SYSTEM TABLE are skipped here; every
                                // view is kept.
                                if (row["TABLE_TYPE"].ToString() != "SYSTEM TABLE")
                                {
                                    list.Add(row["TABLE_NAME"]);
                                }
                            }
                            schemaTable = connection.GetSchema("Views");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                list.Add(row["TABLE_NAME"]);
                            }
                            break;
                        // This case and the next produce the same list as the default branch.
                        case "vfpodbc.dll":
                            schemaTable = connection.GetSchema("Tables");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                list.Add(row["TABLE_NAME"]);
                            }
                            schemaTable = connection.GetSchema("Views");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                list.Add(row["TABLE_NAME"]);
                            }
                            break;
                        case "msorcl32.dll":
                            schemaTable = connection.GetSchema("Tables");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                list.Add(row["TABLE_NAME"]);
                            }
                            schemaTable = connection.GetSchema("Views");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                list.Add(row["TABLE_NAME"]);
                            }
                            break;
                        default:
                            schemaTable = connection.GetSchema("Tables");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                list.Add(row["TABLE_NAME"]);
                            }
                            schemaTable = connection.GetSchema("Views");
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                list.Add(row["TABLE_NAME"]);
                            }
                            break;
                    }

                    result = list;

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                //写错误日志
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }

        /// <summary>
        /// 资源类，获取字段列表 GetFieldList
        /// </summary>
        /// <returns>Collection类型变量</returns>
        public override Microsoft.VisualBasic.Collection GetFieldList()
        {
            // Null when the connection test fails or the query throws; the finally block closes
            // the connection in either case.
            Microsoft.VisualBasic.Collection result = null;
            OdbcConnection connection = null;
            try
            {
                if (ValidConnection() == "")
                {
                    Microsoft.VisualBasic.Collection list = new Microsoft.VisualBasic.Collection();//*返回此集合

                    //连接到ODBC数据源
                    connection = new OdbcConnection(Source_ConnectionString);
                    connection.Open();

                    string sql;
                    // A non-empty Source_QueryExp is used as the whole statement, so it must be a
                    // complete SELECT rather than only a filter.
                    if (Source_QueryExp == "")
                    {
                        sql = "SELECT * FROM " + Source_RecordSet; //*生成查询语句
                    }
                    else
                    {
                        sql = Source_QueryExp; //* 取SQL过滤条件的值
                    }

                    // Adding a false condition returns only the column metadata, with no rows. The
                    // test looks for " where " after position 0, in lower case. The condition goes
                    // before a GROUP BY or ORDER BY clause, or else at the end.
                    int intClause = Regex.Match(sql, @"\s(group|order)\s+by\s|$", RegexOptions.IgnoreCase).Index;
                    // Example: SELECT a FROM t ORDER BY a matches at the space before ORDER and
                    // becomes SELECT a FROM t WHERE 1<>1 ORDER BY a; SELECT * FROM t WHERE x=1 has
                    // no such clause, so the empty alternative matches at the end and it becomes
                    // SELECT * FROM t WHERE x=1 AND 1<>1.
                    if (sql.ToLower().IndexOf(" where ") > 0)
                    {
                        sql = sql.Insert(intClause, " AND 1<>1");
                    }
                    else
                    {
                        sql = sql.Insert(intClause, " WHERE 1<>1");
                    }

                    OdbcCommand command = new OdbcCommand(sql, connection);

                    // The reader returns no rows, but FieldCount and GetName still describe every
                    // column of the statement, in select order.
                    OdbcDataReader reader = command.ExecuteReader();
                    for (int i = 0; i <= reader.FieldCount - 1; i++)
                    {
                        list.Add(reader.GetName(i));
                    }
                    reader.Close();
                    connection.Close();
                    result = list;
                }
            }
            catch (Exception ex)
            {
                //写错误日志
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            finally
            {
                // Closing an OdbcConnection that is already closed has no effect, so this second
                // close after the normal path changes nothing.
                if (connection != null) connection.Close();
            }
            return result;
        }

        /// <summary>
        /// 资源类，获取指定字段的类型信息
        /// </summary>
        /// <param name="fldName">字段名</param>
        /// <returns>LingoFieldInfo类型变量</returns>
        public override LingoFieldInfo GetFieldInfo(string fldName)
        {
            // Returns null when the connection test fails, when fldName names no column, or when
            // any other step throws.
            LingoFieldInfo result = null;
            try
            {
                if (ValidConnection() == "")
                {
                    LingoFieldInfo fieldInfo = new LingoFieldInfo();

                    //连接到ODBC数据源，按字段的结构信息（.NET 类型、长度、是否主键）确定字段属性
                    OdbcConnection connection = new OdbcConnection(Source_ConnectionString);
                    connection.Open();
                    // Only the requested column is selected and the false condition keeps the
                    // result empty; CommandBehavior.KeyInfo asks the provider to fill the IsKey
                    // column of the schema table.
                    OdbcCommand command = new OdbcCommand("SELECT " + fldName + " FROM " + Source_RecordSet + " WHERE 1<>1", connection);
                    OdbcDataReader reader = command.ExecuteReader(CommandBehavior.KeyInfo);
                    // The schema table holds one row per selected column, so row 0 describes
                    // fldName.
                    DataRow schemaRow = reader.GetSchemaTable().Rows[0];
                    // DataType holds a System.Type whose ToString gives the full name compared
                    // below; an integer column reports System.Int32 and becomes UT_NUMERIC, while
                    // System.Guid falls to UT_OTHER.
                    switch (schemaRow["DataType"].ToString())
                    {
                        case ODBCType_ANSIString:
                        case ODBCType_AnsiStringFixedLength:
                        case ODBCType_String:
                        case ODBCType_StringFixedLength:
                            fieldInfo.UniDataType = UNIFIELDTYPE.UT_TEXT;
                            break;
                        case ODBCType_Byte:
                        case ODBCType_Currency:
                        case ODBCType_Decimal:
                        case ODBCType_Double:
                        case ODBCType_Int64:
                        case ODBCType_Int32:
                        case ODBCType_Int16:
                        case ODBCType_SByte:
                        case ODBCType_Single:
                        case ODBCType_UInt16:
                        case ODBCType_UInt32:
                        case ODBCType_UInt64:
                        case ODBCType_VarNumeric:
                            fieldInfo.UniDataType = UNIFIELDTYPE.UT_NUMERIC;
                            break;
                        case ODBCType_Boolean:
                            fieldInfo.UniDataType = UNIFIELDTYPE.UT_BOOLEAN;
                            break;
                        case ODBCType_Date:
                        case ODBCType_DateTime:
                        case ODBCType_Time:
                            fieldInfo.UniDataType = UNIFIELDTYPE.UT_DATETIME;
                            break;
                        default:
                            fieldInfo.UniDataType = UNIFIELDTYPE.UT_OTHER;
                            break;
                    }
                    // ColumnSize is unboxed straight to int, so a DBNull there throws and the
                    // method returns null.
                    fieldInfo.Length = (int)schemaRow["ColumnSize"];
                    // IsKey can be DBNull when the provider reports no key data; Equals(true) is
                    // false then, so the column is marked UX_NO.
                    fieldInfo.UniIndexType = schemaRow["IsKey"].Equals(true) ? UNIINDEXTYPE.UX_NORMAL : UNIINDEXTYPE.UX_NO;
                    reader.Close();
                    connection.Close();
                    result = fieldInfo;
                }
            }
            catch (Exception ex)
            {
                //写错误日志
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            return result;
        }

        /// <summary>
        /// 资源类，验证 ODBC 指定的 SQL 语句有效性
        /// </summary>
        /// <returns>整型变量</returns>
        /// <remarks>0 不存在 -1 出错 1 存在</remarks>
        public override int ValidSqlExp()
        {
            // -1 is kept when the connection test fails or the statement throws, so 0 and 1 come
            // only from a statement that ran.
            int result = -1;
            OdbcConnection connection = null;
            try
            {
                if (ValidConnection() == "")
                {
                    connection = new OdbcConnection(this.Source_ConnectionString);
                    connection.Open();

                    //检查过滤条件SQL 有效性
                    string sql;
                    if (this.Source_QueryExp == "")
                    {
                        sql = "SELECT * FROM " + this.Source_RecordSet; //*生成查询语句
                    }
                    else
                    {
                        sql = this.Source_QueryExp; //* 取SQL过滤条件的值
                    }

                    // Unlike GetFieldList, the statement runs unchanged here, so its rows are
                    // really fetched.
                    OdbcCommand command = new OdbcCommand(sql, connection);
                    OdbcDataReader reader = command.ExecuteReader();

                    // Only one Read is made: 1 means at least one row came back, 0 means the
                    // statement ran but returned none.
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
                //写错误日志
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            finally
            {
                if (connection != null) connection.Close();
            }

            return result;
        }

        /// <summary>
        /// 执行预览
        /// </summary>
        /// <returns>取得数据源</returns>
        public override DataTable ExecPreview()
        {
            // Null when the connection test fails or the fill throws; otherwise the caller gets
            // the full result of the statement with no row limit.
            DataTable result = null;
            OdbcConnection connection = null;
            try
            {
                if (ValidConnection() == "")
                {
                    connection = new OdbcConnection(this.Source_ConnectionString);
                    connection.Open();

                    string sql;
                    if (this.Source_QueryExp == "")
                    {
                        sql = "SELECT * FROM " + this.Source_RecordSet; //*生成查询语句
                    }
                    else
                    {
                        sql = this.Source_QueryExp; //* 取SQL过滤条件的值
                    }

                    //执行预览
                    DataTable table = new DataTable();
                    OdbcDataAdapter adapter = new OdbcDataAdapter(sql, connection);
                    // Fill leaves the connection open because it was already open before the call;
                    // it is closed right after and again in finally.
                    adapter.Fill(table);

                    result = table;

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                //写错误日志
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            finally
            {
                if (connection != null) connection.Close();
            }
            return result;
        }

        /// <summary>
        /// 功能：执行导入
        /// </summary>
        public void ExecIDts()
        {
            // Declared outside the try so the finally block can close the target lookup reader if
            // an exception comes before its own close.
            SqlDataReader structureReader = null;
            OdbcConnection connection = null;
            try
            {
                //* RecordSet 全部字段列表
                DataView mappingView = new DataView(FieldMapping);

                //* 标记需要拆分的字段
                //*视图需要拆分的字段
                string sql = "SELECT Field FROM [" + Target_DatabaseCode.Replace("]", "]]") +
                    "].[dbo].[MDLS_Database_Structure] WHERE DataType=2 AND (Lang='' OR Lang='汉语')";
                // Lists the target fields with DataType 2 whose Lang is blank or one fixed
                // language value; the database name is bracket-quoted with any ] doubled, so a
                // name a]b becomes [a]]b].
                structureReader = SqlHelper.ExecuteReader(Target_ConnectionString, CommandType.Text, sql);

                // Source field names are collected between # marks so ExecSingleIdts can match
                // whole names; target fields Keyword and Author mapped from KW and AU give
                // #KW#AU#, and a search for #K# finds nothing.
                string multivalueFields = "#";
                while (structureReader.Read())
                {
                    // Target fields with no mapping row add nothing; when several mapping rows
                    // share one target field, only the first one's source field is taken.
                    mappingView.RowFilter = "TargetField=" + StrHelper.sfGetSqlString(structureReader.GetValue(0).ToString());
                    if (mappingView.Count > 0)
                    {
                        multivalueFields = multivalueFields + mappingView[0]["SourceField"] + "#";
                    }
                }
                structureReader.Close();


                int intSuccess = 0;
                int intFailure = 0;
                int recordCount = 0;

                //* 连接数据源数据库
                ValidConnection();
                // The connection test above has its result ignored: if it fails,
                // Source_ConnectionString keeps its earlier value and an open failure below lands
                // in the catch, which reports the run as aborted.
                string sourceSql;
                if (Source_QueryExp == "")
                {
                    sourceSql = "SELECT * FROM " + Source_RecordSet; //*生成查询语句
                }
                else
                {
                    sourceSql = Source_QueryExp; //* 取SQL过滤条件的值
                }

                connection = new OdbcConnection(this.Source_ConnectionString);
                connection.Open();
                OdbcDataAdapter adapter = new OdbcDataAdapter(sourceSql, connection);
                //* 1 计算记录总数
                DataTable table = new DataTable();
                // The whole result is loaded once only to count rows for finishTransOne, so the
                // source statement runs twice per import.
                adapter.Fill(table);
                recordCount = table.Rows.Count;
                table.Dispose();

                //* 2 逐条导入记录
                OdbcCommand command = new OdbcCommand(sourceSql, connection);
                command.CommandText = sourceSql;
                OdbcDataReader reader = command.ExecuteReader();
                // Each pass handles the row the reader is on; ExecSingleIdts and the title lookups
                // read that row without advancing the reader.
                while (reader.Read())
                {
                    //* 取标题字段信息
                    if (SfReadOdbcDataReaderValue(reader, Source_TitleField) == "")
                    {
                        // A record with an empty or NULL title is counted as a failure and
                        // reported, but raises no finishTransOne event. The message number counts
                        // the failure just added, so when it is the third record read the message
                        // says 3.
                        intFailure = intFailure + 1;
                        if (raiseErrorInfoEvent != null)
                        {
                            raiseErrorInfoEvent("第" + (intSuccess + intFailure).ToString() + "条记录没有标题，程序拒绝导入！");
                        }
                    }
                    else
                    {
                        #region /* 记录导入处理 */
                        string reportInfo;
                        // An empty string means the record and its file were committed; any other
                        // text is the error that rolled the record back.
                        reportInfo = ExecSingleIdts(ref reader, multivalueFields);
                        if (reportInfo == "")
                        {
                            intSuccess = intSuccess + 1;
                        }
                        else
                        {
                            intFailure = intFailure + 1;
                            if (raiseErrorInfoEvent != null)
                            {
                                // The title is read again from the same reader row, so the message
                                // names the record that failed.
                                raiseErrorInfoEvent("『" + SfReadOdbcDataReaderValue(reader, Source_TitleField) + "』\r\n" + reportInfo);
                            }
                        }
                        #endregion
                        // Raised for every titled record, successful or not, after the counters
                        // are updated.
                        if (finishTransOneEvent != null)
                        {
                            finishTransOneEvent(recordCount, intSuccess, intFailure, SfReadOdbcDataReaderValue(reader, Source_TitleField));
                        }
                    }
                } //* End While
                reader.Close();
                connection.Close();

                //* 3 导入完毕，返回导入报告信息
                if (finishTransAllEvent != null)
                {
                    // The processed count is success plus failure, which equals the number of rows
                    // read, untitled ones included.
                    finishTransAllEvent("本次操作共处理记录" + (intSuccess + intFailure).ToString() + "条，其中成功" + intSuccess +
                        "条，失败" + intFailure + "条，详细错误信息请查看执行日志。");
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the loop for every remaining row; records already
                // committed by ExecSingleIdts stay in the target, since each had its own
                // transaction.
                if (raiseErrorInfoEvent != null)
                {
                    raiseErrorInfoEvent(ex.StackTrace + "\r\n" + ex.Message);
                }

                if (finishTransAllEvent != null)
                {
                    finishTransAllEvent("本次操作被异常中止，详细错误信息请查看执行日志。");
                }
                //* 写错误日志
                ErrorProcessor.sfWriteErrorLog(ex);
            }
            finally
            {
                // Closing the source connection also ends its reader.
                if (structureReader != null) structureReader.Close();
                if (connection != null) connection.Close();
            }

        }

        /// <summary>
        /// 单条记录导入
        /// </summary>
        /// <param name="reader">ODBC数据阅读器</param>
        /// <param name="multivalueFields">拆分字段集合，用"#"分隔字符串</param>
        /// <returns>返回导入信息，导入成功返回长度为0的字符串</returns>
        private string ExecSingleIdts(ref OdbcDataReader reader, string multivalueFields)
        {
            // Empty on success; otherwise the message of the exception that caused the rollback.
            string result = "";

            //* 连接目标数据源（SQLServer 数据库及表）
            SqlConnection connection = new SqlConnection(Target_ConnectionString);
            // Each record gets its own connection and transaction, so a failure rolls back only
            // this record's rows. Open, ChangeDatabase and BeginTransaction run before the try, so
            // a failure there becomes no result string and reaches ExecIDts's catch, ending the
            // whole run.
            connection.Open();
            connection.ChangeDatabase(Target_DatabaseCode);
            SqlCommand command = connection.CreateCommand();
            SqlTransaction transaction = connection.BeginTransaction("SampleTransaction");
            command.Connection = connection;
            command.Transaction = transaction;
            // 600 seconds, applied to every statement this command runs, including the insert that
            // carries file content.
            command.CommandTimeout = 600;

            // These checkpoints hold whole seconds elapsed since dtmStart; the int cast drops the
            // fraction, so 2.7 seconds is stored as 2.
            int intTime2CreateMetaNode = 0;
            int intTime2UpdateMetaNode = 0;
            int intTime2CreateFileNode = 0;
            int intTime2Trans = 0;
            DateTime dtmStart = DateTime.Now;

            try
            {
                #region 文献主表
                //* 创建主表记录
                string sql = "INSERT INTO MDLS_Literature_Metadata(" + Target_TitleField.Replace("'", "''") + ") VALUES(''); SELECT CAST(@@IDENTITY AS int)";
                // A row with an empty title is inserted and its identity read back in the same
                // batch; the mapped values are written afterwards through the adapter. Single
                // quotes in the title field name are doubled first.
                command.CommandText = sql;
                SqlDataReader identityReader = command.ExecuteReader();
                identityReader.Read();
                // The CAST in the batch makes the value an int, so this unboxing matches its type.
                int intMetaSysID = (int)identityReader[0];
                identityReader.Close();

                //* 创建主表数据表对象
                DataTable table = new DataTable();
                command.CommandText = "SELECT * FROM [MDLS_Literature_Metadata] WHERE SYSID=" + intMetaSysID;
                // SqlCommandBuilder derives the UPDATE used by adapter.Update from this SELECT,
                // which it can do only when the result carries a primary key or unique column.
                SqlDataAdapter adapter = new SqlDataAdapter(command);
                SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
                adapter.Fill(table);

                // The filter on SYSID returns the single row just inserted.
                DataRow row = table.Rows[0];
                char[] separator = { ' ' };
                //*根据字段对应表,填充目的字段值
                foreach (DataRow mappingRow in FieldMapping.Rows)
                {
                    // Each field is tried on its own: a missing source column, a missing target
                    // column or a value the column rejects is logged and that field keeps its
                    // default, while the record still imports.
                    try
                    {
                        string fieldValue = SfReadOdbcDataReaderValue(reader, mappingRow["SourceField"].ToString());

                        //* 特殊字符替换
                        fieldValue = fieldValue.Replace("#xD;", "\r");
                        fieldValue = fieldValue.Replace("#xA;", "\n");
                        fieldValue = fieldValue.Replace("\0", "");

                        // Applies only to source fields listed in multivalueFields, whose values
                        // are joined with ; as separator. Slash and full-width space become
                        // spaces; the full-width semicolon, both commas and the enumeration comma
                        // become ;.
                        if (multivalueFields.IndexOf("#" + mappingRow["SourceField"].ToString() + "#") >= 0)
                        {
                            fieldValue = fieldValue.Replace("/", " ");
                            fieldValue = fieldValue.Replace("　", " ");
                            fieldValue = fieldValue.Replace("；", ";");
                            fieldValue = fieldValue.Replace("，", ";");
                            fieldValue = fieldValue.Replace(",", ";");
                            fieldValue = fieldValue.Replace("、", ";");
                            // When only spaces separate the words, they are split and rejoined
                            // with ;. Example: alpha/beta gamma becomes alpha beta gamma and then
                            // alpha;beta;gamma, while a, b becomes a; b and stays so because it
                            // already holds a ;.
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
                        // The mapping column is read as targetField; DataRow lookup by name
                        // ignores case when only one column matches, so it reaches the same
                        // TargetField column the view filtered on.
                        row[mappingRow["targetField"].ToString()] = fieldValue;
                    }
                    catch (Exception ex)
                    {
                        ErrorProcessor.sfWriteErrorLog(ex);
                    }
                }

                //设置密级字段
                int intSecurityLevel = 0;
                // An empty Source_SecurityField skips the lookup and stores level 0; a lookup or
                // conversion error is logged and also leaves 0.
                if (Source_SecurityField != "")
                {
                    try
                    {
                        string strMJ = reader[Source_SecurityField].ToString();

                        //*取得密级字串对应字段值
                        intSecurityLevel = sfExecGetSecurityLevel(strMJ);
                    }
                    catch (Exception ex)
                    {
                        ErrorProcessor.sfWriteErrorLog(ex);
                    }
                }
                row["SYS_Security_Level"] = intSecurityLevel;
                // SYS_Check_State is set to 2 only when the flag is on; otherwise the column keeps
                // what the new row got from the insert.
                if (blnSetRec2Audited)
                {
                    row["SYS_Check_State"] = 2;
                }
                // Writes the mapped fields, the security level and the state to the row inserted
                // above, through the builder's UPDATE.
                adapter.Update(table);

                //* 记录点1
                intTime2CreateMetaNode = (int)DateTime.Now.Subtract(dtmStart).TotalSeconds;

                //* 数据导入
                //* 1 主表
                int intMetaID = (int)table.Rows[0]["SYSID"];
                // SYS_MetaID is taken with a string cast, so a NULL there throws and the record is
                // rolled back.
                string strMetaGUID = (string)table.Rows[0]["SYS_MetaID"];
                #endregion
                #region 全文暂存
                string strFilePath = "";
                // Object file paths are resolved only when Source_DataType is not 4 and the fetch
                // mode is 1 to 4; otherwise strFilePath stays empty and both file branches below
                // add nothing.
                if (Source_DataType != 4)
                {
                    switch (this.Source_objFile_FetchMode)
                    {
                        // With blnIgnorePureXml set, a profile that fails to resolve throws out of
                        // the resolver and rolls the record back; without it the path comes back
                        // empty and the record imports without a file.
                        case 1:
                        case 2:
                        case 3:
                        case 4:
                            //* 取得对象文件路径
                            strFilePath = ExecResolverFormattedProfile(ref reader, this.Source_objFileProfile);
                            break;
                        default:
                            break;
                    }
                }
                //* 记录点2
                intTime2UpdateMetaNode = (int)DateTime.Now.Subtract(dtmStart).TotalSeconds;
                #endregion
                #region 全文资料
                //* 创建初始化变量
                string fileType = "T";
                string fileFormat = "";
                string md5Value = "";
                int fileSize = 0;
                int readOnline = 0;
                int contentType = 0;
                string fileName = "";
                // Modes 3 and 4 store only a link to the file; every other mode reads the file
                // into SYS_FileContent.
                if (this.Source_objFile_FetchMode == 4 || this.Source_objFile_FetchMode == 3)
                {
                    //*判断是否指定 URL 格式的对象文件路径
                    if (strFilePath != "")
                    {
                        bool blnFileExist = true;
                        // Only mode 3 checks the path on disk; mode 4 treats it as present without
                        // a check.
                        if (this.Source_objFile_FetchMode == 3)
                        {
                            blnFileExist = File.Exists(strFilePath);
                        }

                        if (blnFileExist)
                        {
                            // contentType 1 marks a link-only file row; size and MD5 keep their
                            // initial 0 and empty values here.
                            contentType = 1;
                            //* 生成附件文件的访问 URL
                            string fileLink = strFilePath.Replace("\\", "/");  //替换下路径的，不然的话直接复制会被替换掉
                            fileFormat = fileLink.Substring(fileLink.LastIndexOf(".") + 1);
                            fileName = fileLink.Substring(fileLink.LastIndexOf("/") + 1);
                            table = new DataTable();
                            // Inserts a file row tied to the metadata SYSID and reads its identity
                            // in the same batch, as for the metadata row.
                            sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + intMetaSysID + "); SELECT CAST(@@IDENTITY AS int)";
                            command.CommandText = sql;
                            SqlDataReader fileIdReader = command.ExecuteReader();
                            fileIdReader.Read();
                            int intFileSysID = (int)fileIdReader[0];
                            fileIdReader.Close();
                            command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + intFileSysID;
                            adapter.SelectCommand = command;
                            commandBuilder = new SqlCommandBuilder(adapter);
                            adapter.Fill(table);
                            adapter = new SqlDataAdapter(command);
                            commandBuilder = new SqlCommandBuilder(adapter);
                            adapter.Fill(table);
                            // Row 0 is the file row just inserted; its columns are filled and
                            // written back through the new adapter's builder.
                            row = table.Rows[0];
                            row["MetaID"] = intMetaSysID;
                            row["Type"] = fileType;  //表示附件的文件格式
                            row["Format"] = fileFormat;  //表示附件的文件格式
                            row["SYS_FileName"] = fileName;
                            row["SYS_FileSize"] = fileSize;
                            row["SYS_MD5"] = md5Value;
                            row["SYS_Content_Type"] = contentType;
                            row["SYS_FileLink"] = fileLink;
                            row["SYS_ReadOnline"] = 0;
                            adapter.Update(table);
                        }
                        else
                        {
                            // A missing file fails the whole record only when blnIgnorePureXml is
                            // set: the raised error reaches the catch, which rolls back the
                            // metadata row too. Otherwise the metadata row is kept with no file
                            // row.
                            if (blnIgnorePureXml)
                            {
                                Information.Err().Raise(Constants.vbObjectError + 514, "忽略无对象文件的记录", "记录没有对象文件[" + strFilePath + "]，按用户设置被忽略", null, null);
                            }
                        }
                    }
                }
                else
                {
                    //* 处理附件
                    if (strFilePath != "")
                    {
                        if (this.Source_objFile_FetchMode == 4)
                        {
                            //* 下载远程文件
                            strFilePath = sfExecDownloadRemoteFile(strFilePath);
                        }

                        // A path that does not exist is handled as in the link branch: with
                        // blnIgnorePureXml the record is rolled back, otherwise it imports without
                        // a file.
                        if (File.Exists(strFilePath))
                        {
                            //* 创建文件信息项
                            FileInfo fileInfo = new FileInfo(strFilePath);
                            fileSize = (int)fileInfo.Length;
                            fileName = fileInfo.Name;
                            string fileExtension = fileInfo.Extension;
                            if (fileExtension == "")
                            {
                                fileFormat = "";
                            }
                            else
                            {
                                // Example: extension .pdf gives PDF; a name with no extension
                                // gives an empty format.
                                fileFormat = fileExtension.Replace(".", "").ToUpper();
                            }

                            //* 把附件读到一个字节变量中
                            byte[] fileContent;
                            // The whole file is read into memory, since the same bytes feed both
                            // the MD5 hash and SYS_FileContent.
                            BinaryReader fileReader = new BinaryReader(new StreamReader(strFilePath).BaseStream);
                            fileContent = fileReader.ReadBytes((int)(fileInfo.Length));
                            fileReader.Close();

                            //* 计算 MD5 值
                            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                            byte[] hash = md5.ComputeHash(fileContent);
                            // Conversion.Hex gives upper-case digits without a leading zero, so
                            // single-digit bytes are padded and all are lowered: 0x0A gives 0a and
                            // 0xFF gives ff, making 32 characters for the 16-byte hash.
                            foreach (byte b in hash)
                            {
                                if ((Conversion.Hex(b)).ToString().Length == 1)
                                {
                                    md5Value = md5Value + "0" + Conversion.Hex(b).ToString().ToLower();
                                }
                                else
                                {
                                    md5Value = md5Value + Conversion.Hex(b).ToString().ToLower();
                                }
                            }

                            //* 判断附件重复性
                            if (blnCheckRepeatByMD5)
                            {
                                // With MD5 checking on, an existing file row with the same hash,
                                // and with blnCheckRepeatByFileName also the same file name, makes
                                // the record fail; the query runs inside this record's
                                // transaction.
                                if (blnCheckRepeatByFileName)
                                {
                                    sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(md5Value) + " AND SYS_FileName=" + StrHelper.sfGetSqlString(fileName);
                                }
                                else
                                {
                                    sql = "SELECT SYSID FROM MDLS_Literature_File WHERE SYS_MD5=" + StrHelper.sfGetSqlString(md5Value);
                                }
                                command.CommandText = sql;
                                SqlDataReader duplicateReader = command.ExecuteReader();
                                bool blnDuplicate = duplicateReader.Read();
                                duplicateReader.Close();
                                if (blnDuplicate)
                                {
                                    // Raising here sends control to the catch, which rolls back
                                    // the metadata row already written for this record.
                                    Information.Err().Raise(Constants.vbObjectError + 513, "MD5查重", "MD5值(" + md5Value + ")相同的全文文件(" + strFilePath + ")已经存在", null, null);
                                }
                            }

                            #region 只针对附件类型
                            //* A 判断是否在线
                            if (fileFormat.ToLower() == "mlf" || fileFormat.ToLower() == "nh")
                            {
                                // fileFormat is upper case at this point, so lowering it makes the
                                // comparison ignore case; only these two formats set
                                // SYS_ReadOnline to 1.
                                readOnline = 1;
                            }
                            else
                            {
                                readOnline = 0;
                            }
                            #endregion

                            #region 插入附件
                            //* 生成附件文件的访问 URL
                            table = new DataTable();
                            sql = "INSERT INTO MDLS_Literature_File(MetaID) VALUES(" + intMetaSysID + "); SELECT CAST(@@IDENTITY AS int)";
                            command.CommandText = sql;
                            SqlDataReader fileIdReader = command.ExecuteReader();
                            fileIdReader.Read();
                            int intFileSysID = (int)fileIdReader[0];
                            fileIdReader.Close();
                            command.CommandText = "SELECT * FROM MDLS_Literature_File WHERE SYSID=" + intFileSysID;
                            adapter.SelectCommand = command;
                            commandBuilder = new SqlCommandBuilder(adapter);
                            adapter.Fill(table);
                            adapter = new SqlDataAdapter(command);
                            commandBuilder = new SqlCommandBuilder(adapter);
                            adapter.Fill(table);
                            row = table.Rows[0];
                            row["MetaID"] = intMetaSysID;
                            row["Type"] = fileType;  //表示附件的文件格式
                            row["Format"] = fileFormat;  //表示附件的文件格式
                            row["SYS_FileName"] = fileName;
                            row["SYS_FileSize"] = fileSize;
                            row["SYS_MD5"] = md5Value;
                            row["SYS_ReadOnline"] = readOnline;
                            // The file bytes go into the row itself, next to the lowercase MD5
                            // text that the duplicate check compares.
                            row["SYS_FileContent"] = fileContent;
                            adapter.Update(table);
                            #endregion
                        }
                        else
                        {
                            if (blnIgnorePureXml)
                            {
                                Information.Err().Raise(Constants.vbObjectError + 514, "忽略无对象文件的记录", "记录没有对象文件[" + strFilePath + "]，按用户设置被忽略", null, null);
                            }
                        }
                    }
                }

                //* 记录点3
                intTime2CreateFileNode = (int)DateTime.Now.Subtract(dtmStart).TotalSeconds;

                // Committed only after the metadata row and any file row are written; any
                // exception before this leaves nothing of the record in the target.
                transaction.Commit();

                //* 记录点4
                intTime2Trans = (int)DateTime.Now.Subtract(dtmStart).TotalSeconds;
                #endregion
            }
            catch (Exception ex)
            {
                // Rollback discards every statement of this record, including the inserts that
                // produced the identities.
                transaction.Rollback();
                result = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex);
            }

            // Closed on both the success and the rollback path, since the catch does not rethrow.
            connection.Close();

            return result;
        }

        /// <summary>
        /// 功能：下载远程文件到本地
        /// </summary>
        private string sfExecDownloadRemoteFile(string remoteFileName)
        {
            return "";
        }

        /// <summary>
        /// 根据密级字符串，取得对应的密级值
        /// </summary>
        /// <param name="stringMJ">密级字符串</param>
        /// <returns>返回密级值</returns>
        private int sfExecGetSecurityLevel(string stringMJ)
        {
            int result = 0;
            // Lowering changes only Latin codes, so MM and mm both give 2. Listed labels map to
            // levels 0 to 4, and any text not listed also gives 0.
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
        /// 根据字段名，获取数据记录指定字段值
        /// </summary>
        public string SfReadOdbcDataReaderValue(OdbcDataReader reader, string strFieldName)
        {
            string result;
            // GetOrdinal throws IndexOutOfRangeException when the reader has no such column, so a
            // wrong field name surfaces as an exception rather than an empty value; a NULL value
            // gives an empty string.
            if (reader.IsDBNull(reader.GetOrdinal(strFieldName)))
            {
                result = "";
            }
            else
            {
                // Convert.ToString formats numbers and dates with the current culture.
                result = Convert.ToString(reader[strFieldName]);
            }
            return result;
        }

        /// <summary>
        /// 根据记录和对象路径格式化字符串，取得对象路径
        /// </summary>
        /// <param name="reader">数据记录</param>
        /// <param name="formattedProfile">格式化字符串</param>
        /// <returns>返回对象路径</returns>
        public string ExecResolverFormattedProfile(ref OdbcDataReader reader, string formattedProfile)
        {
            // Holds the joined path, or stays empty when parsing fails and blnIgnorePureXml is
            // off.
            string result = ""; //返回值

            // Each part is left({F},n), right({F},n), mid({F},s), mid({F},s,n), {F} for a whole
            // field value, a quoted literal, or bare text, and the results are joined in order.
            // Example: {Dir}+"\"+left({Code},4)+".pdf" with Dir D:\files and Code AB1234 gives
            // D:\files\AB12.pdf.
            try
            {
                // Full-width plus signs count as separators just like ASCII ones, so no literal
                // part can hold a plus sign.
                formattedProfile = formattedProfile.Replace("＋", "+");

                //根据"＋"分割
                string[] parts = formattedProfile.Split('+');

                string fieldName;
                string resolvedPath = "";
                string part;
                int startIndex, endIndex;
                int intStart, intLength;

                //遍历“＋”分割的字符
                foreach (string item in parts)
                {
                    //处理对象文件定义字段中的值
                    part = item.Trim();
                    // An empty part, such as one made by "++" or a trailing '+', raises a format
                    // error. The catch block logs it and returns "" for the whole profile, or fails
                    // the record when records without a file are ignored.
                    if (part == "")
                    {
                        Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "格式错误：" + formattedProfile, null, null);
                    }

                    //取子字符串函数
                    if (part.IndexOf("left(") + 1 == 1)
                    {
                        // Function names match only at the start of the trimmed part and with case
                        // kept, so LEFT( is not recognised and the part is appended as bare text.
                        // The field name lies between the first { and the first }.
                        startIndex = part.IndexOf("{");
                        endIndex = part.IndexOf("}");
                        // A missing brace, braces in reverse order or an empty {} raises a format
                        // error.
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);

                        // Example: left({Code},4) has { at 5 and } at 10, giving field Code, then
                        // the first comma at 11 and the first ) at 13, giving length 4.
                        startIndex = part.IndexOf(",");
                        endIndex = part.IndexOf(")");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        // int.Parse throws FormatException for a non-numeric length, which the
                        // catch handles like the raised format errors.
                        intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

                        if (intLength <= 0)
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "LEFT函数参数错误：" + intLength, null, null);
                        }

                        if (SfReadOdbcDataReaderValue(reader, fieldName) == "")
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "字段值为空：" + fieldName, null, null);
                        }

                        // Strings.Left returns the whole value when it is shorter, so left of AB
                        // with length 4 gives AB.
                        part = Strings.Left(SfReadOdbcDataReaderValue(reader, fieldName), intLength);
                    }
                    // right( is parsed exactly like left( but keeps the last characters;
                    // right({Code},2) on AB1234 gives 34.
                    if (part.IndexOf("right(") + 1 == 1)
                    {
                        startIndex = part.IndexOf("{");
                        endIndex = part.IndexOf("}");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);

                        startIndex = part.IndexOf(",");
                        endIndex = part.IndexOf(")");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));

                        if (intLength <= 0)
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "RIGHT函数参数错误：" + intLength, null, null);
                        }

                        if (SfReadOdbcDataReaderValue(reader, fieldName) == "")
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "字段值为空：" + fieldName, null, null);
                        }

                        part = Strings.Right(SfReadOdbcDataReaderValue(reader, fieldName), intLength);
                    }
                    if (part.IndexOf("mid(") + 1 == 1)
                    {
                        //提取子字符串
                        startIndex = part.IndexOf("{");
                        endIndex = part.IndexOf("}");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        fieldName = part.Substring(startIndex + 1, endIndex - startIndex - 1);

                        // Unlike left and right, mid tests for an empty field value before parsing
                        // its numbers.
                        if (SfReadOdbcDataReaderValue(reader, fieldName) == "")
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "字段值为空：" + fieldName, null, null);
                        }

                        startIndex = part.LastIndexOf(",");
                        endIndex = part.LastIndexOf(")");
                        if (startIndex == -1 || endIndex == -1 || endIndex < startIndex || endIndex == startIndex + 1)
                        {
                            Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "格式错误：" + part, null, null);
                        }
                        // Two different commas mean the three-argument form. Example:
                        // mid({Code},2,3) has commas at 10 and 12 and the last ) at 14, so length
                        // is 3 and start is 2; Strings.Mid counts from 1, so AB1234 gives B12.
                        if (startIndex > part.IndexOf(","))
                        {
                            intLength = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
                            startIndex = part.IndexOf(",");
                            endIndex = part.LastIndexOf(",");
                            intStart = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
                            // The start must be at least 1 and the length not negative; a length
                            // of 0 passes and gives an empty part.
                            if (intStart <= 0 || intLength < 0)
                            {
                                Information.Err().Raise(Constants.vbObjectError + 513, "格式化字符串解析失败", "ID函数参数错误" + intLength, null, null);
                            }
                            part = Strings.Mid(SfReadOdbcDataReaderValue(reader, fieldName), intStart, intLength);
                        }
                        else
                        {
                            // With one comma the number is the start and the rest of the value is
                            // kept: mid({Code},3) on AB1234 gives 1234. The start is not
                            // range-checked here; Strings.Mid throws for a start below 1, and the
                            // catch handles that.
                            intStart = int.Parse(part.Substring(startIndex + 1, endIndex - startIndex - 1));
                            part = Strings.Mid(SfReadOdbcDataReaderValue(reader, fieldName), intStart);
                        }
                    }
                    //提取字段值
                    if (part.IndexOf("{") + 1 == 1)
                    {
                        // A part starting with { names a whole field: all braces are removed and
                        // the rest is read as the field name, so {Dir} gives the Dir value.
                        part = part.Replace("{", "");
                        part = part.Replace("}", "");
                        part = SfReadOdbcDataReaderValue(reader, part);
                    }
                    //提取字符
                    if (part.IndexOf("\"") + 1 == 1)
                    {
                        // A part starting with a quote is a literal and every quote in it is
                        // removed, so the part "\" yields a single backslash.
                        part = part.Replace("\"", "");
                    }
                    //拼装字符串
                    resolvedPath = resolvedPath + part;
                }
                // Parts matching no form, such as .pdf written without quotes, were appended
                // unchanged, so a path can also be built from plain text alone.
                result = resolvedPath;
            }
            catch (Exception ex)
            {
                //写错误日志
                ErrorProcessor.sfWriteErrorLog(ex);
                //* 忽略无对象文件的记录时，解析失败的记录不导入
                if (blnIgnorePureXml) throw;
            }
            // When parsing failed with blnIgnorePureXml off, this is an empty string, which
            // ExecSingleIdts treats as no object file.
            return result;
        }

        /// <summary>
        /// 根据记录和对象路径格式化字符串，取得对象路径
        /// </summary>
        /// <param name="reader">数据记录</param>
        /// <param name="formattedProfile">格式化字符串</param>
        /// <param name="odlValue">从XHTML文件里截取旧字符串的开始标识</param>
        /// <param name="newValue">替换后的字符串</param>
        /// <returns>返回对象路径</returns>
        public string ExecResolverWebPathProfile(ref OdbcDataReader reader, string formattedProfile, string odlValue, string newValue)
        {
            // Stays empty unless a page is fetched from the resolved URL and the text taken from
            // it names an existing file.
            string result = ""; //返回值

            try
            {
                // The profile must resolve to an absolute URL; an empty or relative result makes
                // the Uri constructor throw, which is logged and leaves the result empty.
                string webUrl = ExecResolverFormattedProfile(ref reader, formattedProfile);

                WebClient webClient = new WebClient();
                string content = webClient.DownloadString(new Uri(webUrl));
                // Takes the text on one line between a > and the last < after it. Example:
                // <path>D:\a.pdf</path> gives D:\a.pdf. With no match the value is empty and
                // File.Exists returns false for it.
                content = Regex.Match(content, "(?<=\\>).*(?=\\<)").Value;
                if (File.Exists(content))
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
        #region 文献增量索引服务
        /// <summary>
        /// Raised once at the start of ExecIndexData, before the connection test.
        /// </summary>
        public delegate void beginIndexEventEventHandler();

        /// <summary>
        /// 执行索引事件
        /// </summary>
        private beginIndexEventEventHandler beginIndexEventEvent;

        /// <summary>
        /// 执行索引事件
        /// </summary>
        public event beginIndexEventEventHandler beginIndexEvent
        {
            add
            {
                beginIndexEventEvent = (beginIndexEventEventHandler)System.Delegate.Combine(beginIndexEventEvent, value);
            }
            remove
            {
                beginIndexEventEvent = (beginIndexEventEventHandler)System.Delegate.Remove(beginIndexEventEvent, value);
            }
        }

        /// <summary>
        /// Gets intTotal as the caller set it, plus the running success and failure counts; raised
        /// after every record read.
        /// </summary>
        public delegate void updateIndexEventEventHandler(int intTotal, int intSuccess, int intFailure);

        private updateIndexEventEventHandler updateIndexEventEvent;

        public event updateIndexEventEventHandler updateIndexEvent
        {
            add
            {
                updateIndexEventEvent = (updateIndexEventEventHandler)System.Delegate.Combine(updateIndexEventEvent, value);
            }
            remove
            {
                updateIndexEventEvent = (updateIndexEventEventHandler)System.Delegate.Remove(updateIndexEventEvent, value);
            }
        }

        /// <summary>
        /// Carries a report text and the position reached, so the caller can store lastIndexInfo
        /// and resume from it.
        /// </summary>
        public delegate void endIndexEventEventHandler(string reportInfo, string lastIndexInfo);

        private endIndexEventEventHandler endIndexEventEvent;

        public event endIndexEventEventHandler endIndexEvent
        {
            add
            {
                endIndexEventEvent = (endIndexEventEventHandler)System.Delegate.Combine(endIndexEventEvent, value);
            }
            remove
            {
                endIndexEventEvent = (endIndexEventEventHandler)System.Delegate.Remove(endIndexEventEvent, value);
            }
        }

        /// <summary>
        /// Set by the caller before ExecIndexData: the server supplies the compute unit the records
        /// go to, and lingoTable gives the index table name and its field order.
        /// </summary>
        public DistributedServer lingoServer;
        public TableInfo lingoTable;
        /// <summary>
        /// Written into column 0 of every index record.
        /// </summary>
        public int pID = 0;
        /// <summary>
        /// Maps source field names to field info; entries with a non-blank VirtualField name the
        /// index column that receives the value.
        /// </summary>
        public Dictionary<string, LingoFieldInfo> fieldDictionary;
        /// <summary>
        /// Only passed back in events; ExecIndexData does not compute it, so the caller sets it,
        /// for example from ExecCalcUnIndex.
        /// </summary>
        public int intTotal = 0;

        /// <summary>
        /// 最后索引信息
        /// </summary>
        public string lastIndexInfo;

        /// <summary>
        /// 功能：执行非实时索引
        /// </summary>
        /// <returns>整型</returns>
        public int ExecCalcUnIndex(string lastIndexInfo)
        {
            // Counts the source rows after a position the caller passes; with ID>100 the statement
            // is SELECT COUNT(*) FROM t WHERE ID>100, and an empty position counts every row.
            try
            {
                if (ValidConnection() == "")
                {
                    //* 计算尚未索引的记录数
                    string sql = "SELECT COUNT(*) FROM " + Source_RecordSet;
                    // This parameter hides the lastIndexInfo field, so the count uses only what
                    // the caller passes in.
                    if (lastIndexInfo != "")
                    {
                        sql = sql + " WHERE " + lastIndexInfo;
                    }
                    OdbcConnection connection = new OdbcConnection(Source_ConnectionString);
                    connection.Open();
                    // Convert.ToInt32 accepts whichever integer type the driver returns for
                    // COUNT(*).
                    int intCount = Convert.ToInt32(new OdbcCommand(sql, connection).ExecuteScalar());
                    connection.Close();
                    return intCount;
                }
                return 0;
            }
            catch (Exception)
            {
                // Any failure returns 0, the same value as having nothing left to index.
                return 0;
            }
        }

        /// <summary>
        /// 功能：记录索引
        /// </summary>
        public void ExecIndexData()
        {
            try
            {
                // Raised before the connection test, so handlers see it even when the run cannot
                // start.
                if (beginIndexEventEvent != null)
                {
                    beginIndexEventEvent();
                }

                if (ValidConnection() == "")
                {
                    // One compute unit serves the whole run, including the final Compact.
                    IComputeUnit lingDisp = lingoServer.GetDistributedServer();
                    //* 索引记录：字段为索引表的全部字段，每次只索引一条
                    Records lingRs = new Records();
                    // Index records take the width and field order of lingoTable; vFieldDictionary
                    // maps each field name to its column, and a repeated field name throws on Add
                    // and ends the run through the catch.
                    string[] fieldNames = new string[lingoTable.Fields.Count];
                    Dictionary<string, int> vFieldDictionary = new Dictionary<string, int>();
                    for (int i = 0; i <= lingoTable.Fields.Count - 1; i++)
                    {
                        fieldNames[i] = lingoTable.Fields[i].Name;
                        vFieldDictionary.Add(lingoTable.Fields[i].Name, i);
                    }
                    lingRs.FieldNames = fieldNames;
                    // A single-row record is reused for every source row; ExecIndexSingleData
                    // clears and refills it each time.
                    lingRs.Values = new string[][] { new string[lingoTable.Fields.Count] };

                    //* 从上次索引的位置开始
                    string sql = "SELECT * FROM " + Source_RecordSet;
                    // The field is read here, not a parameter, so a run continues from where the
                    // previous one stopped when the caller keeps the instance or restores the
                    // field.
                    if (lastIndexInfo != "")
                    {
                        sql = sql + " WHERE " + lastIndexInfo;
                    }
                    //* 按ID顺序读取，最后读到的ID即为下次索引的起点
                    sql = sql + " ORDER BY " + Source_IdField;

                    int intSuccess = 0;
                    int intFailure = 0;
                    int intErrorCount = 0;
                    OdbcConnection connection = new OdbcConnection(Source_ConnectionString);
                    connection.Open();
                    OdbcDataReader reader = new OdbcCommand(sql, connection).ExecuteReader();
                    // The run stops after 10 failures in a row; a success resets the count, so 9
                    // failures, a success and 9 more failures keep it going.
                    while (intErrorCount < 10 && reader.Read())
                    {
                        string reportInfo = ExecIndexSingleData(lingDisp, lingRs, reader, vFieldDictionary, lingoTable.Name);
                        if (reportInfo != "")
                        {
                            if (raiseErrorInfoEvent != null)
                            {
                                raiseErrorInfoEvent(reportInfo);
                            }
                            intFailure = intFailure + 1;
                            intErrorCount = intErrorCount + 1;
                            // On the tenth failure in a row the stop notice is raised here; the
                            // loop then ends and the summary after it is raised as well, so
                            // endIndexEvent fires twice in that case.
                            if (intErrorCount == 10 && endIndexEventEvent != null)
                            {
                                endIndexEventEvent("检测到连续错误，索引操作被自动终止。", lastIndexInfo);
                            }
                        }
                        else
                        {
                            intSuccess = intSuccess + 1;
                            intErrorCount = 0;
                        }

                        if (updateIndexEventEvent != null)
                        {
                            updateIndexEventEvent(intTotal, intSuccess, intFailure);
                        }
                        // The position moves after every row read, failed ones included; the
                        // condition is the ID field name, >, and the row's ID value passed through
                        // StrHelper.sfGetSqlString.
                        lastIndexInfo = Source_IdField + ">" + StrHelper.sfGetSqlString(reader[Source_IdField].ToString());
                    }
                    // After the loop the index table is compacted on every connected run,
                    // including one stopped by errors, before the summary is raised.
                    reader.Close();
                    connection.Close();

                    //* 压缩索引
                    lingDisp.Compact(lingoTable.Name);
                    if (endIndexEventEvent != null)
                    {
                        endIndexEventEvent("共索引数据" + intTotal + "条，成功" + intSuccess + "条，失败" + intFailure + "条。", lastIndexInfo);
                    }
                }
                else if (endIndexEventEvent != null)
                {
                    // A failed connection test raises only this notice and returns the position
                    // unchanged.
                    endIndexEventEvent("连接数据源失败，索引操作无法进行。", lastIndexInfo);
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the server lookup to Compact, ends the run and reports the
                // position reached so far.
                if (raiseErrorInfoEvent != null)
                {
                    raiseErrorInfoEvent(ex.Message);
                }
                if (endIndexEventEvent != null)
                {
                    endIndexEventEvent("执行异常，错误描述：" + ex.Message, lastIndexInfo);
                }
            }
        }

        /// <summary>
        /// 功能：索引一条记录，虚拟字段相同的源字段值以空格连接；成功返回空字符串
        /// </summary>
        private string ExecIndexSingleData(IComputeUnit dispatcher, Records lingRs, OdbcDataReader reader, Dictionary<string, int> vFieldDictionary, string vTableName)
        {
            string result = "";
            try
            {
                // Columns from 1 are cleared each time because values are appended below; column 0
                // is overwritten with pID.
                for (int i = 1; i <= lingRs.Values[0].Length - 1; i++)
                {
                    lingRs.Values[0][i] = "";
                }
                lingRs.Values[0][0] = pID.ToString();
                // Several source fields can share one virtual field. Example: Title A&B and
                // SubTitle C# both mapped to column T give AB C, since & and # are stripped and
                // values are joined with a space.
                foreach (KeyValuePair<string, LingoFieldInfo> fieldKeyValue in fieldDictionary)
                {
                    if (fieldKeyValue.Value.VirtualField.Trim() != "")
                    {
                        // A VirtualField that names no index column throws KeyNotFoundException,
                        // and its message becomes this record's failure text.
                        int icolIndex = vFieldDictionary[fieldKeyValue.Value.VirtualField];
                        string value = Regex.Replace(StrHelper.sfGetFieldValue(reader, fieldKeyValue.Key).Trim(), "[&#]", "");
                        lingRs.Values[0][icolIndex] = lingRs.Values[0][icolIndex] == "" ? value : lingRs.Values[0][icolIndex] + " " + value;
                    }
                }
                // Any exception from the index call is also returned as text, so ExecIndexData
                // counts it as a failure instead of ending the run.
                dispatcher.Index(vTableName, lingRs);
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            return result;
        }
        #endregion
    }
}
