/*
 * Checks the personal-library records (favourite folders, saved literature, saved elements) and
 * the union-search log against the EasySite2 portal database, plus the MDLS search and download
 * logs written when super certification is on. Each type is saved with Update or Write, reloaded
 * through constructors that take an ID or other keys, and removed with Delete. A load that finds
 * nothing leaves ID at 0 or sets ErrorInfo instead of throwing. All classes share the SqlServer
 * fixture, so rows written by one test stay visible to later ones.
 */
using System.Collections.Generic;
using CalvaZa.Globals;
using CalvaZa.MyLib;
using CalvaZa.Search;
using Xunit;

namespace CalvaZa.Tests
{
    [Collection("SqlServer")]
    public class MyLibTests
    {
        private readonly SqlServerFixture l_Db;

        public MyLibTests(SqlServerFixture db)
        {
            l_Db = db;
            SqlServerFixture.UseChineseCulture();
        }

        private object Portal(string sql)
        {
            return l_Db.Scalar("EasySite2", sql);
        }

        [Fact]
        public void FavoriteFolderIsSavedChangedAndDeletedWithItsLiterature()
        {
            Favorite folder = new Favorite { Title = "我的收藏", Memo = "备注", UserID = 7, Open = true };
            // Update on a new folder inserts it and sets ID, which the subfolder and the
            // literature below use as their parent.
            Assert.True(folder.Update());
            new Favorite { Title = "子目录", UserID = 7, ParentID = folder.ID }.Update();
            new FavoriteLiteral { UserID = 7, FavoriteID = folder.ID, Title = "数据仓库" }.Update();

            Favorite loaded = new Favorite(folder.ID);
            Assert.Equal("备注", loaded.Memo);
            Assert.True(loaded.Open);
            // HasChild is true because of the subfolder added above.
            Assert.True(loaded.HasChild);
            loaded.Title = "常用";
            Assert.True(loaded.Update());
            Assert.Equal("常用", new Favorite(folder.ID).Title);

            // Deleting the folder also removes literature filed under it, as the two counts below
            // check.
            Assert.True(loaded.Delete());
            Assert.Equal(0, Portal("SELECT COUNT(*) FROM MyLib_Favorite WHERE ID=" + folder.ID));
            Assert.Equal(0, Portal("SELECT COUNT(*) FROM MyLib_FavoriteLiteral WHERE FavoriteID=" + folder.ID));
        }

        [Fact]
        public void FavoriteLiteralIsFoundByIdAndByProjectValueAndUser()
        {
            FavoriteLiteral literal = new FavoriteLiteral { UserID = 8, ProjectID = 3, ProjectType = "0", IdentifierField = "ID", IdentifierValue = "12", Title = "知识管理", Content = "摘要", FulltextLink = "/files/12.pdf" };
            Assert.True(literal.Update());

            Assert.Equal("/files/12.pdf", new FavoriteLiteral(literal.ID).FulltextLink);
            // Lookup by project ID, identifier value and user ID.
            FavoriteLiteral found = new FavoriteLiteral(3, "12", 8);
            Assert.Equal(literal.ID, found.ID);
            Assert.Equal("知识管理", found.Title);
            // The same project and value under another user finds nothing, leaving ID 0.
            Assert.Equal(0, new FavoriteLiteral(3, "12", 9).ID);

            Assert.True(found.Delete());
            // Loading a deleted record sets this fixed ErrorInfo message.
            Assert.Equal("读取收藏文献详细信息失败！", new FavoriteLiteral(literal.ID).ErrorInfo);
        }

        [Fact]
        public void FavoriteElementIsFoundByIdAndByUserTypeAndElement()
        {
            FavoriteElement element = new FavoriteElement { UserID = 8, ElementType = 2, ElementID = 30, ElementTitle = "学位论文库" };
            Assert.Equal(true, element.Update());

            Assert.Equal("学位论文库", new FavoriteElement(element.ID).ElementTitle);
            // The second lookup uses user ID, element type and element ID.
            Assert.Equal(element.ID, new FavoriteElement(8, 2, 30).ID);

            Assert.Equal(true, element.Delete());
            // After Delete, the same key lookup leaves ID 0.
            Assert.Equal(0, new FavoriteElement(8, 2, 30).ID);
        }

        [Fact]
        public void UnionSearchLogWritesOneRowOrOneRowAWordAndLoadsBack()
        {
            // The query word is 60 characters long, more than the stored limit.
            UnionSearchLog log = new UnionSearchLog { UserID = 5, ClientIp = "192.168.10.20", ProjectID = 1, IdentifierField = "ID", IdentifierValue = "1", Retrieve = true, RecordTitle = "数据", QueryWord = new string('词', 60) };
            Assert.True(log.Write());

            UnionSearchLog loaded = new UnionSearchLog(System.Convert.ToInt32(Portal("SELECT MAX(ID) FROM UnionSearch_Log")));
            // The stored query word is cut to its first 50 characters.
            Assert.Equal(new string('词', 50), loaded.QueryWord);
            // ClientIp_B keeps the first two octets of an IPv4 address.
            Assert.Equal("192.168", loaded.ClientIp_B);
            Assert.True(loaded.Retrieve);
            Assert.False(loaded.ViewRecord);

            log.QueryWordList = new List<string> { "数据", "仓库" };
            // With QueryWordList set, Write adds one row per listed word.
            Assert.True(log.Write());
            Assert.Equal(2, Portal("SELECT COUNT(*) FROM UnionSearch_Log WHERE QueryWord IN ('数据', '仓库')"));
        }

        [Fact]
        public void SuperCertifyLogsTakeTheImportedUsersUnit()
        {
            // The imported user is stored under the negated ID -21.
            l_Db.Scalar("MDLS", "INSERT INTO MDLS_UserImported(UserID, DeptName) VALUES(-21, '信息中心')");
            // The flag is static, so the finally block restores it for tests that run later in the
            // collection.
            SiteInfo.blnEnableSuperCertify = true;
            try
            {
                new UnionSearchLog { UserID = 21, ClientIp = "10.1.2.3", Download = true, RecordTitle = "下载的文献", QueryWord = "" }.Write();
                new UnionSearchLog { UserID = 22, ClientIp = "10.1.2.4", Retrieve = true, RecordTitle = "", QueryWord = " 检索词 " }.Write();
            }
            finally
            {
                SiteInfo.blnEnableSuperCertify = false;
            }
            // With super certification on, logs carry negated user IDs; user 21's download takes
            // the imported user's unit.
            Assert.Equal("信息中心", l_Db.Scalar("MDLS", "SELECT User_Unit FROM MDLS_DownloadLog WHERE Download_UserID='-21' AND DownLoad_Content='下载的文献'"));
            // User 22 is not imported, so the unit is empty; the query word is stored trimmed.
            Assert.Equal("", l_Db.Scalar("MDLS", "SELECT User_Unit FROM MDLS_SearchLog WHERE Search_UserID='-22' AND Search_Content='检索词'"));

            new JxLog_Search { Search_UserID = "-21", User_Unit = "自填", Search_Content = "单独检索" }.Write();
            new JxLog_Download { Download_UserID = "23", User_Unit = "自填", DownLoad_Content = "单独下载" }.Write();
            Assert.Equal("信息中心", l_Db.Scalar("MDLS", "SELECT User_Unit FROM MDLS_SearchLog WHERE Search_Content='单独检索'"));
            // Written directly, a log row whose user ID matches an imported user takes that user's
            // unit over the given one; otherwise the given unit stays.
            Assert.Equal("自填", l_Db.Scalar("MDLS", "SELECT User_Unit FROM MDLS_DownloadLog WHERE DownLoad_Content='单独下载'"));
        }
    }
}
