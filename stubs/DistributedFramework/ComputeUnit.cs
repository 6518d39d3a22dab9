// Stand-in for the distributed index server (DistributedFramework), which cannot be had here:
// the interface and record type that CalvaZa calls, and a small server object that keeps its
// tables and the records indexed into them, published over .NET Remoting TCP. Not part of the
// product.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using CoreEx.Entity;

namespace DistributedFramework
{
    /// <summary>
    /// A batch of records to index: field names and one array of values per record.
    /// </summary>
    [Serializable]
    public class Records
    {
        public string[] FieldNames;
        public string[][] Values;
    }

    /// <summary>
    /// The index server as its clients reach it.
    /// </summary>
    public interface IComputeUnit
    {
        List<TableInfo> GetTableInfos();
        void CreateTable(TableInfo table);
        void DropTable(TableInfo table);
        void Index(string tableName, Records records);
        void Compact(string tableName);
    }

    /// <summary>
    /// Keeps tables and, per table, the records indexed into it (field name to value).
    /// </summary>
    public class ComputeUnit : MarshalByRefObject, IComputeUnit
    {
        private readonly Dictionary<string, TableInfo> l_Tables = new Dictionary<string, TableInfo>();
        private readonly Dictionary<string, List<Dictionary<string, string>>> l_Records = new Dictionary<string, List<Dictionary<string, string>>>();

        public List<TableInfo> GetTableInfos()
        {
            lock (l_Tables)
            {
                return new List<TableInfo>(l_Tables.Values);
            }
        }

        public void CreateTable(TableInfo table)
        {
            lock (l_Tables)
            {
                if (l_Tables.ContainsKey(table.Name))
                {
                    throw new InvalidOperationException("table exists: " + table.Name);
                }
                l_Tables.Add(table.Name, table);
                l_Records.Add(table.Name, new List<Dictionary<string, string>>());
            }
        }

        public void DropTable(TableInfo table)
        {
            lock (l_Tables)
            {
                l_Tables.Remove(table.Name);
                l_Records.Remove(table.Name);
            }
        }

        public void Index(string tableName, Records records)
        {
            lock (l_Tables)
            {
                List<Dictionary<string, string>> rows = GetRecords(tableName);
                foreach (string[] values in records.Values)
                {
                    Dictionary<string, string> row = new Dictionary<string, string>();
                    for (int i = 0; i < records.FieldNames.Length; i++)
                    {
                        row[records.FieldNames[i]] = values[i];
                    }
                    rows.Add(row);
                }
            }
        }

        public void Compact(string tableName)
        {
            GetRecords(tableName);
        }

        /// <summary>
        /// The records indexed into a table so far, in the order they came.
        /// </summary>
        public List<Dictionary<string, string>> GetRecords(string tableName)
        {
            List<Dictionary<string, string>> rows;
            if (!l_Records.TryGetValue(tableName, out rows))
            {
                throw new ArgumentException("no such table: " + tableName);
            }
            return rows;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Publishes a new server object as tcp://host:port/name and returns it.
        /// </summary>
        public static ComputeUnit Publish(int port, string name)
        {
            ChannelServices.RegisterChannel(new TcpChannel(port), false);
            ComputeUnit unit = new ComputeUnit();
            RemotingServices.Marshal(unit, name, typeof(IComputeUnit));
            return unit;
        }

        public static void Main(string[] args)
        {
            int port = 8000;
            string name = "ComputeUnit";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--name") name = args[i + 1];
            }
            Publish(port, name);
            Console.WriteLine("index server listening on tcp://127.0.0.1:" + port + "/" + name);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
