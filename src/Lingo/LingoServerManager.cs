/*
 * Manages the Lingo_Servers table of distributed servers, where a server is matched by its ObName,
 * MachineName and Port. Adding first queries for a matching row and inserts only when none exists,
 * while removing deletes by the same three fields. The two load methods read every row: one builds
 * a DistributedServer from each ID and the shared connection string, the other collects the
 * ServerTag column. Each method catches its own exceptions, writes them to the error log and
 * returns false or an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using CalvaZa.Common;

namespace CalvaZa.Lingo
{
    public sealed class LingoServerManager
    {
        public bool RemoveServer(DistributedServer server, string connectionString)
        {
            // Becomes true once the delete runs without throwing, even if no row matched.
            bool result = false;

            try
            {
                string sql = "DELETE FROM [EasySite2].[dbo].[Lingo_Servers] WHERE ObName=@ObName"
                    + " AND MachineName=@MachineName AND Port=@Port";

                using (SqlConnection connection = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.Text;
                    // Null names are sent as DBNull.Value because a parameter whose value is null
                    // is treated as not supplied.
                    cmd.Parameters.AddWithValue("@ObName", (object)server.ObName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MachineName", (object)server.MachineName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Port", server.Port);
                    connection.Open();
                    cmd.ExecuteNonQuery();
                }

                result = true;
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        public bool AddServer(CalvaZa.Lingo.DistributedServer server, ref string execInfo, string connectionString)
        {
            // True only when a new row was inserted; an existing match returns false with a
            // message in execInfo, and a failure returns false with the exception message.
            bool result = false;

            try
            {
                string sql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Servers] WHERE ObName=@ObName"
                   + " AND MachineName=@MachineName AND Port=@Port";

                bool exists;
                using (SqlConnection connection = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@ObName", (object)server.ObName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MachineName", (object)server.MachineName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Port", server.Port);
                    connection.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Only whether a first row exists matters, and the reader and connection
                        // are disposed before any insert starts.
                        exists = reader.Read();
                    }
                }

                if (exists)
                {
                    execInfo = "此服务器已经连接！";
                }
                else
                {
                    // The 1<>1 filter returns no rows but still gives the adapter the table's
                    // schema, so the SqlCommandBuilder can generate the INSERT used by Update.
                    sql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Servers] WHERE 1<>1";

                    SqlDataAdapter adapter = new SqlDataAdapter(sql, connectionString);
                    SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
                    DataTable table = new DataTable();
                    adapter.Fill(table);

                    DataRow row = table.NewRow();
                    row["ObName"] = server.ObName;
                    row["MachineName"] = server.MachineName;
                    row["Port"] = server.Port;

                    table.Rows.Add(row);

                    // Update sends only rows added since Fill, here the single new row, through a
                    // connection the adapter opens from the connection string.
                    adapter.Update(table);

                    result = true;

                }
            }
            catch (Exception ex)
            {
                execInfo = ex.Message;
                ErrorProcessor.sfWriteErrorLog(ex, "");
            }

            return result;
        }

        public List<DistributedServer> LoadServers(string connectionString)
        {
            SqlDataReader reader = null;
            try
            {
                List<DistributedServer> servers = new List<DistributedServer>();

                string sql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Servers]";

                // The reader is closed in finally on both paths, since finally still runs after
                // the return inside try.
                reader = SqlHelper.ExecuteReader(connectionString, CommandType.Text, sql);

                while (reader.Read())
                {
                    // Only the ID column is read here, and it is passed with the connection string
                    // to the DistributedServer constructor.
                    servers.Add(new DistributedServer((int)reader["ID"], connectionString));
                }

                return servers;

            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                // An empty list is also what an empty table gives, so callers cannot tell the two
                // apart.
                return new List<DistributedServer>();
            }
            finally
            {
                if (reader != null) reader.Close();
            }

        }

        //加载当前数据库中所有服务器的Tag
        public List<int> LoadServerTags(string connectionString)
        {
            SqlDataReader reader = null;
            try
            {
                List<int> result = new List<int>();

                string sql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Servers]";

                reader = SqlHelper.ExecuteReader(connectionString, CommandType.Text, sql);

                while (reader.Read())
                {
                    // The cast requires ServerTag to come back as an int; a NULL or other type
                    // throws, and the method then returns an empty list, dropping tags already
                    // read.
                    result.Add((int)reader["ServerTag"]);
                }

                return result;
            }
            catch (Exception ex)
            {
                ErrorProcessor.sfWriteErrorLog(ex, "");
                return new List<int>();
            }
            finally
            {
                if (reader != null) reader.Close();
            }
        }
    }
}
