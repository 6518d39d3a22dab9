using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using CalvaZa.Common;

namespace CalvaZa.Lingo
{
    public sealed class LingoServerManager
    {
        /// <summary>
        /// Returns true once the DELETE runs without throwing, even when no row matched; the
        /// affected-row count is not checked.
        /// </summary>
        public bool RemoveServer(DistributedServer s, string connectionString)
        {
            bool ret = false;

            try
            {
                string sSql = "DELETE FROM [EasySite2].[dbo].[Lingo_Servers] WHERE ObName=@ObName"
                    + " AND MachineName=@MachineName AND Port=@Port";

                using (SqlConnection conn = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(sSql, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    // A null name or machine binds as DBNull, and "=" against NULL never matches
                    // in SQL, so such a server is never removed.
                    cmd.Parameters.AddWithValue("@ObName", (object)s.ObName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MachineName", (object)s.MachineName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Port", s.Port);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }

                ret = true;
            }
            catch (Exception exp)
            {
                // Failures are logged and swallowed; callers only see false.
                ErrorProcessor.sfWriteErrorLog(exp, "");
            }

            return ret;
        }

        public bool AddServer(CalvaZa.Lingo.DistributedServer s, ref string execInfo, string connectionString)
        {
            bool ret = false;

            try
            {
                // Duplicate check on the same three-column key that RemoveServer deletes by.
                string sSql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Servers] WHERE ObName=@ObName"
                   + " AND MachineName=@MachineName AND Port=@Port";

                bool exists;
                using (SqlConnection conn = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(sSql, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@ObName", (object)s.ObName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@MachineName", (object)s.MachineName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Port", s.Port);
                    conn.Open();
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // One row is enough to treat the server as already present.
                        exists = dr.Read();
                    }
                }

                if (exists)
                {
                    execInfo = "此服务器已经连接！";
                }
                else
                {
                    // "1<>1" returns no rows but loads the table schema, so NewRow gets every
                    // column and the command builder can generate the INSERT.
                    sSql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Servers] WHERE 1<>1";

                    SqlDataAdapter da = new SqlDataAdapter(sSql, connectionString);
                    SqlCommandBuilder mySqlComBuilder = new SqlCommandBuilder(da);
                    DataTable dt = new DataTable();
                    da.Fill(dt);

                    DataRow dr1 = dt.NewRow();
                    dr1["ObName"] = s.ObName;
                    dr1["MachineName"] = s.MachineName;
                    dr1["Port"] = s.Port;

                    dt.Rows.Add(dr1);

                    // The INSERT is built by SqlCommandBuilder from the adapter's SELECT; columns
                    // not set here are left to their database defaults.
                    da.Update(dt);

                    ret = true;

                }
            }
            catch (Exception exp)
            {
                // On failure the exception message replaces execInfo and the method returns false.
                execInfo = exp.Message;
                ErrorProcessor.sfWriteErrorLog(exp, "");
            }

            return ret;
        }

        public List<DistributedServer> LoadServers(string connectionString)
        {
            SqlDataReader dr = null;
            try
            {
                List<DistributedServer> servers = new List<DistributedServer>();

                string sSql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Servers]";

                dr = SqlHelper.ExecuteReader(connectionString, CommandType.Text, sSql);

                while (dr.Read())
                {
                    // Each server is constructed from its ID and the connection string rather than
                    // from the row's other columns.
                    servers.Add(new DistributedServer((int)dr["ID"], connectionString));
                }

                return servers;

            }
            catch (Exception exp)
            {
                ErrorProcessor.sfWriteErrorLog(exp, "");
                // Errors yield an empty list, which callers cannot tell apart from an empty table.
                return new List<DistributedServer>();
            }
            finally
            {
                if (dr != null) dr.Close();
            }

        }

        //加载当前数据库中所有服务器的Tag
        public List<int> LoadServerTags(string connectionString)
        {
            SqlDataReader dr = null;
            try
            {
                List<int> ret = new List<int>();

                string sSql = "SELECT * FROM [EasySite2].[dbo].[Lingo_Servers]";

                dr = SqlHelper.ExecuteReader(connectionString, CommandType.Text, sSql);

                while (dr.Read())
                {
                    // A NULL ServerTag throws on the cast, and the catch then discards all tags
                    // read so far.
                    ret.Add((int)dr["ServerTag"]);
                }

                return ret;
            }
            catch (Exception exp)
            {
                ErrorProcessor.sfWriteErrorLog(exp, "");
                return new List<int>();
            }
            finally
            {
                if (dr != null) dr.Close();
            }
        }
    }
}
