// Stand-in for SQL Server, used by the tests and the example program: not part of the product.
// This file runs the server as a program until it is killed.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>SqlServer.exe --port N --data DIR --schema DIR (port 0: a free one)</summary>
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }
            string port, data, schema;
            if (!options.TryGetValue("--port", out port) || !options.TryGetValue("--data", out data) || !options.TryGetValue("--schema", out schema))
            {
                Console.Error.WriteLine("usage: SqlServer.exe --port N --data DIR --schema DIR");
                return 2;
            }
            var server = new TdsServer(data, schema);
            Console.WriteLine("listening on 127.0.0.1:" + server.Start(int.Parse(port)));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
