using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace NucleusDatabaseDiagnosticsTests
{
    /// <summary>
    /// Runs the SQL Server stand-in of stubs/ on a free port with a fresh copy of its instance folder, and a config
    /// file in the working folder that points the library at it
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// This is one fixed folder, so two StandIns alive at once would overwrite each other's
        /// instance and config.
        /// </summary>
        private static readonly string root = Path.Combine(Path.GetTempPath(), "nucleus-tests");
        private static readonly string stubs = Path.Combine(FindRepository(), "stubs");
        private readonly Process server;

        /// <summary>
        /// The instance folder, whose data files are named as the library finds them: "\Data\" + file name
        /// </summary>
        public readonly string Instance = Path.Combine(root, "instance");
        public readonly int Port;

        static StandIn()
        {
            // Before any registry access: the store stays the same for the whole run, as does the instance folder
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
        }

        /// <summary>
        /// Starts the stand-in after prepare has changed its instance folder
        /// </summary>
        public StandIn(Action<StandIn> prepare = null)
        {
            // Each StandIn starts from the stock files and drops whatever the previous test
            // changed.
            if (Directory.Exists(this.Instance))
            {
                Directory.Delete(this.Instance, true);
            }
            Directory.CreateDirectory(this.Instance);
            foreach (string file in Directory.GetFiles(Path.Combine(stubs, "Instance")))
            {
                File.Copy(file, Path.Combine(this.Instance, Path.GetFileName(file)));
            }
            prepare?.Invoke(this);

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string config = Path.Combine(root, "Privifen\\Nucleus Server", "Nucleus Server.exe.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, File.ReadAllText(Path.Combine(stubs, "Privifen\\Nucleus Server", "Nucleus Server.exe.config")).Replace("127.0.0.1,14330", "127.0.0.1," + this.Port));
            // The library looks for the config relative to the working folder.
            Environment.CurrentDirectory = root;

            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", typeof(NucleusSqlServerStandIn.Program).Assembly.Location, this.Instance, this.Port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            this.server = Process.Start(start);
            string line = this.server.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("Listening"))
            {
                throw new InvalidOperationException("The SQL Server stand-in did not start: " + line);
            }
        }

        /// <summary>
        /// The path of a data or log file of the instance, such as "Nucleus Log_log.LDF"
        /// </summary>
        public string DataFile(string name)
        {
            // Combines to the name the library builds, SQLPath + "\Data\" + name, inside the
            // instance folder.
            return Path.Combine(this.Instance, "\\Data\\" + name);
        }

        public string Catalog
        {
            get { return File.ReadAllText(Path.Combine(this.Instance, "catalog.txt")); }
        }

        /// <summary>
        /// Writes the catalog with each database given as "name|state", the others detached
        /// </summary>
        public void SetCatalog(params string[] databases)
        {
            File.WriteAllLines(Path.Combine(this.Instance, "catalog.txt"), new[] { "clr enabled|0" }.Concat(databases.Select(d => d.Split('|')).Select(d =>
                string.Format("{0}|\\Data\\{0}.mdf|\\Data\\{0}_log.LDF|{1}|MULTI_USER|nucleus|OFF", d[0], d[1]))));
        }

        public void Dispose()
        {
            this.server.Kill();
            this.server.WaitForExit();
        }

        private static string FindRepository()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs", "Instance")))
            {
                // Walks up one folder at a time from the test binaries until a folder containing
                // stubs/Instance is found.
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }
    }
}
