/*
 * Checks how LingoProject is kept in the EasySite2 portal database, along with the server classes
 * that indexing relies on. Projects are saved, reloaded through the (id, connection) constructor
 * and deleted. The identifier, title and security fields are derived from the field flags. Servers
 * are added, listed and removed through LingoServerManager, and tables are created and dropped
 * through DistributedServer. The newest project is found by MAX(ID), so each test reads its own
 * row right after saving it.
 */
using System.Collections.Generic;
using CalvaZa.Lingo;
using CoreEx.Entity;
using Xunit;

namespace CalvaZa.Tests
{
    [Collection("SqlServer")]
    public class LingoTests
    {
        private readonly SqlServerFixture l_Db;
        /// <summary>
        /// Portal connection string, passed to every Save, load and Delete.
        /// </summary>
        private readonly string l_Portal;

        public LingoTests(SqlServerFixture db)
        {
            l_Db = db;
            l_Portal = db.ConnectionString("EasySite2");
            SqlServerFixture.UseChineseCulture();
        }

        private int LastProjectID()
        {
            return (int)l_Db.Scalar("EasySite2", "SELECT MAX(ID) FROM Lingo_Project");
        }

        [Fact]
        public void NewProjectIsSavedLoadedByItsIdAndDeleted()
        {
            LingoProject project = new LingoProject { Title = "学位论文", LingoTableName = "Thesis" };
            project.Source_HostDsnService = "127.0.0.1";
            project.Source_Database = "Src";
            project.Source_FieldInfo.Add("ID", new LingoFieldInfo { FieldName = "ID", FieldCaption = "编号", IsIdentifier = true, UniDataType = 2 });
            project.Source_FieldInfo.Add("Title", new LingoFieldInfo { FieldName = "Title", FieldCaption = "题名", IsTitleField = true, UniDataType = 1, UniIndexType = 1 });
            // The first Save inserts a row and sets project.ID to that row's ID.
            Assert.True(project.Save(l_Portal));

            int id = LastProjectID();
            Assert.Equal(id, project.ID);
            // A second Save of the same object updates its row, so MAX(ID) is unchanged.
            Assert.True(project.Save(l_Portal));
            Assert.Equal(id, LastProjectID());
            LingoProject loaded = new LingoProject(id, l_Portal);
            Assert.Equal(id, loaded.ID);
            Assert.Equal("学位论文", loaded.Title);
            Assert.Equal("Src", loaded.Source_Database);
            Assert.Equal("题名", loaded.Source_FieldInfo["Title"].FieldCaption);
            Assert.Equal(1, loaded.Source_FieldInfo["Title"].UniIndexType);
            // These values come from the IsIdentifier and IsTitleField flags and from the order
            // the fields were added: ID and then Title give "ID,Title".
            Assert.Equal("ID", loaded.Source_IdField);
            Assert.Equal("Title", loaded.Source_TitleField);
            Assert.Equal("ID,Title", loaded.Source_FetchFields);

            Assert.True(loaded.Delete(l_Portal));
            // Loading a deleted ID gives a project whose ID is 0.
            Assert.Equal(0, new LingoProject(id, l_Portal).ID);
        }

        [Fact]
        public void EditedProjectIsUpdatedInItsRowWithTheFieldFlags()
        {
            LingoProject project = new LingoProject { Title = "会议论文" };
            project.Source_FieldInfo.Add("F1", new LingoFieldInfo { FieldName = "F1", IsIdentifier = true });
            project.Save(l_Portal);
            int id = LastProjectID();

            LingoProject loaded = new LingoProject(id, l_Portal);
            loaded.Title = "会议论文集";
            loaded.SearchInBestMode = true;
            // Two identifier fields are joined as "F1 || F2", and the IsSecurityField flag sets
            // Source_SecurityField.
            loaded.Source_FieldInfo.Add("F2", new LingoFieldInfo { FieldName = "F2", IsIdentifier = true });
            loaded.Source_FieldInfo.Add("MJ", new LingoFieldInfo { FieldName = "MJ", IsSecurityField = true });
            Assert.True(loaded.Save(l_Portal));

            LingoProject again = new LingoProject(id, l_Portal);
            // Saving a loaded project updates its own row; it does not add one.
            Assert.Equal(id, LastProjectID());
            Assert.Equal("会议论文集", again.Title);
            Assert.True(again.SearchInBestMode);
            Assert.Equal("F1 || F2", again.Source_IdField);
            Assert.Equal("MJ", again.Source_SecurityField);
        }

        [Fact]
        public void ServerManagerAddsAServerOnceListsAndRemovesIt()
        {
            LingoServerManager manager = new LingoServerManager();
            DistributedServer server = new DistributedServer("127.0.0.1", l_Db.IndexServerPort, "Manager");
            string info = "";

            Assert.True(manager.AddServer(server, ref info, l_Portal));
            // Adding the same server a second time is refused with false, and info carries the
            // already-connected message.
            Assert.False(manager.AddServer(server, ref info, l_Portal));
            Assert.Equal("此服务器已经连接！", info);
            List<DistributedServer> servers = manager.LoadServers(l_Portal);
            Assert.Contains(servers, s => s.ObName == "Manager" && s.Port == l_Db.IndexServerPort);
            // LoadServerTags returns one entry per loaded server.
            Assert.Equal(servers.Count, manager.LoadServerTags(l_Portal).Count);

            Assert.True(manager.RemoveServer(server, l_Portal));
            Assert.DoesNotContain(manager.LoadServers(l_Portal), s => s.ObName == "Manager");
        }

        [Fact]
        public void DistributedServerAddsListsAndDropsTablesOnTheIndexServer()
        {
            int serverID = l_Db.AddIndexServer();
            DistributedServer server = new DistributedServer(serverID, l_Portal);
            TableInfo table = new TableInfo { Name = "Papers" };
            table.Fields.Add(new FieldInfo { Name = "PID" });
            server.AddTable(table);

            LingoProject project = new LingoProject { LingoServerID = serverID, LingoTableName = "Papers" };
            // LingoTable looks the table up by LingoTableName on the project's server; an unknown
            // name gives null.
            Assert.Equal("PID", project.LingoTable(l_Portal).Fields[0].Name);
            project.LingoTableName = "Nothing";
            Assert.Null(project.LingoTable(l_Portal));

            server.ReloadTables();
            Assert.True(server.Tables.ContainsKey("Papers"));
            server.DeleteTable(table);
            // The drop is checked against the table list the index server itself returns.
            Assert.Empty(server.GetDistributedServer().GetTableInfos().FindAll(t => t.Name == "Papers"));
        }
    }
}
