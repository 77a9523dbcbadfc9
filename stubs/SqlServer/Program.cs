// Stand-in for SQL Server, the database server the three programs use. Not part of the product.
// A small TDS 7.4 server on 127.0.0.1:1433: it takes any SQL or SSPI login (it checks no
// password), keeps each catalog in one SQLite file under the data folder and hands the SQL to
// SQLite, rewriting only the T-SQL the project's statements use and SQLite lacks.
// Usage: SqlServer <data folder> [<catalog>=<script run when that catalog is new> ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SqlServer <data folder> [<catalog>=<init script> ...]");
                return 2;
            }
            Directory.CreateDirectory(args[0]);
            var scripts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                scripts[args[i].Substring(0, eq)] = Path.GetFullPath(args[i].Substring(eq + 1));
            }
            var catalogs = new Catalogs(Path.GetFullPath(args[0]), scripts);
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:1433, data in " + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new Session(client, catalogs);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }
}
