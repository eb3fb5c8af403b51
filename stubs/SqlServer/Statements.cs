// Part of the stand-in for the SQL Server instance NUCLEUS: the statements that NucleusDatabaseCommandHelper sends,
// each answered from the catalog and the database files, with SQL Server's error numbers and wording.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NucleusSqlServerStandIn
{
    internal partial class Session
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Name = @"(\[[^\]]+\]|\w+)";

        /// <summary>
        /// Runs one statement; gives the number of rows it returned or changed, -1 where it does not count them
        /// </summary>
        private long Execute(string statement, Dictionary<string, object> parameters)
        {
            Match m;
            if ((m = Regex.Match(statement, @"^USE\s+" + Name + "$", Options)).Success)
            {
                Use(Unquote(m.Groups[1].Value));
                return -1;
            }
            if ((m = Regex.Match(statement, @"^SELECT\s+name\s+FROM\s+sys\.sysdatabases\s+WHERE\s+name\s*=\s*(\S+)$", Options)).Success)
            {
                string name = (string)Argument(m.Groups[1].Value, parameters);
                Database database = this.catalog.Find(name);
                List<object[]> rows = new List<object[]>();
                // Only master is known among the system databases. SQL Server also has rows for
                // tempdb, model and msdb, which give no row here.
                if (database != null || name.Equals("master", StringComparison.OrdinalIgnoreCase))
                {
                    rows.Add(new object[] { database == null ? "master" : database.Name });
                }
                Result(new[] { "name" }, new[] { typeof(string) }, rows);
                return rows.Count;
            }
            if ((m = Regex.Match(statement, @"^CREATE\s+DATABASE\s+" + Name + @"\s+ON\s+(.+)\s+FOR\s+(ATTACH|ATTACH_REBUILD_LOG)$", Options)).Success)
            {
                List<string> files = Regex.Matches(m.Groups[2].Value, @"FILENAME\s*=\s*(N?'(?:[^']|'')*')", Options).Cast<Match>()
                    .Select(f => (string)Argument(f.Groups[1].Value, parameters)).ToList();
                Attach(Unquote(m.Groups[1].Value), files, m.Groups[3].Value.Equals("ATTACH_REBUILD_LOG", StringComparison.OrdinalIgnoreCase));
                return -1;
            }
            if ((m = Regex.Match(statement, @"^ALTER\s+DATABASE\s+" + Name + @"\s+SET\s+(EMERGENCY|SINGLE_USER|MULTI_USER|TRUSTWORTHY\s+(ON|OFF))(\s+WITH\s+ROLLBACK\s+IMMEDIATE)?$", Options)).Success)
            {
                Database database = Require(Unquote(m.Groups[1].Value), 5011, "User does not have permission to alter database '{0}', the database does not exist, or the database is not in a state that allows access checks.");
                string option = m.Groups[2].Value.ToUpperInvariant();
                if (option == "EMERGENCY")
                {
                    database.State = option;
                }
                else if (option.StartsWith("TRUSTWORTHY"))
                {
                    database.Trustworthy = m.Groups[3].Value.ToUpperInvariant() == "ON";
                }
                else
                {
                    database.UserAccess = option;
                }
                this.catalog.Save();
                return -1;
            }
            if ((m = Regex.Match(statement, @"^DBCC\s+checkdb\s*\(\s*" + Name + @"\s*,\s*REPAIR_ALLOW_DATA_LOSS\s*\)$", Options)).Success)
            {
                Database database = Require(Unquote(m.Groups[1].Value), 2520, "Could not find database '{0}'. The database either does not exist, or was dropped before a statement tried to use it. Verify if the database exists by querying the sys.databases catalog view.");
                if (database.UserAccess != "SINGLE_USER")
                {
                    throw new SqlError(7919, "Repair statement not processed. Database needs to be in single user mode.");
                }
                // The repair always reports 0 errors. SQL Server's CHECKDB actually examines the
                // database and reports what it finds.
                database.WriteModems(database.ReadModems());
                database.State = "ONLINE";
                this.catalog.Save();
                Message(0xAB, 8989, 0, "CHECKDB found 0 allocation errors and 0 consistency errors in database '" + database.Name + "'.");
                return -1;
            }
            if (Regex.IsMatch(statement, @"^RECONFIGURE$", Options))
            {
                this.catalog.ClrEnabled = this.catalog.ClrEnabledPending ?? this.catalog.ClrEnabled;
                this.catalog.Save();
                return -1;
            }
            if (Regex.IsMatch(statement, @"^SELECT\s+\*\s+FROM\s+(dbo\.)?modems$", Options))
            {
                List<object[]> modems = CurrentDatabase(208, "Invalid object name 'dbo.modems'.").ReadModems();
                Result(new[] { "ModemID", "Name", "IsLocal" }, new[] { typeof(int), typeof(string), typeof(bool) }, modems);
                return modems.Count;
            }
            if ((m = Regex.Match(statement, @"^(?:EXEC(?:UTE)?\s+(?:master\.)?(?:dbo\.)?|(?=sp_))(\w+)(?:\s+(.*))?$", Options)).Success)
            {
                object[] arguments = Split(m.Groups[2].Value, ',').Select(a => Argument(Regex.Replace(a, @"^@\w+\s*=\s*", ""), parameters)).ToArray();
                return Procedure(m.Groups[1].Value.ToLowerInvariant(), arguments);
            }
            // Any statement outside the patterns above fails with 102, even valid T-SQL that SQL
            // Server would run.
            throw new SqlError(102, "Incorrect syntax near '" + statement.Split(' ').Last() + "'.");
        }

        /// <summary>
        /// Runs a stored procedure with its arguments in order
        /// </summary>
        private long Procedure(string name, object[] arguments)
        {
            const string noDatabase = "The database '{0}' does not exist. Supply a valid database name. To see available databases, use sys.databases.";
            switch (name)
            {
                case "sp_helpdb":
                    Database database = Require((string)arguments[0], 15010, noDatabase);
                    string status = database.State == "OFFLINE" ? null : string.Format("Status={0}, Updateability=READ_WRITE, UserAccess={1}, Recovery=FULL, Version=611", database.State, database.UserAccess);
                    Result(new[] { "name", "owner", "status" }, new[] { typeof(string), typeof(string), typeof(string) }, new List<object[]> { new object[] { database.Name, database.Owner, status } });
                    return 1;
                case "sp_detach_db":
                    database = Require((string)arguments[0], 15010, noDatabase);
                    if (this.catalog.Sessions.Any(s => s != this && s.Database == database.Name))
                    {
                        throw new SqlError(3703, "Cannot detach the database '" + database.Name + "' because it is currently in use.");
                    }
                    this.catalog.Databases.Remove(database);
                    this.catalog.Save();
                    return -1;
                case "sp_resetstatus":
                    // The suspect flag is cleared; the database stays as it is until it is recovered or repaired
                    Require((string)arguments[0], 15010, noDatabase);
                    return -1;
                case "sp_configure":
                    // Only 'clr enabled' is accepted. Any other option name fails here with 15123,
                    // even one SQL Server knows.
                    if (!"clr enabled".Equals(arguments[0] as string, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SqlError(15123, "The configuration option '" + arguments[0] + "' does not exist, or it may be an advanced option.");
                    }
                    this.catalog.ClrEnabledPending = Convert.ToInt32(arguments[1]);
                    Message(0xAB, 15457, 0, string.Format("Configuration option 'clr enabled' changed from {0} to {1}. Run the RECONFIGURE statement to install.", this.catalog.ClrEnabled, this.catalog.ClrEnabledPending));
                    return -1;
                case "sp_changedbowner":
                    database = CurrentDatabase(15109, "Cannot change the owner of the master, model, tempdb or distribution database.");
                    // The owner is stored as given, with no check that such a login exists, which
                    // SQL Server requires.
                    database.Owner = (string)arguments[0];
                    this.catalog.Save();
                    return -1;
                case "usp_modems_del":
                    database = CurrentDatabase(2812, "Could not find stored procedure 'dbo.usp_Modems_Del'.");
                    List<object[]> modems = database.ReadModems();
                    object[] modem = modems.FirstOrDefault(row => (int)row[0] == Convert.ToInt32(arguments[0]));
                    if (modem != null && (bool)modem[2])
                    {
                        throw new SqlError(50000, "The local modem cannot be deleted.");
                    }
                    modems.Remove(modem);
                    database.WriteModems(modems);
                    return modem == null ? 0 : 1;
                default:
                    throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            }
        }

        /// <summary>
        /// Makes a database the session's current one; it must be attached and ONLINE or in EMERGENCY
        /// </summary>
        private void Use(string name)
        {
            Database database = this.catalog.Find(name);
            string newDatabase = database == null ? "master" : database.Name;
            if (database == null && !name.Equals("master", StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlError(911, "Could not locate entry in sysdatabases for database '" + name + "'. No entry found with that name. Make sure that the name is entered correctly.");
            }
            // Single-user mode is not enforced: USE succeeds however many sessions are already in
            // the database, whereas SQL Server refuses the extra connection with error 924.
            // EMERGENCY databases open for any login here, while SQL Server admits only sysadmin
            // members.
            if (database != null && database.State == "SUSPECT")
            {
                throw new SqlError(926, "Database '" + name + "' cannot be opened. It has been marked SUSPECT by recovery. See the SQL Server errorlog for more information.");
            }
            if (database != null && database.State == "OFFLINE")
            {
                throw new SqlError(942, "Database '" + name + "' cannot be opened because it is offline.");
            }
            EnvChange(1, newDatabase, this.Database);
            Message(0xAB, 5701, 0, "Changed database context to '" + newDatabase + "'.");
            this.Database = newDatabase;
        }

        /// <summary>
        /// Attaches a database from its data file and its log file, or with a new log file
        /// </summary>
        private void Attach(string name, List<string> files, bool rebuildLog)
        {
            if (this.catalog.Find(name) != null)
            {
                throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
            }
            foreach (string file in files.Where(f => !File.Exists(f)))
            {
                throw new SqlError(5120, "Unable to open the physical file \"" + file + "\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
            }
            long lsn = Catalog.ReadLsn(files[0]);
            string logFile = rebuildLog ? Regex.Replace(files[0], @"\.mdf$", "_log.LDF", RegexOptions.IgnoreCase) : files[1];
            if (rebuildLog)
            {
                File.WriteAllText(logFile, lsn + "\n");
            }
            else if (Catalog.ReadLsn(logFile) != lsn)
            {
                throw new SqlError(9003, string.Format("The log scan number ({0}:0:1) passed to log scan in database '{1}' is not valid. This error may indicate data corruption or that the log file (.ldf) does not match the data file (.mdf). If this error occurred during replication, re-create the publication. Otherwise, restore from backup if the problem results in a failure during startup.", Catalog.ReadLsn(logFile), name));
            }
            this.catalog.Databases.Add(new Database { Name = name, DataFile = files[0], LogFile = logFile, State = "ONLINE", UserAccess = "MULTI_USER", Owner = this.login });
            this.catalog.Save();
        }

        private Database Require(string name, int number, string message)
        {
            Database database = this.catalog.Find(name);
            if (database == null)
            {
                throw new SqlError(number, string.Format(message, name));
            }
            return database;
        }

        /// <summary>
        /// The session's current database, with the given error while that is master
        /// </summary>
        private Database CurrentDatabase(int number, string message)
        {
            Database database = this.catalog.Find(this.Database);
            if (database == null)
            {
                throw new SqlError(number, message);
            }
            return database;
        }

        /// <summary>
        /// The value of an argument: a parameter, a quoted string, a bracketed name, a number or a bare word
        /// </summary>
        private static object Argument(string text, Dictionary<string, object> parameters)
        {
            text = text.Trim();
            int number;
            if (text.StartsWith("@"))
            {
                if (!parameters.ContainsKey(text))
                {
                    throw new SqlError(137, "Must declare the scalar variable \"" + text + "\".");
                }
                return parameters[text];
            }
            if (Regex.IsMatch(text, "^N?'.*'$", Options))
            {
                return text.Substring(text.IndexOf('\'') + 1, text.Length - text.IndexOf('\'') - 2).Replace("''", "'");
            }
            return int.TryParse(text, out number) ? (object)number : Unquote(text);
        }

        private static string Unquote(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2) : name;
        }
    }
}
