// An example caller of the CalvaZa library: it reads its settings from Example.exe.config and
// runs a few jobs in a row, printing what each returned.
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading;
using CalvaZa.Common;
using CalvaZa.Globals;
using CalvaZa.IIMS;
using CalvaZa.Lingo;
using CalvaZa.Marc;
using CalvaZa.NDataBridge;
using CalvaZa.Search;

namespace CalvaZa.Example
{
    public static class Program
    {
        public static void Main()
        {
            // Set before any library call, so culture-sensitive formatting and parsing on this
            // thread, such as the 2.5 amounts, follow Chinese (PRC) conventions.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
            // The library calls report failure text through this by ref. It is reset before each
            // call so that a printed message belongs to the call it follows.
            string err = "";

            // 流通：条码校验与登记，读者罚款与交款
            Console.WriteLine("条码 200000000006 格式正确：" + Codebar.Verify("200000000006"));
            Literature book = new Literature { BookSN = "200000000006", CataID = 1, DatabaseID = 1, PositionID = "A1", State = Codebar.BOOK_STATE_IN, RegTime = "2026-01-05" };
            // Operands are evaluated left to right, so the same book is added twice in order and
            // err is read only after both calls, showing whatever the second call left in it.
            Console.WriteLine("登记条码：" + Codebar.Add(book, ref err) + "，再次登记：" + Codebar.Add(book, ref err) + " " + err);
            // Gives the reader ID used by Fine and Payoff below a row in Cir_Usr, written directly
            // through SqlHelper rather than through the library.
            SqlHelper.ExecuteNonQuery(SiteInfo.iimsConnectString, CommandType.Text, "INSERT INTO Cir_Usr(UserID) VALUES('300000000012')");
            err = "";
            Console.WriteLine("罚款 2.5 元：" + CReader.Fine("300000000012", 2.5, "管理员", "污损", ref err) + " " + err);
            err = "";
            Console.WriteLine("交款 2.5 元：" + CReader.Payoff("300000000012", 2.5, "管理员", "交款", ref err) + " " + err);

            // 编目：CNMARC 记录转为 XML 和都柏林核心元素
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // The mapping file and book.mrc are read from the executable's base directory, so both
            // must sit next to Example.exe.
            CnMarcParse4Iims marc = new CnMarcParse4Iims(Path.Combine(folder, "Marc-Dc.xml"), SiteInfo.iimsConnectString, "ZJU");
            marc.DataInMarc = File.ReadAllText(Path.Combine(folder, "book.mrc"));
            // Runs after DataInMarc is set, and DataInXml is printed only after it.
            marc.sfDataInMarc2Xml();
            Console.WriteLine(marc.DataInXml);
            foreach (DictionaryEntry element in marc.sfGenerateDcDictionaryFromMarc())
            {
                Console.WriteLine("dc:" + element.Key + " = " + element.Value);
            }

            // 检索：一个 SQL Server 数据源上的检索项目，保存后检索
            string source = new SqlConnectionStringBuilder(SiteInfo.iimsConnectString).DataSource;
            using (SqlConnection connection = new SqlConnection("Data Source=" + source + ";Initial Catalog=master;User ID=sa;Password=sa;"))
            {
                connection.Open();
                // All statements share one open connection, and USE Src changes that connection's
                // current database, so the table and rows that follow land in Src rather than
                // master.
                foreach (string sql in new string[] {
                    "CREATE DATABASE Src",
                    "USE Src",
                    "CREATE TABLE Papers (ID int PRIMARY KEY, Title nvarchar(200), Author nvarchar(50))",
                    "INSERT INTO Papers VALUES(1, '数据仓库原理', '张三')",
                    "INSERT INTO Papers VALUES(2, '数据挖掘导论', '李四')",
                    "INSERT INTO Papers VALUES(3, '仓库管理', '王五')" })
                {
                    new SqlCommand(sql, connection).ExecuteNonQuery();
                }
            }
            LingoProject project = new LingoProject { Title = "论文" };
            project.Source_DataType = (int)DataBaseType.MsSqlServer;
            project.Source_HostDsnService = source;
            project.Source_Account = "sa";
            project.Source_Password = "sa";
            project.Source_Database = "Src";
            project.Source_RecordSet = "Papers";
            project.Source_FieldInfo.Add("ID", new LingoFieldInfo { FieldName = "ID", IsIdentifier = true, UniDataType = (int)SQLFieldDataType.SQL_Number });
            project.Source_FieldInfo.Add("Title", new LingoFieldInfo { FieldName = "Title", FieldCaption = "题名", IsTitleField = true, UniDataType = (int)SQLFieldDataType.SQL_Char });
            project.Source_FieldInfo.Add("Author", new LingoFieldInfo { FieldName = "Author", FieldCaption = "作者", IsShowInDetail = true, UniDataType = (int)SQLFieldDataType.SQL_Char });
            Console.WriteLine("保存检索项目：" + project.Save(SiteInfo.dbConnection));
            // The saved project's ID is read back as the highest ID in Lingo_Project and cast
            // straight to int, so the cast throws if the table is empty and MAX returns DBNull.
            int id = (int)SqlHelper.ExecuteDataset(SiteInfo.dbConnection, CommandType.Text, "SELECT MAX(ID) FROM Lingo_Project").Tables[0].Rows[0][0];

            // The search uses a project reloaded from the database by that ID, not the object
            // built above.
            SingleSearch search = new SingleSearch(new LingoProject(id, SiteInfo.dbConnection)) { DirectSearch = false, Field = "Title", Word = "数据", Operator = "模糊匹配" };
            // ExecSingleSearch runs before RecCount is read, because string concatenation
            // evaluates left to right.
            Console.WriteLine("检索“数据”：" + search.ExecSingleSearch() + "，命中 " + search.RecCount + " 条");
            foreach (DataRow row in search.ResultTable.Rows)
            {
                // DataRow's string indexer throws ArgumentException when the result table lacks
                // one of these columns.
                Console.WriteLine("  " + row["IdentifierValue"] + " " + row["ChiefTitle_Col"] + " / " + row["DetailInfo_Col"]);
            }
        }
    }
}
