/*
 * Runs the SQL Server, ODBC and Kbase DataBridge source adapters against the shared
 * SqlServerFixture. Each test puts the same three rows into its own source table, browses that
 * source through the adapter, imports into the MDLS target, and then checks both the target tables
 * and the messages the adapter raised. Bridge builds the settings each adapter is constructed
 * from, and SourceRows and FullText supply the data. AssertImported and ReimportWithProfile hold
 * the checks the tests share. Each source table's name is put into its titles, which keeps rows
 * from different tests apart in the one MDLS database that every test in the SqlServer collection
 * writes to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using CalvaZa.Lingo;
using CalvaZa.NDataBridge;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Xunit;

namespace CalvaZa.Tests
{
    [Collection("SqlServer")]
    public class BridgeTests
    {
        private readonly SqlServerFixture l_Db;

        public BridgeTests(SqlServerFixture db)
        {
            l_Db = db;
            // Called in each test class constructor, so every test runs under the culture the
            // fixture sets, whatever ran before it.
            SqlServerFixture.UseChineseCulture();
        }

        /// <summary>
        /// Settings shared by the bridges: the MDLS target, Title as the title on both sides, and a
        /// mapping in which the target's Keyword is a multi-value field.
        /// </summary>
        private DataBridge Bridge(string recordSet)
        {
            DataBridge bridge = new DataBridge();
            bridge.Target_ConnectionString = l_Db.ConnectionString("MDLS");
            bridge.Target_DatabaseCode = "MDLS";
            bridge.Target_TitleField = "Title";
            bridge.Source_RecordSet = recordSet;
            bridge.Source_TitleField = "Title";
            // MJ holds each row's security text; row 1's '秘密' is expected to arrive as
            // SYS_Security_Level 2.
            bridge.Source_SecurityField = "MJ";
            // The first import runs with fetch mode 3; ReimportWithProfile switches to mode 1
            // later.
            bridge.Source_objFile_FetchMode = 3;
            // The profile is a template over source columns, here just FilePath, so row 1 points
            // at the file FullText wrote.
            bridge.Source_objFileProfile = "{FilePath}";
            bridge.FieldMapping = new DataTable();
            bridge.FieldMapping.Columns.Add("SourceField");
            bridge.FieldMapping.Columns.Add("TargetField");
            bridge.FieldMapping.Rows.Add("Title", "Title");
            // Keywords feeds the target's Keyword; on import the separators in the source text
            // become ';'.
            bridge.FieldMapping.Rows.Add("Keywords", "Keyword");
            // Year is an int column mapped to PubDate, which AssertImported reads back as the
            // string "2020".
            bridge.FieldMapping.Rows.Add("Year", "PubDate");
            // The structure row is inserted only when no Keyword row exists, so the three tests
            // calling this do not add duplicates to the shared MDLS database.
            if (Convert.ToInt32(l_Db.Scalar("MDLS", "SELECT COUNT(*) FROM MDLS_Database_Structure WHERE Field='Keyword'")) == 0)
            {
                // Scalar also runs statements that return no value, such as this INSERT and the
                // CREATE TABLE calls.
                l_Db.Scalar("MDLS", "INSERT INTO MDLS_Database_Structure(Field, DataType, Lang) VALUES('Keyword', 2, '')");
            }
            return bridge;
        }

        /// <summary>
        /// Six columns, which is why every adapter is expected to report six fields; the caller
        /// puts the table name in front.
        /// </summary>
        private const string SourceTable = " (ID int PRIMARY KEY, Title nvarchar(200), Keywords nvarchar(200), MJ nvarchar(10), FilePath nvarchar(200), Year int)";

        /// <summary>
        /// Three source rows: one with a file and a space-separated keyword list, one without a
        /// title, one with Chinese commas.
        /// </summary>
        private static string[] SourceRows(string table, string file)
        {
            // Row 1's keywords contain a double space and row 3's a Chinese comma, yet both must
            // split with no empty value ("数据;仓库;挖掘", "知识;管理"). Row 2's NULL title makes it the
            // single failure out of three.
            return new string[]
            {
                "INSERT INTO " + table + " VALUES(1, '" + table + "数据仓库', '数据 仓库  挖掘', '秘密', '" + file + "', 2020)",
                "INSERT INTO " + table + " VALUES(2, NULL, '无题', 'gk', NULL, 2021)",
                "INSERT INTO " + table + " VALUES(3, '" + table + "知识管理', '知识，管理', '公开', NULL, 2022)"
            };
        }

        /// <summary>
        /// Runs an import and checks what the three source rows left in the target.
        /// </summary>
        private void AssertImported(string table, string file, List<string> messages)
        {
            // Row 2 is rejected by its position, and the summary counts 3 processed, 2 succeeded
            // and 1 failed.
            Assert.Contains("第2条记录没有标题，程序拒绝导入！", messages);
            Assert.Contains("本次操作共处理记录3条，其中成功2条，失败1条，详细错误信息请查看执行日志。", messages);
            Assert.Equal("数据;仓库;挖掘", l_Db.Scalar("MDLS", "SELECT Keyword FROM MDLS_Literature_Metadata WHERE Title='" + table + "数据仓库'"));
            Assert.Equal("知识;管理", l_Db.Scalar("MDLS", "SELECT Keyword FROM MDLS_Literature_Metadata WHERE Title='" + table + "知识管理'"));
            Assert.Equal("2020", l_Db.Scalar("MDLS", "SELECT PubDate FROM MDLS_Literature_Metadata WHERE Title='" + table + "数据仓库'"));
            // Row 1's MJ value '秘密' becomes security level 2.
            Assert.Equal(2, l_Db.Scalar("MDLS", "SELECT SYS_Security_Level FROM MDLS_Literature_Metadata WHERE Title='" + table + "数据仓库'"));
            // Only the file's name, without its folder, is stored in MDLS_Literature_File, joined
            // to the metadata row by MetaID = SYSID.
            Assert.Equal(Path.GetFileName(file), l_Db.Scalar("MDLS", "SELECT f.SYS_FileName FROM MDLS_Literature_File f, MDLS_Literature_Metadata m WHERE f.MetaID=m.SYSID AND m.Title='" + table + "数据仓库'"));
        }

        /// <summary>
        /// Imports again, ignoring records without a file, with a file profile that cannot be
        /// read, then with fetch mode 1, which stores the file's content (the caller's
        /// finishTransOne handler opens the file alone).
        /// </summary>
        private static void ReimportWithProfile(DataBridge bridge, Action import, List<string> messages)
        {
            // Clearing once is enough, because Assert.Contains only needs each summary to be
            // present and the two runs below report different counts.
            messages.Clear();
            bridge.blnIgnorePureXml = true;
            // With '+' appended to the profile, all three rows are expected to fail, including the
            // two that passed before; blnIgnorePureXml stays true for both runs below.
            bridge.Source_objFileProfile = "{FilePath}+";
            import();
            Assert.Contains("本次操作共处理记录3条，其中成功0条，失败3条，详细错误信息请查看执行日志。", messages);
            // Restoring the profile and switching to fetch mode 1 is expected to bring back the
            // 2-of-3 result.
            bridge.Source_objFileProfile = "{FilePath}";
            bridge.Source_objFile_FetchMode = 1;
            import();
            Assert.Contains("本次操作共处理记录3条，其中成功2条，失败1条，详细错误信息请查看执行日志。", messages);
        }

        private string FullText(string name)
        {
            // The file holds only its own name as text; the returned full path is the value that
            // goes into the FilePath column.
            string file = Path.Combine(l_Db.DataFolder, name + ".pdf");
            File.WriteAllText(file, name);
            return file;
        }

        [Fact]
        public void SqlServerSourceIsBrowsedAndImported()
        {
            // The rows are written into Src through the fixture, and the adapter later reads them
            // back through its own connection.
            string file = FullText("MsSqlPapers");
            l_Db.Scalar("Src", "CREATE TABLE MsSqlPapers" + SourceTable);
            foreach (string row in SourceRows("MsSqlPapers", file)) l_Db.Scalar("Src", row);

            DataBridge settings = Bridge("MsSqlPapers");
            settings.Source_HostDsnService = l_Db.DataSource;
            settings.Source_Account = "sa";
            settings.Source_Password = "sa";
            // This database does not exist, so the first ValidConnection must return an error text
            // instead of "".
            settings.Source_Database = "Srcx";
            IdtsMsSql bridge = new IdtsMsSql(settings);
            Assert.NotEqual("", bridge.ValidConnection());

            // With no database selected, the adapter can still list the server's databases.
            bridge.Source_Database = "";
            Assert.True(ContainsValue(bridge.GetDatabaseList(), "Src"));
            bridge.Source_Database = "Src";
            Assert.Equal("", bridge.ValidConnection());
            Assert.True(ContainsValue(bridge.GetRecordSetList(), "MsSqlPapers"));
            // The six fields come from SourceTable; Title is reported as UT_TEXT, and the primary
            // key ID as UX_NORMAL.
            Assert.Equal(6, bridge.GetFieldList().Count);
            Assert.Equal(UNIFIELDTYPE.UT_TEXT, bridge.GetFieldInfo("Title").UniDataType);
            Assert.Equal(UNIINDEXTYPE.UX_NORMAL, bridge.GetFieldInfo("ID").UniIndexType);
            Assert.Equal(3, bridge.ExecPreview().Rows.Count);

            List<string> messages = new List<string>();
            // Per-record errors and the closing summary both go into one list, which
            // AssertImported then searches.
            bridge.raiseErrorInfo += messages.Add;
            bridge.finishTransAll += messages.Add;
            bridge.ExecIDts();
            AssertImported("MsSqlPapers", file, messages);
            // The handler is added after the first import, so only the reimports run it.
            // FileShare.None makes File.Open throw if another handle to the file is still open
            // when a record finishes.
            bridge.finishTransOne += delegate { File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close(); };
            ReimportWithProfile(bridge, bridge.ExecIDts, messages);
        }

        [Fact]
        public void OdbcSourceIsBrowsedAndImported()
        {
            string file = FullText("OdbcPapers");
            List<string> statements = new List<string> { "CREATE TABLE OdbcPapers" + SourceTable };
            statements.AddRange(SourceRows("OdbcPapers", file));
            // The fixture registers the CalvaZaOdbc data source and runs the statements through
            // it.
            l_Db.AddOdbcSource("CalvaZaOdbc", statements.ToArray());

            DataBridge settings = Bridge("OdbcPapers");
            settings.Source_HostDsnService = "CalvaZaOdbc";
            IdtsOdbc bridge = new IdtsOdbc(settings);

            // ODBC needs no account or database here; the data source name alone is expected to
            // connect.
            Assert.Equal("", bridge.ValidConnection());
            // For ODBC, the database list is the list of data source names.
            Assert.True(ContainsValue(bridge.GetDatabaseList(), "CalvaZaOdbc"));
            // Without user-level data sources the machine's are still listed.
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\ODBC\\ODBC.INI\\ODBC Data Sources");
            Assert.True(ContainsValue(bridge.GetDatabaseList(), "CalvaZaOdbc"));
            Assert.Equal(6, bridge.GetFieldList().Count);
            // The false condition goes before a query's ORDER BY.
            bridge.Source_QueryExp = "SELECT * FROM OdbcPapers ORDER BY ID";
            Assert.Equal(6, bridge.GetFieldList().Count);
            bridge.Source_QueryExp = "";
            Assert.Equal(UNIFIELDTYPE.UT_NUMERIC, bridge.GetFieldInfo("Year").UniDataType);
            Assert.Equal(UNIINDEXTYPE.UX_NORMAL, bridge.GetFieldInfo("ID").UniIndexType);
            // With Source_QueryExp back to "", ValidSqlExp is expected to return 1.
            Assert.Equal(1, bridge.ValidSqlExp());
            Assert.Equal(3, bridge.ExecPreview().Rows.Count);

            List<string> messages = new List<string>();
            bridge.raiseErrorInfo += messages.Add;
            bridge.finishTransAll += messages.Add;
            bridge.ExecIDts();
            AssertImported("OdbcPapers", file, messages);
            bridge.finishTransOne += delegate { File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close(); };
            ReimportWithProfile(bridge, bridge.ExecIDts, messages);

            // IM002 is the ODBC state for a data source name that cannot be found; the error text
            // is expected to contain it.
            settings.Source_HostDsnService = "NoSuchDsn";
            Assert.Contains("IM002", new IdtsOdbc(settings).ValidConnection());
        }

        [Fact]
        public void KbaseSourceIsBrowsedAndImported()
        {
            string file = FullText("KbasePapers");
            // Kbase takes its own DDL, so SourceTable is not reused, but the six column names
            // match it.
            List<string> statements = new List<string> { "CREATE TABLE KbasePapers (ID INTEGER, Title CHAR(200), Keywords MVCHAR, MJ CHAR(10), FilePath CHAR(200), Year INTEGER)" };
            statements.AddRange(SourceRows("KbasePapers", file));
            l_Db.KbaseExec("kbhost", statements.ToArray());

            DataBridge settings = Bridge("KbasePapers");
            settings.Source_HostDsnService = "kbhost";
            IdtsKbase bridge = new IdtsKbase(settings);

            Assert.Equal("", bridge.ValidConnection());
            Assert.True(ContainsValue(bridge.GetRecordSetList(), "KbasePapers"));
            Assert.Equal(6, bridge.GetFieldList().Count);
            LingoFieldInfo title = bridge.GetFieldInfo("Title");
            Assert.Equal(LingoFieldInfo.UNI_DATATYPE.dtString, title.UniDataType);
            // The CHAR(200) declaration is reported as the field length.
            Assert.Equal(200, title.Length);
            Assert.Equal(1, bridge.ValidSqlExp());
            Assert.Equal(3, bridge.ExecPreview().Rows.Count);

            List<string> messages = new List<string>();
            bridge.raiseErrorInfo += messages.Add;
            bridge.finishTransAll += messages.Add;
            // The Kbase adapter gets the same import check as the others, but no reimport.
            bridge.ExecIDts();
            AssertImported("KbasePapers", file, messages);

            // An unknown host must produce a non-empty error text; the call must not throw.
            settings.Source_HostDsnService = "nohost";
            Assert.NotEqual("", new IdtsKbase(settings).ValidConnection());
            // A host file that is not a database makes the connect call throw; the SQL Server
            // stand-in shares the folder, so the file goes at once.
            string badHost = Path.Combine(l_Db.DataFolder, "badhost.db");
            File.WriteAllText(badHost, "不是数据库");
            settings.Source_HostDsnService = "badhost";
            string error = new IdtsKbase(settings).ValidConnection();
            File.Delete(badHost);
            Assert.NotEqual("", error);
        }

        /// <summary>
        /// Items are compared by ToString with ordinal string equality, so any item type in the
        /// Visual Basic Collection works; an empty collection gives false.
        /// </summary>
        private static bool ContainsValue(Collection items, string value)
        {
            foreach (object item in items)
            {
                if (item.ToString() == value) return true;
            }
            return false;
        }
    }
}
