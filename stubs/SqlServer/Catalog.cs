// Part of the stand-in for the SQL Server instance NUCLEUS: its master, kept in catalog.txt in the instance folder,
// and the database files in the stand-in's own form. A data file (.mdf) holds its log sequence number, then one line
// a dbo.modems row: id|name|1 for the local modem, else 0. A log file (.ldf) holds the log sequence number.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NucleusSqlServerStandIn
{
    /// <summary>
    /// An attached database as the catalog holds it
    /// </summary>
    internal class Database
    {
        public string Name, DataFile, LogFile, State, UserAccess, Owner;
        public bool Trustworthy;

        /// <summary>
        /// Reads the dbo.modems rows: id, name, whether it is the local modem
        /// </summary>
        public List<object[]> ReadModems()
        {
            return File.ReadAllLines(this.DataFile).Skip(1).Select(line => line.Split('|'))
                .Select(row => new object[] { int.Parse(row[0]), row[1], row[2] == "1" }).ToList();
        }

        /// <summary>
        /// Writes the modems back and raises the log sequence number in both files, as every change does
        /// </summary>
        public void WriteModems(List<object[]> modems)
        {
            // Each write raises the number by exactly one. SQL Server's log sequence numbers do
            // not advance by one per change.
            string lsn = (Catalog.ReadLsn(this.DataFile) + 1).ToString();
            File.WriteAllLines(this.DataFile, new[] { lsn }.Concat(modems.Select(row => row[0] + "|" + row[1] + "|" + ((bool)row[2] ? "1" : "0"))));
            File.WriteAllText(this.LogFile, lsn + "\n");
        }
    }

    /// <summary>
    /// The attached databases and the server's 'clr enabled' setting, saved on each change so that a restart keeps them
    /// </summary>
    internal class Catalog
    {
        private readonly string folder;
        private readonly string path;
        public readonly List<Database> Databases = new List<Database>();
        public readonly List<Session> Sessions = new List<Session>();
        public int ClrEnabled;
        public int? ClrEnabledPending;

        public Catalog(string folder)
        {
            this.folder = folder;
            this.path = Path.Combine(folder, "catalog.txt");
            foreach (string line in File.ReadAllLines(this.path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                string[] fields = line.Split('|');
                if (fields[0] == "clr enabled")
                {
                    this.ClrEnabled = int.Parse(fields[1]);
                    continue;
                }
                this.Databases.Add(new Database
                {
                    Name = fields[0],
                    DataFile = Path.Combine(folder, fields[1]),
                    LogFile = Path.Combine(folder, fields[2]),
                    State = fields[3],
                    UserAccess = fields[4],
                    Owner = fields[5],
                    Trustworthy = fields[6] == "ON"
                });
            }
        }

        /// <summary>
        /// Finds an attached database by name, as SQL Server does regardless of case
        /// </summary>
        public Database Find(string name)
        {
            return this.Databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public void Save()
        {
            List<string> lines = new List<string>
            {
                "# The stand-in's master. Paths are relative to the instance folder; state is ONLINE, SUSPECT, EMERGENCY or OFFLINE.",
                "clr enabled|" + this.ClrEnabled,
                "# name|data file|log file|state|user access|owner|trustworthy"
            };
            lines.AddRange(this.Databases.Select(d => string.Join("|", d.Name, Relative(d.DataFile), Relative(d.LogFile), d.State, d.UserAccess, d.Owner, d.Trustworthy ? "ON" : "OFF")));
            File.WriteAllLines(this.path, lines);
        }

        public static long ReadLsn(string file)
        {
            return long.Parse(File.ReadAllLines(file)[0]);
        }

        private string Relative(string file)
        {
            return file.StartsWith(this.folder + "/") ? file.Substring(this.folder.Length + 1) : file;
        }
    }
}
