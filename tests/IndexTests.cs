/*
 * Runs the IndexTaskor indexing service on projects whose source is SQL Server, ODBC or Kbase, and
 * checks the records it writes to a table on the fixture's index server. Project saves a project,
 * creates the matching index table and reloads the project from the portal database. Index runs
 * one pass and collects the progress reports. AssertIndexedAndResumed indexes, adds a row, then
 * indexes again. The second pass takes only the new row, using the LastIndexInfo that the first
 * pass left on the same project object.
 */
using System.Collections.Generic;
using System.ComponentModel;
using CalvaZa.Lingo;
using CalvaZa.NDataBridge;
using CoreEx.Entity;
using Xunit;

namespace CalvaZa.Tests
{
    [Collection("SqlServer")]
    public class IndexTests
    {
        private readonly SqlServerFixture l_Db;

        public IndexTests(SqlServerFixture db)
        {
            l_Db = db;
            SqlServerFixture.UseChineseCulture();
        }

        /// <summary>
        /// Project maps Title and Keywords to TI and KW, and ID is the identifier.
        /// </summary>
        private const string SourceTable = " (ID int PRIMARY KEY, Title nvarchar(200), Keywords nvarchar(200))";

        private static string Row(string table, int id)
        {
            // Row n gets the table name plus n as its title and '关键词' plus n as its keywords; for
            // example, Row("IdxOdbc", 2) inserts (2, 'IdxOdbc2', '关键词2').
            return "INSERT INTO " + table + " VALUES(" + id + ", '" + table + id + "', '关键词" + id + "')";
        }

        /// <summary>
        /// A saved project whose Title and Keywords go to the index fields TI and KW of a table made
        /// on the index-server stand-in, loaded back as the indexing service loads it.
        /// </summary>
        private LingoProject Project(int type, string host, string table)
        {
            // AddIndexServer registers a server and returns the ID stored in LingoServerID.
            LingoProject project = new LingoProject { Title = "索引" + table, LingoServerID = l_Db.AddIndexServer(), LingoTableName = table };
            // Source type as the tests pass it: 0 for SQL Server, 1 for ODBC and 3 for Kbase.
            project.Source_DataType = type;
            project.Source_HostDsnService = host;
            project.Source_Account = "sa";
            project.Source_Password = "sa";
            project.Source_Database = "Src";
            project.Source_RecordSet = table;
            // The identifier field is what the resume condition is built on, for example ID>'2'.
            project.Source_FieldInfo.Add("ID", new LingoFieldInfo { FieldName = "ID", IsIdentifier = true });
            project.Source_FieldInfo.Add("Title", new LingoFieldInfo { FieldName = "Title", VirtualField = "TI" });
            project.Source_FieldInfo.Add("Keywords", new LingoFieldInfo { FieldName = "Keywords", VirtualField = "KW" });
            project.Save(l_Db.ConnectionString("EasySite2"));

            TableInfo index = new TableInfo { Name = table };
            // PID receives the project's ID, while TI and KW receive the mapped fields. There is
            // no XX field, which the failure test relies on.
            foreach (string field in new string[] { "PID", "TI", "KW" })
            {
                index.Fields.Add(new FieldInfo { Name = field });
            }
            l_Db.IndexServer.CreateTable(index);
            // The newest ID in Lingo_Project is the project just saved; loading it again gives the
            // saved state the service reads.
            return new LingoProject((int)l_Db.Scalar("EasySite2", "SELECT MAX(ID) FROM Lingo_Project"), l_Db.ConnectionString("EasySite2"));
        }

        /// <summary>
        /// Runs the indexing service on one project and returns what it reported.
        /// </summary>
        private List<object> Index(LingoProject project)
        {
            IndexTaskor taskor = new IndexTaskor();
            // A queue of one entry, keyed by the project's ID.
            taskor.taskQueue = new Dictionary<int, LingoProject> { { project.ID, project } };
            taskor.connectionString = l_Db.ConnectionString("EasySite2");
            // WorkerReportsProgress must be true, or ReportProgress throws. Each report's
            // UserState is collected, and the tests compare the last int[] among them.
            taskor.worker = new BackgroundWorker { WorkerReportsProgress = true };
            List<object> progress = new List<object>();
            taskor.worker.ProgressChanged += (sender, e) => progress.Add(e.UserState);
            taskor.execTask();
            return progress;
        }

        /// <summary>
        /// Indexes two rows, then, after a third is added, only that one.
        /// </summary>
        private void AssertIndexedAndResumed(LingoProject project, string table, string resumePoint, System.Action<string> addRow)
        {
            List<object> progress = Index(project);
            List<Dictionary<string, string>> records = l_Db.IndexServer.GetRecords(table);
            Assert.Equal(2, records.Count);
            Assert.Equal(project.ID.ToString(), records[1]["PID"]);
            Assert.Equal(table + "2", records[1]["TI"]);
            Assert.Equal("关键词2", records[1]["KW"]);
            // For two rows the last three entries are 2, 2 and 0, against 11, 0 and 10 in the
            // failure test.
            Assert.Equal(new int[] { 1, 0, 2, 2, 0 }, progress.FindLast(p => p is int[]));
            // Rows are taken in ID order, so the highest ID, 2, is where the next pass starts.
            Assert.Equal(resumePoint, project.LastIndexInfo);

            addRow(Row(table, 3));
            progress = Index(project);
            // The list from the first call is checked again and is expected to hold the third
            // record too.
            Assert.Equal(3, records.Count);
            Assert.Equal(table + "3", records[2]["TI"]);
            // Only the new row is taken, giving 1, 1 and 0.
            Assert.Equal(new int[] { 1, 0, 1, 1, 0 }, progress.FindLast(p => p is int[]));
        }

        [Fact]
        public void SqlServerProjectIsIndexedAndResumesAfterItsLastRecord()
        {
            // Added out of ID order: rows are indexed in ID order, so the resume point is the
            // highest ID.
            l_Db.Scalar("Src", "CREATE TABLE IdxMsSql" + SourceTable);
            l_Db.Scalar("Src", Row("IdxMsSql", 2));
            l_Db.Scalar("Src", Row("IdxMsSql", 1));
            LingoProject project = Project(0, l_Db.DataSource, "IdxMsSql");
            AssertIndexedAndResumed(project, "IdxMsSql", "ID>'2'", sql => l_Db.Scalar("Src", sql));
        }

        [Fact]
        public void IndexingStopsAfterTenFailuresInARow()
        {
            l_Db.Scalar("Src", "CREATE TABLE IdxFail" + SourceTable);
            for (int id = 1; id <= 11; id++) l_Db.Scalar("Src", Row("IdxFail", id));
            LingoProject project = Project(0, l_Db.DataSource, "IdxFail");
            // An index field that the index table lacks fails every record.
            project.Source_FieldInfo.Add("XX", new LingoFieldInfo { FieldName = "XX", VirtualField = "XX" });
            // Eleven rows, none indexed and ten failures: the pass stops before reaching the
            // eleventh record.
            Assert.Equal(new int[] { 1, 0, 11, 0, 10 }, Index(project).FindLast(p => p is int[]));
        }

        [Fact]
        public void OdbcProjectIsIndexed()
        {
            // The table and its rows are created through the ODBC data source itself.
            l_Db.AddOdbcSource("CalvaZaIdx", "CREATE TABLE IdxOdbc" + SourceTable, Row("IdxOdbc", 1), Row("IdxOdbc", 2));
            LingoProject project = Project(1, "CalvaZaIdx", "IdxOdbc");
            AssertIndexedAndResumed(project, "IdxOdbc", "ID>'2'", sql => l_Db.OdbcExec("CalvaZaIdx", sql));
        }

        [Fact]
        public void KbaseProjectIsIndexed()
        {
            l_Db.KbaseExec("kbidx", "CREATE TABLE IdxKbase (ID INTEGER, Title CHAR(200), Keywords MVCHAR)", Row("IdxKbase", 1), Row("IdxKbase", 2));
            LingoProject project = Project(3, "kbidx", "IdxKbase");
            // Kbase's resume point puts no quotes around the value: ID>2.
            AssertIndexedAndResumed(project, "IdxKbase", "ID>2", sql => l_Db.KbaseExec("kbidx", sql));
        }
    }
}
