using System;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using CalvaZa.Globals;
using DistributedFramework;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using SqlServerStandIn;
using Xunit;

namespace CalvaZa.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port with the schema under sql/, and points
    /// SiteInfo's connection strings at it: iims, EasySite2 and MDLS. Publishes an index-server
    /// stand-in as tcp://127.0.0.1:IndexServerPort/ComputeUnit. Keeps the KBase hosts of the TPI
    /// stand-in, and the ODBC data sources (SQLite files in an odbc.ini of its own), in its folder.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        public readonly string DataFolder;
        private readonly TdsServer l_Server;
        private readonly int l_Port;
        public readonly ComputeUnit IndexServer;
        public readonly int IndexServerPort;

        public SqlServerFixture()
        {
            UseChineseCulture();
            DataFolder = Path.Combine(Path.GetTempPath(), "calvaza-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            l_Server = new TdsServer(DataFolder, Path.Combine(RepositoryFolder(), "sql"));
            l_Port = l_Server.Start(0);
            SiteInfo.iimsConnectString = ConnectionString("iims");
            SiteInfo.dbConnection = ConnectionString("EasySite2");
            SiteInfo.jxConnection = ConnectionString("MDLS");
            // The source databases of the bridge, index and search tests.
            Scalar("master", "CREATE DATABASE Src");

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IndexServerPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            IndexServer = ComputeUnit.Publish(IndexServerPort, "ComputeUnit");

            TPI.Client.DataFolder = DataFolder;
            Environment.SetEnvironmentVariable("ODBCINI", Path.Combine(DataFolder, "odbc.ini"));
        }

        /// <summary>
        /// Adds an ODBC data source over a new SQLite file, listed where Mono's registry keeps the
        /// DSN names, and runs the statements there.
        /// </summary>
        public void AddOdbcSource(string dsn, params string[] statements)
        {
            File.AppendAllText(Path.Combine(DataFolder, "odbc.ini"), "[" + dsn + "]\nDriver=SQLite3\nDatabase=" + Path.Combine(DataFolder, dsn + ".sqlite") + "\n");
            foreach (RegistryKey root in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (RegistryKey key = root.CreateSubKey("SOFTWARE\\ODBC\\ODBC.INI\\ODBC Data Sources"))
                {
                    key.SetValue(dsn, "SQLite3");
                }
            }
            OdbcExec(dsn, statements);
        }

        public void OdbcExec(string dsn, params string[] statements)
        {
            using (OdbcConnection connection = new OdbcConnection("DSN=" + dsn))
            {
                connection.Open();
                foreach (string sql in statements)
                {
                    new OdbcCommand(sql, connection).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs statements in a KBase host of the TPI stand-in, creating the host if needed.
        /// </summary>
        public void KbaseExec(string host, params string[] statements)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(DataFolder, host + ".db")))
            {
                connection.Open();
                foreach (string sql in statements)
                {
                    new SqliteCommand(sql, connection).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The library's callers run under a Chinese culture (GB2312 code page, date formats).
        /// </summary>
        public static void UseChineseCulture()
        {
            CultureInfo culture = new CultureInfo("zh-CN");
            CultureInfo.DefaultThreadCurrentCulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
        }

        public static string RepositoryFolder()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "sql")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        /// <summary>
        /// The stand-in's address as a SQL Server bridge's Source_HostDsnService.
        /// </summary>
        public string DataSource
        {
            get { return "127.0.0.1," + l_Port; }
        }

        public string ConnectionString(string database)
        {
            return "Data Source=" + DataSource + ";Initial Catalog=" + database + ";User ID=sa;Password=sa;";
        }

        /// <summary>
        /// Adds a Lingo_Servers row for the index-server stand-in and returns its ID.
        /// </summary>
        public int AddIndexServer()
        {
            return (int)Scalar("EasySite2", "INSERT INTO Lingo_Servers(ObName, MachineName, Port) VALUES('ComputeUnit', '127.0.0.1', " + IndexServerPort + "); SELECT CAST(@@IDENTITY AS int)");
        }

        /// <summary>
        /// Runs a statement in a database and returns the first column of its first row.
        /// </summary>
        public object Scalar(string database, string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString(database)))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            l_Server.Stop();
            Directory.Delete(DataFolder, true);
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
