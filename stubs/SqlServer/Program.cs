// Stand-in for the SQL Server 2005 named instance NUCLEUS, not SQL Server itself: it speaks just the TDS that
// Mono's System.Data.SqlClient sends, and answers the statements of NucleusDatabaseCommandHelper from the
// catalog and database files in its instance folder (Catalog.cs, Statements.cs).
// Usage: mono SqlServer.exe <instance folder> [port, default 14330]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

namespace NucleusSqlServerStandIn
{
    /// <summary>
    /// Starts the stand-in: records the instance folder as SQL Server's setup does and serves TDS on 127.0.0.1
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe <instance folder> [port]");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]).TrimEnd('/');
            int port = args.Length > 1 ? int.Parse(args[1]) : 14330;
            Catalog catalog = new Catalog(folder);

            // The library reads the data files at SQLPath + "\Data\" + file name
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\NUCLEUS\Setup"))
            {
                key.SetValue("SQLPath", folder + "/");
                key.Flush();
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port + ", instance folder " + folder);
            while (true)
            {
                Session session = new Session(listener.AcceptTcpClient(), catalog);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }
}
