/*
 * Runs SQL Server commands against the two databases chosen by DatabaseType, and finds their files
 * on disk. GetDatabaseName turns a DatabaseType into a database name. GetDatabaseFilePath builds
 * file paths on top of GetInstancePath, which reads the instance's Setup key from the registry.
 * Each public method opens its own SqlConnection from the connection string it is given and
 * disposes it before returning, so no connection or state is shared between calls. Most failures
 * surface as exceptions for the caller to sort out. GetModemIDs returns null instead, and
 * RemoveModems stops at its first failed delete.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;

namespace NucleusDatabaseDiagnosticsLibrary
{
    /// <summary>
    /// Helper class that handles and issues commands to the database
    /// </summary>
    internal static class NucleusDatabaseCommandHelper
    {
        #region Constants
        /// <summary>
        /// Nucleus Database MDF filename
        /// </summary>
        private const string nucleusDatabaseMdfFileName = "Nucleus Database.mdf";
        /// <summary>
        /// Nucleus Database LDF filename
        /// </summary>
        private const string nucleusDatabaseLdfFileName = "Nucleus Database_log.LDF";
        /// <summary>
        /// Nucleus Log MDF filename
        /// </summary>
        private const string nucleusLogMdfFileName = "Nucleus Log.mdf";
        /// <summary>
        /// Nucleus Log LDF filename
        /// </summary>
        private const string nucleusLogLdfFileName = "Nucleus Log_log.LDF";
        /// <summary>
        /// Name of the Nucleus Database
        /// </summary>
        private const string nucleusDatabaseName = "Nucleus Database";
        /// <summary>
        /// Name of the Nucleus Log database
        /// </summary>
        private const string nucleusLogName = "Nucleus Log";
        #endregion
        #region Public Methods
        /// <summary>
        /// Gets the contents of the SQL server error log
        /// </summary>
        /// <returns></returns>
        public static string GetInstanceErrorLog()
        {
            // If the registry lookup failed, GetInstancePath returns null, which concatenates as
            // an empty string, so the path becomes "\LOG\ERRORLOG" on the current drive.
            string errorLogFilePath = GetInstancePath() + "\\LOG\\ERRORLOG";
            // Any I/O error, such as a missing file, propagates to the caller.
            return File.ReadAllText(errorLogFilePath);
        }

        /// <summary>
        /// Determines the databases status
        /// </summary>
        /// <param name="type"></param>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static DatabaseMode GetDatabaseMode(DatabaseType type, string connectionString)
        {
            // Online is the default, so it is also the answer when the status names any state
            // other than SUSPECT or EMERGENCY.
            DatabaseMode mode = DatabaseMode.Online;
            string databaseName = GetDatabaseName(type);
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // sp_helpdb's first result set has a status column holding comma-separated
                // Key=Value pairs for the named database. The name is one of the two constants
                // from GetDatabaseName, wrapped in brackets.
                SqlCommand databaseStatusCommand = new SqlCommand("sp_helpdb [" + databaseName + "]", conn);
                SqlDataReader reader = databaseStatusCommand.ExecuteReader();
                string modeValue = string.Empty;
                // Only the first row is read.
                if (reader.Read())
                {
                    // Uppercasing makes the key and value match regardless of case. For example,
                    // "Status=SUSPECT, Updateability=READ_WRITE" splits into "STATUS=SUSPECT" and
                    // " UPDATEABILITY=READ_WRITE", and the first piece yields SUSPECT.
                    string statusValue = reader["status"].ToString().ToUpper();
                    string[] splitStatusValue = statusValue.Split(',');
                    foreach (string str in splitStatusValue)
                    {
                        // The first piece containing the key wins, and the loop stops there.
                        if (str.Contains("STATUS="))
                        {
                            modeValue = str.Replace("STATUS=", "");
                            break;
                        }
                    }
                }
                // The reader must be closed before another command runs on this connection,
                // because a SqlConnection without multiple active result sets allows only one open
                // reader.
                reader.Close();

                // An empty value means no row came back or no STATUS= entry was present. The
                // fallback below then checks whether the database is registered at all.
                if (!string.IsNullOrEmpty(modeValue))
                {
                    if (modeValue == "SUSPECT")
                    {
                        mode = DatabaseMode.Suspect;
                    }
                    else if (modeValue == "EMERGENCY")
                    {
                        mode = DatabaseMode.Emergency;
                    }
                }
                else
                {
                    // The name is bound as a parameter here, and the query runs in master.
                    databaseStatusCommand = new SqlCommand("USE master; SELECT name FROM sys.sysdatabases WHERE name = @databaseName", conn);
                    databaseStatusCommand.Parameters.AddWithValue("@databaseName", databaseName);
                    string result = databaseStatusCommand.ExecuteScalar() as string;

                    // A row with exactly the same name is reported as Offline. A non-empty result
                    // that differs, for example only in letter case under a case-insensitive
                    // collation, leaves the mode Online.
                    if (!string.IsNullOrEmpty(result))
                    {
                        // Got the value (which should still be the database name)
                        if (result == databaseName)
                        {
                            mode = DatabaseMode.Offline;
                        }
                    }
                    else
                    {
                        // No row at all means the database is not registered on the instance. That
                        // is reported as an exception rather than a mode.
                        throw new ArgumentException("Unable to get database status mode");
                    }
                }
            }
            return mode;
        }

        /// <summary>
        /// Removes modems from the database
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="databaseName"></param>
        /// <param name="modemIds"></param>
        /// <returns></returns>
        public static int RemoveModems(string connectionString, string databaseName, List<int> modemIds)
        {
            // Counts only the deletes that succeeded. The loop stops at the first failure, so for
            // ids [3, 7, 9] with a failing delete of 7, the result is 1 and 9 is never tried.
            int modemsRemoved = 0;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                foreach (int id in modemIds)
                {
                    try
                    {
                        // USE sits in the same batch, so every delete runs in the given database
                        // whatever the connection's current database was. Its value is bracketed,
                        // not parameterized.
                        SqlCommand command = new SqlCommand(string.Format("USE [{0}]; exec dbo.usp_Modems_Del @modemId", databaseName), conn);
                        command.Parameters.AddWithValue("@modemId", id);
                        command.ExecuteNonQuery();
                        modemsRemoved++;
                    }
                    catch (Exception)
                    {
                        // Could also be because troubleshooting modem (note that local modem cannot be deleted)
                        break;
                    }
                }
            }

            return modemsRemoved;
        }

        /// <summary>
        /// Gets the modem IDs from the database
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        public static List<int> GetModemIDs(string connectionString, string databaseName)
        {
            // select * is used, and the first column of each row is taken as the modem id.
            string query = string.Format("USE [{0}]; select * from dbo.modems", databaseName);

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Opening the connection is outside the try block, so a connection failure
                // propagates instead of turning into a null result.
                conn.Open();
                SqlDataReader reader = null;
                try
                {

                    SqlCommand command = new SqlCommand(query, conn);
                    reader = command.ExecuteReader();
                    List<int> modemIds = new List<int>();
                    while (reader.Read())
                    {
                        try
                        {
                            // The unboxing cast throws for DBNull or for any non-int type such as
                            // bigint. The empty catch then skips that row, so the list can be
                            // shorter than the table.
                            int id = (int)reader[0];
                            modemIds.Add(id);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Both objects are closed again in finally. A second Close on an already
                    // closed reader or connection does nothing.
                    reader.Close();
                    conn.Close();
                    return modemIds;
                }
                catch (Exception)
                {
                    // Any failure while querying is reported as null rather than an exception.
                    // RemoveAllModems treats null the same as an empty list.
                    return null;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (conn != null)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Determines if a database is attached
        /// </summary>
        /// <param name="type"></param>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static bool IsDatabaseAttached(DatabaseType type, string connectionString)
        {
            // Returns true only when sysdatabases holds a row whose name equals the requested one
            // exactly. With no row, ExecuteScalar yields null, the "as string" cast keeps it null,
            // and the result stays false. Connection and query errors propagate.
            bool result = false;
            string databaseName = GetDatabaseName(type);
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                SqlCommand databaseExists = new SqlCommand("USE master; SELECT NAME FROM SYS.SYSDATABASES WHERE NAME = @databaseName", conn);
                databaseExists.Parameters.AddWithValue("@databaseName", databaseName);
                string output = databaseExists.ExecuteScalar() as string;
                if (output == databaseName)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the database owner to sa
        /// See: http://msdn.microsoft.com/en-us/library/ms188779.aspx
        /// </summary>
        /// <param name="connectionString"></param>
        public static void SetDatabaseOwner(string connectionString)
        {
            // The target database is fixed by name rather than passed in. The steps run in this
            // order on one connection, and each must succeed for the next to run.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                SqlCommand command = new SqlCommand("ALTER DATABASE [Nucleus Database] SET TRUSTWORTHY ON", conn);
                command.ExecuteNonQuery();

                // 'clr enabled' is an instance-wide option. It only takes effect once the
                // RECONFIGURE below runs.
                command = new SqlCommand("sp_configure 'clr enabled', 1", conn);
                command.ExecuteNonQuery();

                command = new SqlCommand("reconfigure", conn);
                command.ExecuteNonQuery();

                // Issued as its own command, USE changes the connection's current database for the
                // commands that follow. sp_changedbowner changes the owner of the current
                // database, so it depends on this step.
                command = new SqlCommand("USE [Nucleus Database]", conn);
                command.ExecuteNonQuery();

                command = new SqlCommand("sp_changedbowner", conn);
                // As a stored-procedure call, the parameter is bound by its name @loginame.
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@loginame", "sa"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Attaches a database
        /// </summary>
        /// <param name="type"></param>
        /// <param name="connectionString"></param>
        public static void AttachDatabase(DatabaseType type, string connectionString)
        {
            // Only the data file is required. A missing log file is passed on as null, which makes
            // PerformDatabaseAttach rebuild the log instead of attaching one.
            string databaseName = GetDatabaseName(type);
            string mdfFilePath = GetDatabaseFilePath(type, DatabaseFileType.Mdf);
            string ldfFilePath = GetDatabaseFilePath(type, DatabaseFileType.Ldf);
            if (File.Exists(mdfFilePath))
            {
                if (!File.Exists(ldfFilePath))
                {
                    ldfFilePath = null;
                }
                PerformDatabaseAttach(connectionString, databaseName, mdfFilePath, ldfFilePath);
            }
            else
            {
                // This branch runs only when the data file is missing. The message lists the data
                // file path, and also the log path if that file is missing too. When both are
                // missing the message ends "\n\n<mdf path>\n<ldf path>".
                string msg = "Unable to find database files to attach!\n";
                if (!File.Exists(mdfFilePath))
                {
                    msg += "\n" + mdfFilePath;
                }
                if (!File.Exists(ldfFilePath))
                {
                    msg += "\n" + ldfFilePath;
                }
                throw new ArgumentException(msg);
            }
        }

        /// <summary>
        /// Detaches a database
        /// </summary>
        /// <param name="type"></param>
        /// <param name="connectionString"></param>
        public static void DetachDatabase(DatabaseType type, string connectionString)
        {
            // There is no attached check beforehand, so sp_detach_db errors, such as an unknown
            // database, propagate.
            string databaseName = GetDatabaseName(type);
            PerformDatabaseDetach(connectionString, databaseName);
        }

        /// <summary>
        /// Repairs a suspect database
        /// </summary>
        /// <param name="type"></param>
        /// <param name="connectionString"></param>
        public static void RepairSuspectDatabase(DatabaseType type, string connectionString)
        {
            // Runs on the connection's default database and names the target explicitly in each
            // statement. The order is fixed: clear the suspect flag, switch to EMERGENCY so the
            // database can be opened, then take single-user access. WITH ROLLBACK IMMEDIATE
            // disconnects other sessions and rolls back their open transactions, because the DBCC
            // repair option needs single-user mode.
            string databaseName = GetDatabaseName(type);
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                SqlCommand command = new SqlCommand("EXEC sp_resetstatus [" + databaseName + "]", conn);
                command.ExecuteNonQuery();

                command = new SqlCommand("ALTER DATABASE [" + databaseName + "] SET EMERGENCY", conn);
                command.ExecuteNonQuery();

                command = new SqlCommand("ALTER DATABASE [" + databaseName + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", conn);
                command.ExecuteNonQuery();

                // REPAIR_ALLOW_DATA_LOSS may discard damaged data. Its errors are swallowed so
                // that the MULTI_USER step still runs afterwards.
                try
                {
                    command = new SqlCommand("DBCC checkdb([" + databaseName + "], REPAIR_ALLOW_DATA_LOSS)", conn);
                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }

                command = new SqlCommand("ALTER DATABASE [" + databaseName + "] SET MULTI_USER", conn);
                command.ExecuteNonQuery();
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Gets the full path to the database file for the particular database type
        /// </summary>
        /// <param name="databaseType"></param>
        /// <param name="fileType"></param>
        /// <returns></returns>
        private static string GetDatabaseFilePath(DatabaseType databaseType, DatabaseFileType fileType)
        {
            // The data path ends with a backslash, so file names append directly: an instance path
            // X gives X\Data\ followed by the constant name. Any DatabaseType other than
            // NucleusDatabase takes the log database's files, and any DatabaseFileType other than
            // Mdf takes the .LDF name.
            string path = string.Empty;
            string instanceDataPath = GetInstanceDataPath();
            if (databaseType == DatabaseType.NucleusDatabase)
            {
                if (fileType == DatabaseFileType.Mdf)
                {
                    path = instanceDataPath + nucleusDatabaseMdfFileName;
                }
                else
                {
                    path = instanceDataPath + nucleusDatabaseLdfFileName;
                }
            }
            else
            {
                if (fileType == DatabaseFileType.Mdf)
                {
                    path = instanceDataPath + nucleusLogMdfFileName;
                }
                else
                {
                    path = instanceDataPath + nucleusLogLdfFileName;
                }
            }
            return path;
        }

        /// <summary>
        /// Gets a database name for the particular database type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static string GetDatabaseName(DatabaseType type)
        {
            string databaseName = string.Empty;
            // Every value other than NucleusDatabase maps to the log database name.
            if (type == DatabaseType.NucleusDatabase)
            {
                databaseName = NucleusDatabaseCommandHelper.nucleusDatabaseName;
            }
            else
            {
                databaseName = NucleusDatabaseCommandHelper.nucleusLogName;
            }
            return databaseName;
        }

        /// <summary>
        /// Performs a detach on a database
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="databaseName"></param>
        private static void PerformDatabaseDetach(string connectionString, string databaseName)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // The database name is bound as a parameter. @keepfulltextindexfile set to true
                // keeps the full-text index files with the detached database.
                SqlCommand detachCommand = new SqlCommand("EXEC master.dbo.sp_detach_db @dbname = @databaseName, @keepfulltextindexfile=N'true'", conn);
                detachCommand.Parameters.AddWithValue("@databaseName", databaseName);
                detachCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Performs a database attach
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="databaseName"></param>
        /// <param name="mdfFilePath"></param>
        private static void PerformDatabaseAttach(string connectionString, string databaseName, string mdfFilePath)
        {
            // Passing a null log path selects the ATTACH_REBUILD_LOG form. The log-scan retry
            // below relies on this after it moves the log file aside.
            PerformDatabaseAttach(connectionString, databaseName, mdfFilePath, null);
        }

        /// <summary>
        /// Performs a database attach
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="databaseName"></param>
        /// <param name="mdfFilePath"></param>
        /// <param name="ldfFilePath"></param>
        private static void PerformDatabaseAttach(string connectionString, string databaseName, string mdfFilePath, string ldfFilePath)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string attachCommandText = string.Empty;
                // With a log file, FOR ATTACH uses both files. Without one, FOR ATTACH_REBUILD_LOG
                // creates a new log. Single quotes in paths are doubled so they fit inside the
                // N'...' literals, for example a'b becomes a''b.
                if (ldfFilePath != null)
                {
                    attachCommandText = string.Format("USE master; CREATE DATABASE [{0}] ON ( FILENAME = N'{1}'), ( FILENAME = N'{2}' ) FOR ATTACH;", databaseName, mdfFilePath.Replace("'", "''"), ldfFilePath.Replace("'", "''"));
                }
                else
                {
                    attachCommandText = string.Format("USE master; CREATE DATABASE [{0}] ON ( FILENAME = N'{1}') FOR ATTACH_REBUILD_LOG;", databaseName, mdfFilePath.Replace("'", "''"));
                }

                try
                {
                    SqlCommand attachCommand = new SqlCommand(attachCommandText, conn);
                    attachCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Check the error thrown
                    if (ex.Message.Contains("The log scan number") && ex.Message.Contains("passed to log scan in database"))
                    {
                        if (ldfFilePath != null)
                        {
                            try
                            {
                                // File.Copy does not overwrite here, so an existing .bak file
                                // makes it throw. The handler below then wraps that failure with
                                // the log path.
                                File.Copy(ldfFilePath, ldfFilePath + ".bak");
                                File.Delete(ldfFilePath);
                                // Any failure of the retry is swallowed, so this method returns
                                // normally either way. Callers have to check IsDatabaseAttached to
                                // learn the outcome.
                                try
                                {
                                    // Try it again
                                    PerformDatabaseAttach(connectionString, databaseName, mdfFilePath);
                                }
                                catch (Exception) { }
                            }
                            catch (Exception ex2)
                            {
                                throw new Exception("Unable to copy or delete ldf file\n" + ldfFilePath + "\n\n" + ex2.Message);
                            }
                        }
                    }
                    else
                    {
                        // A bare throw rethrows the original exception with its stack trace
                        // intact.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the instance template data path
        /// </summary>
        /// <returns></returns>
        private static string GetInstanceTemplateDataPath()
        {
            // Returns the TemplateData subfolder with a trailing backslash, matching the form used
            // for the data path.
            return GetInstancePath() + "\\TemplateData\\";
        }

        /// <summary>
        /// Gets the instance data path
        /// </summary>
        /// <returns></returns>
        private static string GetInstanceDataPath()
        {
            // The trailing backslash lets GetDatabaseFilePath append file names without a
            // separator.
            return GetInstancePath() + "\\Data\\";
        }

        /// <summary>
        /// Gets the instance path
        /// </summary>
        /// <returns></returns>
        private static string GetInstancePath()
        {
            try
            {
                // OpenSubKey returns null for a missing key. Only a missing final Setup key
                // reaches the null check below; a missing key earlier in the chain throws
                // NullReferenceException on the next call and ends in the catch, which returns
                // null.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE").OpenSubKey(@"Microsoft").OpenSubKey(@"Microsoft SQL Server").OpenSubKey(@"NUCLEUS").OpenSubKey(@"Setup");
                if (key == null)
                {
                    // Wow6432Node is where the 32-bit view of SOFTWARE appears to a 64-bit
                    // process. That covers an instance registered by a 32-bit installation.
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE").OpenSubKey(@"Wow6432Node").OpenSubKey(@"Microsoft").OpenSubKey(@"Microsoft SQL Server").OpenSubKey(@"NUCLEUS").OpenSubKey(@"Setup");
                }
                // A missing SQLPath value, or a missing Setup key in both places, throws on
                // ToString and is reported as null.
                string instancePath = key.GetValue("SQLPath").ToString();
                return instancePath;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion
    }
}
