// Stand-in for SQL Server: starts the TDS listener over a SQLite database file.
using System;
using System.Net;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>Arguments: [address:port] [database file]; defaults 127.0.0.1:1433 and bazaryab.db.</summary>
        public static void Main(string[] args)
        {
            string[] endpoint = (args.Length > 0 ? args[0] : "127.0.0.1:1433").Split(':');
            var engine = SqlEngine.Open(args.Length > 1 ? args[1] : "bazaryab.db");
            var server = new TdsServer(engine, IPAddress.Parse(endpoint[0]), int.Parse(endpoint[1]));
            Console.WriteLine("SQL Server stand-in listening on " + server.EndPoint);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
