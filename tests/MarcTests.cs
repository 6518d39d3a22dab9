/*
 * Exercises the CNMARC parser and its database-backed subclass, mostly against the sample record
 * Book read from the repository's example folder. The parser keeps its data in properties: a test
 * sets DataInMarc or DataInXml, then calls a conversion or extraction method that reads it and
 * fills the other form or the result properties, so each call must come after its input is
 * assigned. The in-memory tests build small records through Marc. The database tests share a
 * SqlServerFixture through the SqlServer collection, insert rows directly and read results back
 * with scalar queries.
 */
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.IO;
using CalvaZa.Marc;
using Xunit;

namespace CalvaZa.Tests
{
    public class MarcTests
    {
        // the example's book.mrc: 001, 010, 101, 105, 200, 210, 215, 225, 330, 606 (twice), 690, 701, 905
        internal static readonly string Book = File.ReadAllText(Path.Combine(SqlServerFixture.RepositoryFolder(), "example", "book.mrc"));

        public MarcTests()
        {
            // xUnit builds a new instance for every test, so the culture switch runs before each
            // test's parser is created.
            SqlServerFixture.UseChineseCulture();
        }

        /// <summary>
        /// Wraps the given data-field XML in a fixed leader and a 001 of "1", then converts it with
        /// the false flag, under which the round-trip tests get fields back in the order and number
        /// given.
        /// </summary>
        private static string Marc(string fields)
        {
            CnMarcParser parser = new CnMarcParser();
            parser.DataInXml = "<marc header='00000nam0 2200000   45  '><control-field tag='001'>1</control-field>" + fields + "</marc>";
            parser.sfDataInXml2Marc(false);
            return parser.DataInMarc;
        }

        [Fact]
        public void MarcToXmlAndBack()
        {
            CnMarcParser parser = new CnMarcParser();
            parser.DataInMarc = Book;
            parser.sfDataInMarc2Xml();
            // Field 200 must come out with its indicator and its a and f subfields in the original
            // order, in single-quoted attributes.
            Assert.Contains("<data-field tag='200' indicator='1 '><subfield code='a'>数据仓库</subfield><subfield code='f'>张三著</subfield></data-field>", parser.DataInXml);

            parser.sfDataInXml2Marc(false);
            // Converting back must reproduce Book exactly, so any change to spacing, escaping or
            // field order in either direction fails here.
            Assert.Equal(Book, parser.DataInMarc);
        }

        [Fact]
        public void LinkingFieldBackToMarc()
        {
            // Subfield 1 of this 410 holds "2001 " with a trailing space, which both conversions
            // must keep.
            string marc = Marc("<data-field tag='410' indicator=' 0'><subfield code='1'>2001 </subfield><subfield code='a'>计算机丛书</subfield></data-field>");
            CnMarcParser parser = new CnMarcParser();
            parser.DataInMarc = marc;
            parser.sfDataInMarc2Xml();
            parser.sfDataInXml2Marc(false);
            Assert.Equal(marc, parser.DataInMarc);
            parser.sfDataInXml2Marc(true);
            // The true flag must also leave this record unchanged.
            Assert.Equal(marc, parser.DataInMarc);
        }

        [Fact]
        public void OptimizeKeepsRepeatableFieldTwiceAndMergesNonRepeatable()
        {
            CnMarcParser parser = new CnMarcParser();
            parser.DataInXml = "<marc header='00000nam0 2200000   45  '><control-field tag='001'>1</control-field>"
                + "<data-field tag='200' indicator='1 '><subfield code='a'>数据仓库</subfield><subfield code='f'>张三著</subfield></data-field>"
                + "<data-field tag='200' indicator='1 '><subfield code='a'>原理</subfield></data-field>"
                + "<data-field tag='215' indicator='  '><subfield code='a'></subfield><subfield code='d'>26cm</subfield></data-field>"
                + "<data-field tag='606' indicator='0 '><subfield code='a'>数据库</subfield></data-field>"
                + "<data-field tag='606' indicator='0 '><subfield code='a'>数据处理</subfield></data-field></marc>";
            // Unlike the false flag, true rewrites the field list before producing MARC.
            parser.sfDataInXml2Marc(true);

            // Fields end with 0x1E, subfields start with 0x1F and the record ends with 0x1D. The
            // two 200 fields become one whose subfields read a, a, f; 215 keeps its empty subfield
            // a before d; the two 606 fields stay separate.
            Assert.EndsWith("\u001e1 \u001fa数据仓库\u001fa原理\u001ff张三著\u001e  \u001fa\u001fd26cm\u001e0 \u001fa数据库\u001e0 \u001fa数据处理\u001e\u001d", parser.DataInMarc);
        }

        [Fact]
        public void OptimizeByReferenceKeepsThisRecords9xx()
        {
            CnMarcParser parser = new CnMarcParser();
            parser.DataInMarc = Book;
            // The reference record supplies the fields, except 905, which comes from Book.
            parser.sfOptimizeMarcByRefrence(Marc("<data-field tag='200' indicator='1 '><subfield code='a'>参考</subfield></data-field>"
                + "<data-field tag='905' indicator='  '><subfield code='a'>REF</subfield></data-field>"));

            // The result ends with the reference's 200 and then Book's own 905 (a ZJU, e 5, f 3),
            // not the reference's REF.
            Assert.EndsWith("\u001e1 \u001fa参考\u001e  \u001faZJU\u001fe5\u001ff3\u001e\u001d", parser.DataInMarc);
        }

        [Fact]
        public void DuplicateFoundOnTitleAndIsbn()
        {
            CnMarcParser parser = new CnMarcParser();
            parser.DataInMarc = Book;
            // Same ISBN as Book without hyphens, and a title that differs only by an inner space
            // and a trailing full stop; the author differs.
            string other = Marc("<data-field tag='010' indicator='  '><subfield code='a'>9787030123456</subfield></data-field>"
                + "<data-field tag='200' indicator='1 '><subfield code='a'>数据 仓库。</subfield><subfield code='f'>李四著</subfield></data-field>");

            // With all three flags false, title and ISBN alone are enough to report a duplicate.
            Assert.True(parser.sfCheckReduplicate(other, false, false, false));
            // Setting the first flag to true makes the same pair no longer count as a duplicate.
            Assert.False(parser.sfCheckReduplicate(other, true, false, false));
        }

        [Fact]
        public void ExtractBibInfos()
        {
            CnMarcParser parser = new CnMarcParser();
            parser.DataInMarc = Book;
            // Fills the Bib_ properties from Book; Bib_Class and Bib_Subject are keyed by tag.
            parser.sfExtrctBibInfos(" // ", " $$ ", ";", "", true);

            Assert.Equal("数据仓库", parser.Bib_Title);
            Assert.Equal("978-7-03-012345-6", parser.Bib_Isbn);
            Assert.Equal("科学出版社", parser.Bib_Publish);
            Assert.Equal("TP311.13", parser.Bib_Class["690"]);
            // The expected 606 entry joins its values with "-", whereas the keyword and Dublin
            // Core outputs below use other separators.
            Assert.Equal("数据库-中国-数据处理", parser.Bib_Subject["606"]);
        }

        [Fact]
        public void DublinCoreFromMarcDcXml()
        {
            // Unlike the catalogue tests, this one needs the Marc-Dc.xml mapping, read from the
            // test output folder.
            CnMarcParse4Iims parser = new CnMarcParse4Iims(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Marc-Dc.xml"), "", "ZJU");
            parser.DataInMarc = Book;
            StringDictionary dc = parser.sfGenerateDcDictionaryFromMarc();

            // The mapping yields 15 entries; format combines the 215 extent and size, and subject
            // joins the 606 values with " # " and adds the 690 class after "CLC: ".
            Assert.Equal(15, dc.Count);
            Assert.Equal("数据仓库", dc["title"]);
            Assert.Equal("教科书", dc["type"]);
            Assert.Equal("extent: 300页 / 26cm", dc["format"]);
            Assert.Equal("数据库 # 数据处理 # CLC: TP311.13", dc["subject"]);
        }

        [Fact]
        public void BriefCatalogueAndKeywordsFromMarc()
        {
            // No mapping file or connection is needed for the brief catalogue.
            CnMarcParse4Iims parser = new CnMarcParse4Iims("", "", "ZJU");
            parser.DataInMarc = Book;
            StringDictionary sc = parser.sfGenerateScDictionaryFromMarc(true);

            Assert.Equal("数据仓库", sc["Title"]);
            // CLC is the 690 class plus "/5", and Copies is "3", matching Book's 905 subfields e 5
            // and f 3.
            Assert.Equal("TP311.13/5", sc["CLC"]);
            Assert.Equal("3", sc["Copies"]);
            // Keywords for a tag are joined by two spaces.
            Assert.Equal("数据库  中国  数据处理", parser.sfGetKeywordsFromMarcString("606"));
        }

        [Fact]
        public void PeriodicalCatalogueWithout110()
        {
            CnMarcParse4Iims parser = new CnMarcParse4Iims("", "", "ZJU");
            parser.DataInMarc = Book;
            // false selects the periodical layout; Book has no 110, so Cycle comes back as an
            // empty string, not null.
            StringDictionary sc = parser.sfGenerateScDictionaryFromMarc(false);

            Assert.Equal("数据仓库", sc["Title"]);
            Assert.Equal("", sc["Cycle"]);
        }
    }

    /// <summary>
    /// Classes in the SqlServer collection share one fixture and do not run in parallel with each
    /// other, so rows persist between tests and each test uses its own item IDs.
    /// </summary>
    [Collection("SqlServer")]
    public class MarcDatabaseTests
    {
        private readonly SqlServerFixture l_Db;
        private readonly CnMarcParse4Iims l_Parser;

        public MarcDatabaseTests(SqlServerFixture db)
        {
            l_Db = db;
            SqlServerFixture.UseChineseCulture();
            // This parser gets a live iims connection string, which the sfExec* and sfReadMarcData
            // methods use.
            l_Parser = new CnMarcParse4Iims(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Marc-Dc.xml"), db.ConnectionString("iims"), "ZJU");
        }

        private object Iims(string sql)
        {
            return l_Db.Scalar("iims", sql);
        }

        // an INSERT with its values as @p0, @p1, ...; returns the new IDENTITY value
        private int Insert(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(l_Db.ConnectionString("iims")))
            using (SqlCommand command = new SqlCommand(sql + "; SELECT CAST(@@IDENTITY AS int)", connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                return (int)command.ExecuteScalar();
            }
        }

        [Fact]
        public void ReadMarcData()
        {
            int id = Insert("INSERT INTO Bib_Marc_Book(MarcData) VALUES(@p0)", MarcTests.Book);

            // The stored MarcData comes back unchanged for that item and table.
            Assert.Equal(MarcTests.Book, l_Parser.sfReadMarcData(id, "Bib_Marc_Book"));
        }

        [Fact]
        public void WorkLogKeepsFirstOperator()
        {
            Assert.True(l_Parser.sfExecInsertWorkLog(7001, -1, "王五"));
            // A second log for the same item with another operator still reports success.
            Assert.True(l_Parser.sfExecInsertWorkLog(7001, -1, "赵六"));

            Assert.Equal(1, Iims("SELECT COUNT(*) FROM Bib_Work_Log WHERE ItemID=7001"));
            // Only one row exists and it keeps the first operator.
            Assert.Equal("王五", Iims("SELECT Operator FROM Bib_Work_Log WHERE ItemID=7001"));
        }

        [Fact]
        public void BookNumberCountsUpPerClass()
        {
            Assert.Equal(1, l_Parser.sfExecGetBookNumber("TP311.13"));
            // Numbers count up per class string and persist in the database: the second call for
            // TP311.13 gives 2, while a class not used before starts at 1.
            Assert.Equal(2, l_Parser.sfExecGetBookNumber("TP311.13"));
            Assert.Equal(1, l_Parser.sfExecGetBookNumber("I247.5"));
        }

        [Fact]
        public void SynchBookFromMarcToCatalogueAndIndexes()
        {
            int id = Insert("INSERT INTO Bib_Marc_Book(MarcData) VALUES(@p0)", MarcTests.Book);

            // true syncs from the stored MARC to the catalogue and index tables and returns 1 for
            // the one record.
            Assert.Equal(1, l_Parser.sfExecSynchBook(id, true));
            Assert.Equal("TP311.13/5", Iims("SELECT CLC FROM Bib_Sc_Book WHERE ItemID=" + id));
            Assert.Equal(3, Iims("SELECT Copies FROM Bib_Sc_Book WHERE ItemID=" + id));
            Assert.Equal("978-7-03-012345-6", Iims("SELECT TagText FROM Bib_ISBN WHERE BookID=" + id));
            // Book has two 606 fields; ORDER BY ID makes the scalar read the first subject row.
            Assert.Equal("数据库-中国", Iims("SELECT TagText FROM Bib_Subject WHERE BookID=" + id + " ORDER BY ID"));
        }

        [Fact]
        public void SynchBookFromCatalogueToMarc()
        {
            int id = 9001;
            Iims("INSERT INTO Bib_Sc_Book(ItemID, Identifier, ISBN, Title, Author, PubCity, Publisher, PubDate, CLC, Copies, Dimension, Edition, Pages, Price)"
                + " VALUES(9001, '', '7-111-22222-3', '数据挖掘', '', '上海', '机械工业出版社', '2006', 'TP274', 2, '24cm', '', '200页', 'CNY20.00')");

            // false goes the other way: the catalogue row becomes a new MARC record.
            Assert.Equal(1, l_Parser.sfExecSynchBook(id, false));
            // The new MARC record's ID is not returned, so it is taken as the highest ItemID.
            l_Parser.DataInMarc = (string)Iims("SELECT MarcData FROM Bib_Marc_Book WHERE ItemID=(SELECT MAX(ItemID) FROM Bib_Marc_Book)");
            l_Parser.sfDataInMarc2Xml();
            // ISBN and price land together in 010, as subfields a and d.
            Assert.Contains("<data-field tag='010' indicator='  '><subfield code='a'>7-111-22222-3</subfield><subfield code='d'>CNY20.00</subfield></data-field>", l_Parser.DataInXml);
            Assert.Contains("<subfield code='c'>机械工业出版社</subfield><subfield code='d'>2006</subfield>", l_Parser.DataInXml);
            Assert.Contains("<data-field tag='200' indicator='1 '><subfield code='a'>数据挖掘</subfield>", l_Parser.DataInXml);
            // The class index row is written under the catalogue ItemID 9001, not the new MARC ID.
            Assert.Equal("TP274", Iims("SELECT TagText FROM Bib_Class WHERE BookID=" + id));
        }

        [Fact]
        public void SynchPeriodicalFromCatalogueToMarcAndBack()
        {
            int id = 9002;
            Iims("INSERT INTO Bib_Sc_Periodical(ItemID, Title, Creator, PubCity, Publisher, PubAddress, Nation, Editor, ISSN, CN, Cycle, Count, GetWay,"
                + " Language, CLC, OrderNum, fOrderNum, Account, Bank) VALUES(9002, '计算机学报', '', '北京', '科学出版社', '', 'CN', '', '0254-4164', '11-1826/TP', 'm', '12', '', 'chi', 'TP3', '2-833', '', '', '')");

            // First direction: catalogue row 9002 becomes a new MARC periodical.
            Assert.Equal(1, l_Parser.sfExecSynchPeriodical(id.ToString(), false));
            int marcId = (int)Iims("SELECT MAX(ItemID) FROM Bib_Marc_Periodical");
            // Second direction, with true: that MARC record is synced back into Bib_Sc_Periodical
            // under the MARC ItemID, so Title, ISSN, Cycle and Count must survive both trips.
            Assert.Equal(1, l_Parser.sfExecSynchPeriodical(marcId.ToString(), true));
            Assert.Equal("计算机学报", Iims("SELECT Title FROM Bib_Sc_Periodical WHERE ItemID=" + marcId));
            Assert.Equal("0254-4164", Iims("SELECT ISSN FROM Bib_Sc_Periodical WHERE ItemID=" + marcId));
            Assert.Equal("m", Iims("SELECT Cycle FROM Bib_Sc_Periodical WHERE ItemID=" + marcId));
            Assert.Equal("12", Iims("SELECT Count FROM Bib_Sc_Periodical WHERE ItemID=" + marcId));
        }

        [Fact]
        public void SynchPeriodicalWithEmptyColumnsToMarc()
        {
            // Every column but Title is left NULL, and the title contains an ampersand.
            Iims("INSERT INTO Bib_Sc_Periodical(ItemID, Title) VALUES(9003, 'R&D管理')");

            Assert.Equal(1, l_Parser.sfExecSynchPeriodical("9003", false));
            l_Parser.DataInMarc = (string)Iims("SELECT MarcData FROM Bib_Marc_Periodical WHERE ItemID=(SELECT MAX(ItemID) FROM Bib_Marc_Periodical)");
            l_Parser.sfDataInMarc2Xml();
            // The conversion must cope with the NULL columns, and the ampersand must appear
            // escaped as &amp; in the XML form.
            Assert.Contains("<subfield code='a'>R&amp;D管理</subfield>", l_Parser.DataInXml);
        }
    }
}
