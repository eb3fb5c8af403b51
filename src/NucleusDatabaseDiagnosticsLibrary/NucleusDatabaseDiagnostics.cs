/*
 * Public entry point for checking and repairing the two databases. SetupConnectionString, called
 * by PerformAutomatedRepair, GetDatabaseStates and SetDatabaseOwner, reloads the shared static
 * connection string from configuration. AttachDatabase, DetachDatabase, RepairDatabase and
 * RemoveAllModems use that field as it stands, so one of the first three has to run before them.
 * GetDatabaseStates turns each database's attached flag and mode into a DatabaseState, and maps
 * recognised SQL error messages to PotentialCorruption, NoConnection or Timeout.
 * PerformAutomatedRepair attaches databases that are detached and repairs attached ones found
 * Offline, Suspect or Emergency.
 */
using System;
using System.Collections.Generic;

namespace NucleusDatabaseDiagnosticsLibrary
{
    /// <summary>
    /// Stores database type
    /// </summary>
    public enum DatabaseType
    {
        NucleusDatabase,
        NucleusLog
    }

    /// <summary>
    /// Stores database file type
    /// </summary>
    public enum DatabaseFileType
    {
        Mdf,
        Ldf
    }

    /// <summary>
    /// Stores database state
    /// </summary>
    public enum DatabaseState
    {
        /// <summary>
        /// In GetDatabaseStates, Attached and Detached come from IsDatabaseAttached, and Suspect,
        /// Emergency and Offline come from DatabaseMode. PotentialCorruption, NoConnection and
        /// Timeout come from exception text.
        /// </summary>
        Unknown,
        Attached,
        Detached,
        Suspect,
        Emergency,
        Offline,
        RetrievingStatus,
        PotentialCorruption,
        NoConnection,
        Timeout
    }

    /// <summary>
    /// Result of GetDatabaseMode. Online is the value it falls back to when the status is neither
    /// SUSPECT nor EMERGENCY and the database is found.
    /// </summary>
    public enum DatabaseMode
    {
        Online,
        Offline,
        Suspect,
        Emergency
    }

    /// <summary>
    /// Stores database states
    /// </summary>
    public class DatabaseStates
    {
        public DatabaseState NucleusDatabaseState { get; set; }
        public DatabaseState NucleusLogState { get; set; }
        public DatabaseState SystemState { get; set; }

        /// <summary>
        /// Every field starts as Unknown, so any state a caller does not set still reads Unknown.
        /// </summary>
        public DatabaseStates()
        {
            this.NucleusDatabaseState = DatabaseState.Unknown;
            this.NucleusLogState = DatabaseState.Unknown;
            this.SystemState = DatabaseState.Unknown;
        }
    }

    /// <summary>
    /// Public class used to implement database diagnostics
    /// </summary>
    public static class NucleusDatabaseDiagnostics
    {
        //Private Members
        /// <summary>
        /// Stores the connection string
        /// </summary>
        private static string connectionString;

        #region Public Members
        /// <summary>
        /// Performs an automated repair
        /// </summary>
        public static void PerformAutomatedRepair()
        {
            // The databases are handled in sequence. An unrecognised error on the first
            // propagates, so the second is then not attempted.
            SetupConnectionString();
            AutomatedRepairDatabase(DatabaseType.NucleusDatabase);
            AutomatedRepairDatabase(DatabaseType.NucleusLog);
        }

        /// <summary>
        /// Gets the database states
        /// </summary>
        /// <returns></returns>
        public static DatabaseStates GetDatabaseStates()
        {
            // Each database is checked in its own try block, so a recognised failure on the first
            // database still lets the second be checked.
            SetupConnectionString();
            DatabaseStates databaseStates = new DatabaseStates();

            try
            {
                // Attached is set first and only refined by the mode. An Online mode leaves it as
                // Attached.
                bool attached = NucleusDatabaseCommandHelper.IsDatabaseAttached(DatabaseType.NucleusDatabase, connectionString);
                if (attached)
                {
                    databaseStates.NucleusDatabaseState = DatabaseState.Attached;
                    DatabaseMode mode = NucleusDatabaseCommandHelper.GetDatabaseMode(DatabaseType.NucleusDatabase, connectionString);
                    if (mode == DatabaseMode.Offline)
                    {
                        databaseStates.NucleusDatabaseState = DatabaseState.Offline;
                    }
                    else if (mode == DatabaseMode.Emergency)
                    {
                        databaseStates.NucleusDatabaseState = DatabaseState.Emergency;
                    }
                    else if (mode == DatabaseMode.Suspect)
                    {
                        databaseStates.NucleusDatabaseState = DatabaseState.Suspect;
                    }
                }
                else
                {
                    databaseStates.NucleusDatabaseState = DatabaseState.Detached;
                }
            }
            catch (Exception ex)
            {
                // The messages are matched as substrings of the SqlClient exception text, with the
                // corruption text checked first. Any other error is wrapped with the original
                // message and thrown, which ends the method.
                if (ex.Message.Contains("The log scan number") && ex.Message.Contains("passed to log scan in database"))
                {
                    databaseStates.NucleusDatabaseState = DatabaseState.PotentialCorruption;
                }
                else if (ex.Message.Contains("Could not open a connection to SQL Server"))
                {
                    databaseStates.NucleusDatabaseState = DatabaseState.NoConnection;
                }
                else if (ex.Message.Contains("Timeout expired"))
                {
                    databaseStates.NucleusDatabaseState = DatabaseState.Timeout;
                }
                else
                {
                    throw new Exception("An error occurred while retrieving database status for Nucleus Database\n" + ex.Message);
                }
            }

            try
            {
                // Same mapping as above, applied to the log database.
                bool attached = NucleusDatabaseCommandHelper.IsDatabaseAttached(DatabaseType.NucleusLog, connectionString);
                if (attached)
                {
                    databaseStates.NucleusLogState = DatabaseState.Attached;
                    DatabaseMode mode = NucleusDatabaseCommandHelper.GetDatabaseMode(DatabaseType.NucleusLog, connectionString);
                    if (mode == DatabaseMode.Offline)
                    {
                        databaseStates.NucleusLogState = DatabaseState.Offline;
                    }
                    else if (mode == DatabaseMode.Emergency)
                    {
                        databaseStates.NucleusLogState = DatabaseState.Emergency;
                    }
                    else if (mode == DatabaseMode.Suspect)
                    {
                        databaseStates.NucleusLogState = DatabaseState.Suspect;
                    }
                }
                else
                {
                    databaseStates.NucleusLogState = DatabaseState.Detached;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("The log scan number") && ex.Message.Contains("passed to log scan in database"))
                {
                    databaseStates.NucleusLogState = DatabaseState.PotentialCorruption;
                }
                else if (ex.Message.Contains("Could not open a connection to SQL Server"))
                {
                    databaseStates.NucleusLogState = DatabaseState.NoConnection;
                }
                else if (ex.Message.Contains("Timeout expired"))
                {
                    databaseStates.NucleusLogState = DatabaseState.Timeout;
                }
                else
                {
                    throw new Exception("An error occurred while retrieving database status for Nucleus Database\n" + ex.Message);
                }
            }

            return databaseStates;
        }

        /// <summary>
        /// Sets the database owner
        /// </summary>
        public static void SetDatabaseOwner()
        {
            // Reloads the connection string so the owner change runs against the configured
            // instance.
            SetupConnectionString();
            NucleusDatabaseCommandHelper.SetDatabaseOwner(connectionString);
        }

        /// <summary>
        /// Attaches a database
        /// </summary>
        /// <param name="type"></param>
        static public void AttachDatabase(DatabaseType type)
        {
            // Uses the connection string left by the most recent SetupConnectionString call;
            // nothing here reloads it.
            NucleusDatabaseCommandHelper.AttachDatabase(type, connectionString);
        }

        /// <summary>
        /// Detaches a database
        /// </summary>
        /// <param name="type"></param>
        static public void DetachDatabase(DatabaseType type)
        {
            NucleusDatabaseCommandHelper.DetachDatabase(type, connectionString);
        }

        /// <summary>
        /// Repairs a Nucleus Database
        /// </summary>
        /// <param name="type"></param>
        static public void RepairDatabase(DatabaseType type)
        {
            NucleusDatabaseCommandHelper.RepairSuspectDatabase(type, connectionString);
        }

        /// <summary>
        /// Removes all modems
        /// </summary>
        /// <param name="totalModems"></param>
        /// <param name="modemsRemoved"></param>
        public static void RemoveAllModems(out int totalModems, out int modemsRemoved)
        {
            totalModems = 0;
            modemsRemoved = 0;
            // A null list, meaning the query failed, and an empty list both leave both counts at
            // 0.
            List<int> modemIDs = NucleusDatabaseCommandHelper.GetModemIDs(connectionString, "Nucleus Database");
            if (modemIDs != null && modemIDs.Count > 0)
            {
                totalModems = modemIDs.Count;
                // The two counts differ when a delete fails, because RemoveModems stops there.
                // With 5 ids and a failure on the third, totalModems is 5 and modemsRemoved is 2.
                modemsRemoved = NucleusDatabaseCommandHelper.RemoveModems(connectionString, "Nucleus Database", modemIDs);
            }
        }
        #endregion
        #region Private Members
        /// <summary>
        /// Sets up a connection string
        /// </summary>
        private static void SetupConnectionString()
        {
            // The helper's string already points at master, so status queries work even if the
            // target databases cannot be opened.
            connectionString = NucleusConfigHelper.GetConnectionStringFromConfiguration();
        }

        /// <summary>
        /// Performs an automated repair
        /// </summary>
        /// <param name="type"></param>
        private static void AutomatedRepairDatabase(DatabaseType type)
        {
            // After a successful attach, the method calls itself once more so that a freshly
            // attached database in a bad mode also gets repaired. The recursion only happens when
            // the attached check passes, so an attach that did not take effect ends the call here.
            try
            {
                bool isAttached = NucleusDatabaseCommandHelper.IsDatabaseAttached(type, connectionString);
                if (isAttached == false)
                {
                    // Try to attach it
                    NucleusDatabaseCommandHelper.AttachDatabase(type, connectionString);
                    // No exception means it attached
                    isAttached = NucleusDatabaseCommandHelper.IsDatabaseAttached(type, connectionString);
                    if (isAttached)
                    {
                        AutomatedRepairDatabase(type);
                    }
                }
                else
                {
                    DatabaseMode mode = NucleusDatabaseCommandHelper.GetDatabaseMode(type, connectionString);
                    // Online is the only mode left as it is.
                    if (mode == DatabaseMode.Offline || mode == DatabaseMode.Suspect || mode == DatabaseMode.Emergency)
                    {
                        NucleusDatabaseCommandHelper.RepairSuspectDatabase(type, connectionString);
                    }
                }
            }
            catch (Exception ex)
            {
                // Corruption and connection errors are swallowed so that PerformAutomatedRepair
                // moves on to the next database. Any other error, including a timeout, is wrapped
                // and thrown.
                if (ex.Message.Contains("The log scan number") && ex.Message.Contains("passed to log scan in database"))
                {
                    // Database is corrupt
                }
                else if (ex.Message.Contains("Could not open a connection to SQL Server"))
                {
                    // No Connection
                }
                else
                {
                    throw new Exception("An error occurred while retrieving database status for Nucleus Database\n" + ex.Message);
                }
            }
        }
        #endregion
    }
}
