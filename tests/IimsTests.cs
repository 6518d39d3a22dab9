/*
 * Exercises Codebar, CReader, the log writers and IimsDictionary against the fixture's iims
 * database. Each test checks a call's return code and error text, then reads the tables back
 * through Iims. All tests write into the same database, so each uses its own barcodes and reader
 * numbers. Those numbers pass Codebar's check digit, except where a test wants a failure. One test
 * narrows the pool in the static SiteInfo.iimsConnectString around CReader.Delete and restores it
 * afterwards.
 */
using System;
using CalvaZa.Globals;
using CalvaZa.IIMS;
using Xunit;

namespace CalvaZa.Tests
{
    [Collection("SqlServer")]
    public class IimsTests
    {
        private readonly SqlServerFixture l_Db;

        public IimsTests(SqlServerFixture db)
        {
            l_Db = db;
            SqlServerFixture.UseChineseCulture();
        }

        private static Literature Book(string sn)
        {
            // A copy in the library at position A1, the libcode that the position test inserts;
            // RegTime is a fixed date string.
            return new Literature { BookSN = sn, CataID = 1, DatabaseID = 1, PositionID = "A1", State = Codebar.BOOK_STATE_IN, RegTime = "2026-01-05" };
        }

        private object Iims(string sql)
        {
            // COUNT(*) comes back as a boxed int, so the tests compare it with int literals.
            return l_Db.Scalar("iims", sql);
        }

        [Fact]
        public void CodebarAddTwiceGivesDuplicate()
        {
            string err = "";
            // A second Add of the same barcode is refused with 2 and the duplicate message, and
            // the count confirms that only one row exists.
            Assert.Equal(0, Codebar.Add(Book("200000000006"), ref err));
            Assert.Equal(2, Codebar.Add(Book("200000000006"), ref err));
            Assert.Equal("重复的条码记录号", err);
            Assert.Equal(1, Iims("SELECT COUNT(*) FROM Cir_Codebar WHERE BookSn='200000000006'"));
        }

        [Fact]
        public void CodebarStatePositionAndChange()
        {
            string err = "";
            Codebar.Add(Book("200000000014"), ref err);
            Iims("INSERT INTO Cir_Lib_Pos(libcode, libname) VALUES('A1', '一楼书库')");

            // GetBookPos goes from the copy's PositionID A1 to the matching libname in
            // Cir_Lib_Pos; an unknown barcode gets the placeholder text.
            Assert.Equal("一楼书库", Codebar.GetBookPos("200000000014"));
            Assert.Equal("(暂未分配馆藏位置)", Codebar.GetBookPos("200000000099"));
            // BOOK_STATE_8 is refused with 2, while BOOK_STATE_5 is accepted and reads back
            // through GetBookState as '修补中'.
            Assert.Equal(2, Codebar.SetState("200000000014", Codebar.BOOK_STATE_8, ref err));
            Assert.Equal(0, Codebar.SetState("200000000014", Codebar.BOOK_STATE_5, ref err));
            Assert.Equal("修补中", Codebar.GetBookState(Iims("SELECT State FROM Cir_Codebar WHERE BookSn='200000000014'").ToString()));

            // 200000000015 fails Verify's rule: the odd positions 2 and 1, doubled, give 4+2 = 6
            // and the even positions give 0, so the check digit must be 4, not 5. Change returns 3
            // for it. 200000000022 passes (4+4 = 8, digit 2) and is accepted with 0.
            Assert.Equal(3, Codebar.Change("200000000014", "200000000015", "1", "1", ref err));
            Assert.Equal(0, Codebar.Change("200000000014", "200000000022", "1", "1", ref err));
            // After the change above, 14 no longer exists, so a change from 14 is expected to fail
            // with 2; the row is found under 22.
            Assert.Equal(2, Codebar.Change("200000000014", "200000000030", "1", "1", ref err));
            Assert.Equal(1, Iims("SELECT COUNT(*) FROM Cir_Codebar WHERE BookSn='200000000022'"));
        }

        [Fact]
        public void CodebarDeleteIsRefusedWhileLent()
        {
            string err = "";
            Codebar.Add(Book("200000000030"), ref err);
            // Lending the copy sets up the state that Delete must refuse.
            Codebar.SetState("200000000030", Codebar.BOOK_STATE_OUT, ref err);

            // A return of 3 with the state text in err means the row stays, as the count confirms.
            Assert.Equal(3, Codebar.Delete("200000000030", "1", "1", ref err));
            Assert.Equal("该文献的状态是【借出】,无法删除", err);
            Assert.Equal(1, Iims("SELECT COUNT(*) FROM Cir_Codebar WHERE BookSn='200000000030'"));

            Codebar.SetState("200000000030", Codebar.BOOK_STATE_IN, ref err);
            // Back in the library, the copy is deleted with 0; a second delete finds nothing and
            // returns 2.
            Assert.Equal(0, Codebar.Delete("200000000030", "1", "1", ref err));
            Assert.Equal(2, Codebar.Delete("200000000030", "1", "1", ref err));
        }

        [Fact]
        public void ReaderFineAndPayoffKeepTheBalanceAndTheLog()
        {
            string err = "";
            // The reader starts out owing 3.
            Iims("INSERT INTO Cir_Usr(UserID, Money) VALUES('300000000012', 3)");

            // Fine adds 2 to the 3 already owed and still writes its log row; it returns 2 and
            // reports the total debt of 5 in err.
            Assert.Equal(2, CReader.Fine("300000000012", 2, "管理员", "污损", ref err));
            Assert.Equal("该读者有欠款：5 元", err);
            // Paying 5 brings Money to 0. The two log rows sum to -3, which matches a fine logged
            // as +2 and a payment logged as -5.
            Assert.Equal(0, CReader.Payoff("300000000012", 5, "管理员", "交款", ref err));
            Assert.Equal(0.0, Convert.ToDouble(Iims("SELECT Money FROM Cir_Usr WHERE UserID='300000000012'")));
            Assert.Equal(-3.0, Convert.ToDouble(Iims("SELECT SUM(FMoney) FROM Cir_Fine_Log WHERE UserID='300000000012'")));
            Assert.Equal(2, Iims("SELECT COUNT(*) FROM Cir_Fine_Log WHERE UserID='300000000012'"));

            // An unknown reader gets 1 and no log row.
            Assert.Equal(1, CReader.Fine("300000000020", 2, "管理员", "污损", ref err));
            Assert.Equal("没有这个读者的信息", err);
            Assert.Equal(0, Iims("SELECT COUNT(*) FROM Cir_Fine_Log WHERE UserID='300000000020'"));
        }

        [Fact]
        public void ReaderFineMoneyRisesStepByStep()
        {
            string err = "";
            Iims("INSERT INTO Cir_Usr(UserID, Money) VALUES('300000000038', 0)");
            // The due date is five days ago, so five overdue days are charged.
            DateTime due = DateTime.Now.AddDays(-5);

            // daily 1, 2, 2, 3, 3: the rate rises by 1 every 2 days
            Assert.Equal(11, CReader.FineMoney("300000000038", due, 1, 2, 1, "管理员", ref err, true));
            Assert.Equal(11.0, Convert.ToDouble(Iims("SELECT Money FROM Cir_Usr WHERE UserID='300000000038'")));
            // With 0 in place of 2, the rate stays at 1 per day, so 5 x 1 = 5. The final false
            // leaves Money at 11, as the read below shows.
            Assert.Equal(5, CReader.FineMoney("300000000038", due, 1, 0, 1, "管理员", ref err, false));
            // A due date tomorrow gives 0 and adds nothing to Money.
            Assert.Equal(0, CReader.FineMoney("300000000038", DateTime.Now.AddDays(1), 1, 2, 1, "管理员", ref err, true));
            Assert.Equal(11.0, Convert.ToDouble(Iims("SELECT Money FROM Cir_Usr WHERE UserID='300000000038'")));
        }

        [Fact]
        public void ReaderLoansLockAndDelete()
        {
            string err = "";
            Iims("INSERT INTO Cir_Usr(UserID) VALUES('300000000046')");
            Iims("INSERT INTO Cir_Bespeak(UserID) VALUES('300000000046')");
            // One loan has been overdue since 2020 and one is due in 2099, giving two current
            // books with one exceeded.
            Iims("INSERT INTO Cir_Loan(BookSn, UserID, EndDate) VALUES('200000000006', '300000000046', '2020-01-01')");
            Iims("INSERT INTO Cir_Loan(BookSn, UserID, EndDate) VALUES('200000000014', '300000000046', '2099-01-01')");

            Assert.Equal(2, CReader.GetCurrentBooks("300000000046"));
            Assert.Equal(1, CReader.HaveExceedBook("300000000046", ref err));
            // Lock and Unlock write the State column as '挂失' and '正常'.
            Assert.True(CReader.Lock("300000000046"));
            Assert.Equal("挂失", Iims("SELECT State FROM Cir_Usr WHERE UserID='300000000046'"));
            Assert.True(CReader.Unlock("300000000046"));
            Assert.Equal("正常", Iims("SELECT State FROM Cir_Usr WHERE UserID='300000000046'"));

            Assert.Equal(0, CReader.Verify("300000000046", ref err));
            // Delete removes the reader and the reservation and logs '注销' in Cir_Usr_Log;
            // afterwards Verify returns 1.
            Assert.Equal(0, CReader.Delete("300000000046", "管理员", ref err));
            Assert.Equal(1, CReader.Verify("300000000046", ref err));
            Assert.Equal(0, Iims("SELECT COUNT(*) FROM Cir_Bespeak WHERE UserID='300000000046'"));
            Assert.Equal("注销", Iims("SELECT Action FROM Cir_Usr_Log WHERE UserID='300000000046'"));
        }

        [Fact]
        public void ReaderDeleteGivesItsConnectionBack()
        {
            string err = "";
            string iims = SiteInfo.iimsConnectString;
            // With at most two pooled connections and a 2-second connect timeout, a Delete that
            // kept its connection open would leave the third call waiting for a free one until the
            // wait times out. The reader does not exist, yet each call is expected to return 0
            // with no error.
            SiteInfo.iimsConnectString = iims + "Max Pool Size=2;Connect Timeout=2;";
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(0, CReader.Delete("300000000053", "管理员", ref err));
                }
                Assert.Equal("", err);
            }
            finally
            {
                // SiteInfo is static, so the setting is restored for every later test.
                SiteInfo.iimsConnectString = iims;
            }
        }

        [Fact]
        public void LogsCheckTheirItemsBeforeWriting()
        {
            string err = "";
            LoanLogItem loan = new LoanLogItem { BookSN = "200000000006", UserID = "300000000012", Action = "借书", ActionTime = DateTime.Now, Operator = "管理员" };
            Assert.Equal(0, LoanLog.Log(loan, ref err));
            // 300000000013 fails the check digit: 3 and 1 doubled give 6+2 = 8, so the number must
            // end in 2. The log is refused with 3, and the item then goes back to the valid
            // 300000000012.
            loan.UserID = "300000000013";
            Assert.Equal(3, LoanLog.Log(loan, ref err));
            loan.UserID = "300000000012";
            loan.Action = "";
            // An empty Action is refused with 4, and err names the field.
            Assert.Equal(4, LoanLog.Log(loan, ref err));
            Assert.Equal("【日志】操作名称不能为空", err);

            StowLogItem stow = new StowLogItem { BookSN = "200000000006", Memo = "新书", Action = "入库", ActionTime = new DateTime(2026, 3, 4, 5, 6, 7), Operator = "" };
            // A stow item with an empty Operator is refused with 5.
            Assert.Equal(5, StowLog.Log(stow, ref err));
            stow.Operator = "管理员";
            Assert.Equal(0, StowLog.Log(stow, ref err));
            // The ActionTime written is read back exactly, down to the second.
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), Iims("SELECT ActionTime FROM Cir_Stow_Log WHERE Memo='新书'"));

            FineLogItem fine = new FineLogItem { UserID = "300000000012", Reason = " ", FTime = DateTime.Now, FMoney = 1.5, Operator = "管理员" };
            Assert.Equal(3, FineLog.Log(fine, ref err));
            // Only the first loan item wrote a row; the refused ones left Cir_Loan_Log untouched.
            Assert.Equal(1, Iims("SELECT COUNT(*) FROM Cir_Loan_Log WHERE Action='借书'"));
        }

        [Fact]
        public void DictionaryReadsThePositions()
        {
            Iims("INSERT INTO Cir_Lib_Pos(libcode, libname) VALUES('B2', '二楼阅览室')");

            // A dictionary created after the insert maps the libcode B2 to its libname.
            Assert.Equal("二楼阅览室", new IimsDictionary().LiteraturePosition["B2"]);
        }
    }
}
