/*
 * Runs the Lingo search stack against the same twelve rows held in SQL Server, an ODBC source and
 * a KBase database, then checks the condition strings SQLBuilder emits for each source type.
 * Project saves a LingoProject describing the source table into EasySite2 and reloads it.
 * SingleSearch queries through that project and fills ResultTable, and RecordProcessor fetches one
 * record's detail. Titles runs a search and collects ChiefTitle_Col, so assertions compare titles
 * in result order.
 */
using System.Collections.Generic;
using System.Data;
using CalvaZa.Globals;
using CalvaZa.Lingo;
using CalvaZa.NDataBridge;
using CalvaZa.Search;
using Xunit;

namespace CalvaZa.Tests
{
    [Collection("SqlServer")]
    public class SearchTests
    {
        private readonly SqlServerFixture l_Db;

        public SearchTests(SqlServerFixture db)
        {
            l_Db = db;
            SqlServerFixture.UseChineseCulture();
        }

        /// <summary>
        /// The KBase test uses its own CHAR/TEXT layout instead.
        /// </summary>
        private const string SourceTable = " (ID int PRIMARY KEY, Title nvarchar(200), Author nvarchar(50), MJ nvarchar(10))";

        /// <summary>
        /// Four papers on data warehouses and mining, then eight on databases.
        /// </summary>
        private static string[] Rows(string table)
        {
            List<string> rows = new List<string>
            {
                "INSERT INTO " + table + " VALUES(1, '数据仓库原理', '张三', '秘密')",
                "INSERT INTO " + table + " VALUES(2, '数据挖掘导论', '李四', '公开')",
                "INSERT INTO " + table + " VALUES(3, '仓库管理', '王五', '公开')",
                "INSERT INTO " + table + " VALUES(4, '数据仓库与挖掘', '赵六', 'nb')"
            };
            // IDs 5 to 12 all have titles starting with the same word as IDs 1, 2 and 4, which
            // gives the prefix search its 11 matches; their MJ is empty.
            for (int i = 5; i <= 12; i++)
            {
                rows.Add("INSERT INTO " + table + " VALUES(" + i + ", '数据库系统" + i + "', '作者" + i + "', '')");
            }
            return rows.ToArray();
        }

        /// <summary>
        /// A saved search project over the table, loaded back by its ID: ID identifies a record,
        /// Title is its title, Author (without a caption) and MJ, its security level, show in the
        /// detail, and the full-text link is built from the ID.
        /// </summary>
        private LingoProject Project(int type, string host, string table)
        {
            LingoProject project = new LingoProject { Title = "检索" + table };
            project.Source_DataType = type;
            project.Source_HostDsnService = host;
            project.Source_Account = "sa";
            project.Source_Password = "sa";
            project.Source_Database = "Src";
            project.Source_RecordSet = table;
            // The link is a quoted literal joined with {ID}, so ID 1 gives /files/1.pdf.
            project.Source_objFileProfile = "\"/files/\"+{ID}+\".pdf\"";
            project.Source_FieldInfo.Add("ID", new LingoFieldInfo { FieldName = "ID", FieldCaption = "编号", IsIdentifier = true, UniDataType = (int)SQLFieldDataType.SQL_Number });
            project.Source_FieldInfo.Add("Title", new LingoFieldInfo { FieldName = "Title", FieldCaption = "题名", IsTitleField = true, UniDataType = (int)SQLFieldDataType.SQL_Char });
            project.Source_FieldInfo.Add("Author", new LingoFieldInfo { FieldName = "Author", IsShowInDetail = true, UniDataType = (int)SQLFieldDataType.SQL_Char });
            project.Source_FieldInfo.Add("MJ", new LingoFieldInfo { FieldName = "MJ", FieldCaption = "密级", IsSecurityField = true, UniDataType = (int)SQLFieldDataType.SQL_Char });
            project.Save(l_Db.ConnectionString("EasySite2"));
            // Returns the project reloaded under the highest ID, so tests see what Save stored
            // rather than the in-memory object.
            return new LingoProject((int)l_Db.Scalar("EasySite2", "SELECT MAX(ID) FROM Lingo_Project"), l_Db.ConnectionString("EasySite2"));
        }

        private static List<string> Titles(SingleSearch search)
        {
            // A failed search fails the test with ErrorInfo as the message.
            Assert.True(search.ExecSingleSearch(), search.ErrorInfo);
            List<string> titles = new List<string>();
            foreach (DataRow row in search.ResultTable.Rows)
            {
                titles.Add(row["ChiefTitle_Col"].ToString());
            }
            return titles;
        }

        /// <summary>
        /// Two words, a second search narrowing the first, a page past the first, and no word.
        /// </summary>
        private static void AssertSearches(LingoProject project)
        {
            SingleSearch search = new SingleSearch(project) { DirectSearch = false, Field = "Title", Word = "数据 AND 仓库", Operator = "模糊匹配" };
            // Both words must occur in the title: IDs 1 and 4 match, while ID 2 and ID 3 each have
            // only one of them.
            Assert.Equal(new[] { "数据仓库原理", "数据仓库与挖掘" }, Titles(search));
            Assert.Equal(2, search.RecCount);
            DataRow first = search.ResultTable.Rows[0];
            Assert.Equal("1", first["IdentifierValue"]);
            // The detail joins the values of the detail and security fields with a single space.
            Assert.Equal("张三 秘密", first["DetailInfo_Col"]);
            Assert.Equal("/files/1.pdf", first["FulltextLink_Col"]);

            search.SecondSearch = true;
            search.Relation = "AND";
            search.Word = "挖掘";
            // SecondSearch with Relation AND narrows the previous result by the new word, leaving
            // only ID 4.
            Assert.Equal(new[] { "数据仓库与挖掘" }, Titles(search));

            search = new SingleSearch(project) { DirectSearch = false, Field = "Title", Word = "数据", Operator = "前向匹配", PageSize = 3, PageIndex = 2 };
            // Prefix matching finds 11 rows (IDs 1, 2, 4 and 5 to 12); page 2 of size 3 holds the
            // 4th to 6th of them, IDs 5, 6 and 7, so pages count from 1.
            Assert.Equal(new[] { "数据库系统5", "数据库系统6", "数据库系统7" }, Titles(search));
            Assert.Equal(11, search.RecCount);

            search = new SingleSearch(project) { DirectSearch = false, Field = "Title", Word = "", PageSize = 2 };
            // An empty word matches all 12 rows, and the first page of two holds IDs 1 and 2.
            Assert.Equal(new[] { "数据仓库原理", "数据挖掘导论" }, Titles(search));
            Assert.Equal(12, search.RecCount);
        }

        [Fact]
        public void SqlServerProjectIsSearched()
        {
            l_Db.Scalar("Src", "CREATE TABLE SearchMsSql" + SourceTable);
            foreach (string sql in Rows("SearchMsSql")) l_Db.Scalar("Src", sql);
            LingoProject project = Project(0, l_Db.DataSource, "SearchMsSql");
            AssertSearches(project);

            project.SearchInBestMode = true;
            SingleSearch search = new SingleSearch(project) { DirectSearch = false, Field = "Title", Word = "", PageSize = 2, PageIndex = 2 };
            // In best mode, page 2 of size 2 is IDs 3 and 4.
            Assert.Equal(new[] { "仓库管理", "数据仓库与挖掘" }, Titles(search));

            // A condition naming a missing column makes the query fail: ExecSingleSearch returns
            // false and sets ErrorInfo instead of throwing.
            search = new SingleSearch(project) { LastCondition = "NoSuchField = 1" };
            Assert.False(search.ExecSingleSearch());
            Assert.NotEqual("", search.ErrorInfo);
        }

        [Fact]
        public void OdbcProjectIsSearched()
        {
            List<string> statements = new List<string> { "CREATE TABLE SearchOdbc" + SourceTable };
            statements.AddRange(Rows("SearchOdbc"));
            // The fixture runs the statements through the ODBC source, and the project refers to
            // it by that source name.
            l_Db.AddOdbcSource("CalvaZaSearch", statements.ToArray());
            AssertSearches(Project(1, "CalvaZaSearch", "SearchOdbc"));
        }

        [Fact]
        public void KbaseProjectIsSearched()
        {
            List<string> statements = new List<string> { "CREATE TABLE SearchKbase (ID CHAR(10), Title TEXT, Author CHAR(50), MJ CHAR(10))" };
            statements.AddRange(Rows("SearchKbase"));
            l_Db.KbaseExec("kbsearch", statements.ToArray());
            LingoProject project = Project(3, "kbsearch", "SearchKbase");
            // KBase columns are CHAR and TEXT, so the ID and Title types are changed and the
            // project saved again before searching.
            project.Source_FieldInfo["ID"].UniDataType = (int)SQLFieldDataType.SQL_Char;
            project.Source_FieldInfo["Title"].UniDataType = (int)SQLFieldDataType.SQL_Text;
            project.Save(l_Db.ConnectionString("EasySite2"));

            SingleSearch search = new SingleSearch(project) { DirectSearch = false, Field = "Title", Word = "数据 AND 仓库", Operator = "模糊匹配" };
            Assert.Equal(new[] { "数据仓库原理", "数据仓库与挖掘" }, Titles(search));
            Assert.Equal(2, search.RecCount);
            Assert.Equal("张三 秘密", search.ResultTable.Rows[0]["DetailInfo_Col"]);
            Assert.Equal("/files/1.pdf", search.ResultTable.Rows[0]["FulltextLink_Col"]);
        }

        [Fact]
        public void RecordDetailHasItsSecurityLevelAndFullTextLink()
        {
            l_Db.Scalar("Src", "CREATE TABLE DetailMsSql" + SourceTable);
            foreach (string sql in Rows("DetailMsSql")) l_Db.Scalar("Src", sql);
            LingoProject project = Project(0, l_Db.DataSource, "DetailMsSql");

            // Loads record 4 by project ID, identifier field and value.
            RecordProcessor record = new RecordProcessor(project.ID, 0, "ID", "4");
            record.ExecFetchDetailInfo(false);
            Assert.Equal("数据仓库与挖掘", record.ChiefTitle);
            Assert.Equal("nb", record.SecretLevel);
            // MJ "nb" maps to security code 1 and its level name.
            Assert.Equal(1, record.SecurityLevelCode);
            Assert.Equal("内部", record.SecurityLevelName);
            Assert.Equal("/files/4.pdf", record.FulltextLink);
            Assert.Contains("<Element FieldType=\"security\" Caption=\"密级\">nb</Element>", record.DetailInfoInXml);
            // Author has no caption, so its element carries an empty Caption; MJ is tagged as a
            // security element.
            Assert.Contains("<Element FieldType=\"normal\" Caption=\"\">赵六</Element>", record.DetailInfoInXml);
        }

        [Fact]
        public void UnionSearchLogKeepsAViewFromAnIpv6AddressAndReturnsItsConnection()
        {
            string portal = SiteInfo.dbConnection;
            // With a pool of one connection and a 2-second timeout, the second Write below fails
            // if the first left its connection open.
            SiteInfo.dbConnection = portal + "Max Pool Size=1;Connect Timeout=2;";
            try
            {
                UnionSearchLog log = new UnionSearchLog { UserID = 9, ClientIp = "::1", ViewRecord = true, RecordTitle = "浏览", QueryWord = "" };
                Assert.True(log.Write());
                Assert.True(log.Write());
                UnionSearchLog loaded = new UnionSearchLog(System.Convert.ToInt32(l_Db.Scalar("EasySite2", "SELECT MAX(ID) FROM UnionSearch_Log")));
                Assert.True(loaded.ViewRecord);
                // "::1" has no dotted octets, so ClientIp_B holds the whole address.
                Assert.Equal("::1", loaded.ClientIp_B);
            }
            finally
            {
                // The connection string is static and is restored for the other tests.
                SiteInfo.dbConnection = portal;
            }
        }

        /// <summary>
        /// Types 0 and 4 bracket field names, while 1, 2 and 3 don't. A non-numeric word against a
        /// numeric field yields "()" instead of an error. A comma-separated field list ORs one
        /// clause per field, and a quoted phrase stays one term. Type 2 lowercases an exact match,
        /// type 3 writes not-equal as &gt; OR &lt;, and type 4 as !(...).
        /// </summary>
        [Theory]
        [InlineData(0, "Title", "数据", "前向匹配", "([Title] LIKE '数据%')")]
        [InlineData(0, "ID", "3", "大于", "([ID] > 3)")]
        [InlineData(0, "ID", "三", "大于", "()")]
        [InlineData(0, "Title,Author", "数据", "模糊匹配", "([Title] LIKE '%数据%') OR ([Author] LIKE '%数据%')")]
        [InlineData(0, "Title,Author", "\"数据 仓库\"", "模糊匹配", "([Title] LIKE '%数据 仓库%') OR ([Author] LIKE '%数据 仓库%')")]
        [InlineData(1, "Title", "数据", "模糊匹配", "(Title LIKE '%数据%')")]
        [InlineData(1, "ID", "3", "小于等于", "(ID <= 3)")]
        [InlineData(2, "Title", "Data", "完全匹配", "(LOWER(Title) = 'data')")]
        [InlineData(2, "ID", "3x", "等于", "()")]
        [InlineData(3, "Title", "数据", "前向匹配", "(Title = 数据?)")]
        [InlineData(3, "ID", "3", "不等于", "(ID > 3 OR ID < 3)")]
        [InlineData(4, "ID", "3", "不等于", "(!([ID] = 3))")]
        public void ConditionsPerDialect(int type, string field, string word, string op, string expected)
        {
            LingoProject project = new LingoProject { Source_DataType = type };
            project.Source_FieldInfo.Add("ID", new LingoFieldInfo { FieldName = "ID", UniDataType = (int)SQLFieldDataType.SQL_Number });
            project.Source_FieldInfo.Add("Title", new LingoFieldInfo { FieldName = "Title", UniDataType = (int)SQLFieldDataType.SQL_Char });
            project.Source_FieldInfo.Add("Author", new LingoFieldInfo { FieldName = "Author", UniDataType = (int)SQLFieldDataType.SQL_Char });
            Assert.Equal(expected, new SQLBuilder().BuildComplexCondition(project, field, word, op));
        }

        [Fact]
        public void AccessDateConditionTakesOnlyADate()
        {
            LingoProject project = new LingoProject { Source_DataType = 1, Source_OdbcDriverProvidor = "Access" };
            project.Source_FieldInfo.Add("Pub", new LingoFieldInfo { FieldName = "Pub", UniDataType = (int)SQLFieldDataType.SQL_Date });
            SQLBuilder builder = new SQLBuilder();
            // An Access date becomes a #...# literal at midnight with a two-digit month; text that
            // does not parse as a date gives "()".
            Assert.Equal("([Pub] >= #2020-01-31 00:00:00#)", builder.BuildComplexCondition(project, "Pub", "2020-1-31", "大于等于"));
            Assert.Equal("()", builder.BuildComplexCondition(project, "Pub", "去年", "大于等于"));
        }
    }
}
