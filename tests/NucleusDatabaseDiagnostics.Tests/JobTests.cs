using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NucleusDatabaseDiagnosticsLibrary;
using NucleusDatabaseDiagnosticsUtility;
using Xunit;

namespace NucleusDatabaseDiagnosticsTests
{
    /// <summary>
    /// One test a job, called as the utility calls the library: GetDatabaseStates first, since it reads the config
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StatusReadsEachState()
        {
            // With the unchanged instance folder, the database is attached and the log is not.
            using (new StandIn())
            {
                DatabaseStates states = NucleusDatabaseDiagnostics.GetDatabaseStates();
                Assert.Equal(DatabaseState.Attached, states.NucleusDatabaseState);
                Assert.Equal(DatabaseState.Detached, states.NucleusLogState);
            }
            // SetCatalog lists only the given databases, each in its own state, so SUSPECT maps to
            // Suspect and EMERGENCY to Emergency.
            using (new StandIn(s => s.SetCatalog("Nucleus Database|SUSPECT", "Nucleus Log|EMERGENCY")))
            {
                DatabaseStates states = NucleusDatabaseDiagnostics.GetDatabaseStates();
                Assert.Equal(DatabaseState.Suspect, states.NucleusDatabaseState);
                Assert.Equal(DatabaseState.Emergency, states.NucleusLogState);
            }
            // Only the database is listed here, so the log is missing from the catalog.
            using (new StandIn(s => s.SetCatalog("Nucleus Database|OFFLINE")))
            {
                Assert.Equal(DatabaseState.Offline, NucleusDatabaseDiagnostics.GetDatabaseStates().NucleusDatabaseState);
            }
        }

        [Fact]
        public void AttachWithItsLogWithoutOneAndWithAnotherOne()
        {
            using (StandIn standIn = new StandIn())
            {
                NucleusDatabaseDiagnostics.GetDatabaseStates();
                string log = standIn.DataFile("Nucleus Log_log.LDF");
                // Applies a change to the log file, then attaches, checks and detaches again, so
                // that each round starts from a detached log.
                Action<Action> attachAfter = change =>
                {
                    change();
                    NucleusDatabaseDiagnostics.AttachDatabase(DatabaseType.NucleusLog);
                    Assert.Equal(DatabaseState.Attached, NucleusDatabaseDiagnostics.GetDatabaseStates().NucleusLogState);
                    NucleusDatabaseDiagnostics.DetachDatabase(DatabaseType.NucleusLog);
                };

                attachAfter(() => { });
                // Attaching must still succeed without the .LDF, and the next assertion shows that
                // the log file exists again afterwards.
                attachAfter(() => File.Delete(log));
                Assert.True(File.Exists(log));
                // A log file holding the different log sequence number 99 still attaches; the next
                // assertion shows that this file is kept as a .bak copy.
                attachAfter(() => File.WriteAllText(log, "99\n"));
                Assert.Equal("99\n", File.ReadAllText(log + ".bak"));

                // Without the data file, the attach throws an ArgumentException instead.
                File.Delete(standIn.DataFile("Nucleus Log.mdf"));
                ArgumentException error = Assert.Throws<ArgumentException>(() => NucleusDatabaseDiagnostics.AttachDatabase(DatabaseType.NucleusLog));
                Assert.StartsWith("Unable to find database files to attach!", error.Message);
            }
        }

        [Fact]
        public void DetachKeepsTheFilesAndIsRefusedWhileInUse()
        {
            using (StandIn standIn = new StandIn())
            {
                NucleusDatabaseDiagnostics.GetDatabaseStates();
                // With Pooling=false, disposing this connection closes its session at the server,
                // so the later detach is not refused.
                using (SqlConnection other = new SqlConnection("Data Source=127.0.0.1," + standIn.Port + ";Initial Catalog=Nucleus Database;User ID=nucleus;Password=nucleus;Pooling=false"))
                {
                    other.Open();
                    // While another session uses the database, the detach fails with SQL Server's
                    // "in use" message.
                    Exception error = Assert.ThrowsAny<Exception>(() => NucleusDatabaseDiagnostics.DetachDatabase(DatabaseType.NucleusDatabase));
                    Assert.Contains("because it is currently in use.", error.Message);
                }

                NucleusDatabaseDiagnostics.DetachDatabase(DatabaseType.NucleusDatabase);
                Assert.Equal(DatabaseState.Detached, NucleusDatabaseDiagnostics.GetDatabaseStates().NucleusDatabaseState);
                // Detaching removes the database from the catalog but leaves both of its files in
                // place.
                Assert.True(File.Exists(standIn.DataFile("Nucleus Database.mdf")) && File.Exists(standIn.DataFile("Nucleus Database_log.LDF")));
            }
        }

        [Fact]
        public void RepairBringsASuspectDatabaseBack()
        {
            using (new StandIn(s => s.SetCatalog("Nucleus Database|SUSPECT")))
            {
                NucleusDatabaseDiagnostics.GetDatabaseStates();
                // Repair returns a suspect database to the Attached state.
                NucleusDatabaseDiagnostics.RepairDatabase(DatabaseType.NucleusDatabase);
                Assert.Equal(DatabaseState.Attached, NucleusDatabaseDiagnostics.GetDatabaseStates().NucleusDatabaseState);
            }
        }

        [Fact]
        public void SetDatabaseOwnerMakesSaTheOwner()
        {
            using (StandIn standIn = new StandIn())
            {
                NucleusDatabaseDiagnostics.GetDatabaseStates();
                // The catalog checks show that this job also sets 'clr enabled' to 1, and leaves
                // the database online and multi-user with owner sa and trustworthy ON.
                NucleusDatabaseDiagnostics.SetDatabaseOwner();
                Assert.Contains("clr enabled|1", standIn.Catalog);
                Assert.Contains("|ONLINE|MULTI_USER|sa|ON", standIn.Catalog);
            }
        }

        [Fact]
        public void RemoveAllModemsStopsAtTheLocalModem()
        {
            using (StandIn standIn = new StandIn())
            {
                NucleusDatabaseDiagnostics.GetDatabaseStates();
                int total, removed;
                // The copied data file holds four modems; two are removed, and the row 3|Local
                // Modem|1 is still there afterwards.
                NucleusDatabaseDiagnostics.RemoveAllModems(out total, out removed);
                Assert.Equal(new[] { 4, 2 }, new[] { total, removed });
                Assert.Contains("3|Local Modem|1", File.ReadAllText(standIn.DataFile("Nucleus Database.mdf")));

                // A data file holding only its log sequence number has no modem rows, so both
                // counts are zero.
                File.WriteAllText(standIn.DataFile("Nucleus Database.mdf"), "43\n");
                NucleusDatabaseDiagnostics.RemoveAllModems(out total, out removed);
                Assert.Equal(new[] { 0, 0 }, new[] { total, removed });
            }
        }

        [Fact]
        public void AutomatedRepairAttachesAndRepairs()
        {
            using (new StandIn(s => s.SetCatalog("Nucleus Database|SUSPECT")))
            {
                NucleusDatabaseDiagnostics.GetDatabaseStates();
                // Starting from a suspect database and a log missing from the catalog, the
                // automated repair leaves both attached.
                NucleusDatabaseDiagnostics.PerformAutomatedRepair();
                DatabaseStates states = NucleusDatabaseDiagnostics.GetDatabaseStates();
                Assert.Equal(DatabaseState.Attached, states.NucleusDatabaseState);
                Assert.Equal(DatabaseState.Attached, states.NucleusLogState);
            }
        }

        [Fact]
        public void WindowShowsTheStates()
        {
            using (new StandIn())
            using (MainForm form = new MainForm())
            {
                form.Show();
                // Searches nested containers as well and takes the first control found with that
                // name.
                Func<string, Control> control = name => form.Controls.Find(name, true)[0];
                Func<string[]> states = () =>
                {
                    // Pumps messages for up to 30 seconds until the log label no longer reads
                    // "Retrieving status...", since the labels change only while messages are
                    // pumped.
                    for (DateTime end = DateTime.Now.AddSeconds(30); control("labelNucleusLogStatus").Text == "Retrieving status..." && DateTime.Now < end; )
                    {
                        Application.DoEvents();
                    }
                    return new[] { "labelNucleusDatabaseStatus", "buttonNucleusDatabase", "labelNucleusLogStatus", "buttonNucleusLog" }.Select(name => control(name).Text).ToArray();
                };
                // At first the database shows as attached with a Detach button, and the log as not
                // attached with an Attach button.
                Assert.Equal(new[] { "Attached", "Detach", "Not Attached", "Attach" }, states());

                // A click on Refresh while the refresh after Attach runs finds the controls still disabled
                ((Button)control("buttonNucleusLog")).PerformClick();
                ((Button)control("buttonRefreshDatabases")).PerformClick();
                // After Attach on the log and a Refresh, both rows show Attached with a Detach
                // button.
                Assert.Equal(new[] { "Attached", "Detach", "Attached", "Detach" }, states());
            }
        }
    }
}
