/*
 * Shows whether the Nucleus database and log are attached and lets the user attach, detach or
 * repair each one. On load, the form wires up a BackgroundWorker, may relaunch itself elevated,
 * and then refreshes. A refresh disables the management group and shows "Retrieving status...".
 * The worker then calls GetDatabaseStates, and its completion handler fills in the labels, the
 * tooltips and the action buttons before re-enabling the group. Button clicks pick the action from
 * the button's current caption, so captions and actions must stay in step.
 */
using System;
using System.Windows.Forms;
using NucleusDatabaseDiagnosticsLibrary;
using System.Diagnostics;
using System.Security.Principal;

namespace NucleusDatabaseDiagnosticsUtility
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// These strings are both the captions and the action selectors:
		/// DatabaseManagementButtonClick compares Button.Text against them.
		/// </summary>
		private const string attachString = "Attach";
		private const string detachString = "Detach";
		private const string repairString = "Repair";

		public MainForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Sets the icon tooltip beside the label. States not listed, such as RetrievingStatus,
		/// Unknown or Timeout, fall through to "Unknown State".
		/// </summary>
		private void SetErrorProvider(DatabaseState state, Label label)
		{
			string result = string.Empty;

			switch (state)
			{
				case DatabaseState.Attached:
					result = "Database is attached within SQL Server 2005";
					break;
				case DatabaseState.Detached:
					result = "Database is not attached within SQL Server 2005.\nThis can lead to SQLCMD1 errors within control system installers.";
					break;
				case DatabaseState.Suspect:
					result = "Database is currently in SUSPECT mode.\nThis error should show in SQL Server 2005 Logs, and renders the database inoperable.";
					break;
				case DatabaseState.Emergency:
					result = "Database is currently in EMERGENCY mode.\nThis mode is designed to put the database into a repair state to prevent new data.";
					break;
				case DatabaseState.Offline:
					result = @"Database is attached, but not online.";
					break;
				case DatabaseState.NoConnection:
					result = "SQL Server 2005 (NUCLEUS) service may not be running.\nUnable to connect to service";
					break;
				default:
					result = "Unknown State";
					break;
			}

			this.infoProvider.SetError(label, result);
		}

		/// <summary>
		/// Relaunches the program with the "runas" verb only on major version 6 when not in the
		/// Administrators role. In every other case it returns and loading continues.
		/// </summary>
		private void PromptOSVersion()
		{
			// We'll need to prompt for UAC on Windows 6.x when not running as administrator
			WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

			bool runAsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);

			if (!runAsAdmin && Environment.OSVersion.Version.Major == 6)
			{
				ProcessStartInfo processInfo = new ProcessStartInfo();
				processInfo.Verb = "runas";
				processInfo.FileName = Application.ExecutablePath;
				try
				{
					Process.Start(processInfo);
				}
				catch (Exception)
				{
					// Simply absorb the exception
				}
				finally
				{
					// This runs in finally, so the unelevated instance exits with code 0 even if
					// Process.Start throws, for example when elevation is declined.
					Environment.Exit(0);
				}
			}
		}

		private void MainForm_Load(object sender, EventArgs e)
		{
			// background worker to retrieve status of database/log attach
			this.worker = new System.ComponentModel.BackgroundWorker();
			// The handlers must be attached before RefreshDatabases calls RunWorkerAsync.
			this.worker.DoWork += worker_DoWork;
			this.worker.RunWorkerCompleted += worker_RunWorkerCompleted;
			this.worker.WorkerSupportsCancellation = false;
			this.worker.WorkerReportsProgress = false;

			this.PromptOSVersion();
			this.RefreshDatabases();
		}

		/// <summary>
		/// Disabling the group stops a second refresh or action while the worker runs. Only the
		/// non-retry path of worker_RunWorkerCompleted enables it again.
		/// </summary>
		private void RefreshDatabases()
		{
			this.EnableDatabaseManagementControls(false);
			//use background worker to get database/log states
			this.SetDatabaseStatusLabel(DatabaseState.RetrievingStatus, labelNucleusDatabaseStatus);
			this.SetDatabaseStatusLabel(DatabaseState.RetrievingStatus, labelNucleusLogStatus);
			worker.RunWorkerAsync();
		}
		private void worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			DatabaseStates result = new DatabaseStates();
			try
			{
				// Reading e.Result rethrows when DoWork failed, hence the catch; that failure is
				// reported below from e.Error. A Result of another type becomes null through "as",
				// which skips the UI update.
				if (e.Result != null)
				{
					result = e.Result as DatabaseStates;
				}
			}
			catch (Exception)
			{ //ignore errors retrieving result
			}
			if (result != null)
			{
				// Retries once. If either state is Timeout and numberOfRefreshes is 0, the count
				// goes to 1 and the worker reruns, leaving the labels and the disabled group as
				// they were. A second Timeout goes to the else branch: the label text is
				// unchanged, the tooltip reads "Unknown State" and the button shows "N/A".
				if ((result.NucleusDatabaseState == DatabaseState.Timeout
					|| result.NucleusLogState == DatabaseState.Timeout) && this.numberOfRefreshes == 0)
				{
					numberOfRefreshes++;
					this.worker.RunWorkerAsync();
				}
				else
				{
					this.SetDatabaseStatusLabel(result.NucleusDatabaseState, labelNucleusDatabaseStatus);
					this.SetDatabaseStatusLabel(result.NucleusLogState, labelNucleusLogStatus);

					this.SetDatabaseActionButton(result.NucleusDatabaseState, buttonNucleusDatabase);
					this.SetDatabaseActionButton(result.NucleusLogState, buttonNucleusLog);
					this.EnableDatabaseManagementControls(true);
				}
			}


			if (e.Error != null)
			{
				MessageBox.Show(e.Error.Message);
			}
			if (result.NucleusDatabaseState == DatabaseState.Attached)
			{
				// After each completed refresh that finds the database attached, its owner is set
				// again.
				NucleusDatabaseDiagnostics.SetDatabaseOwner();
			}
		}
		/// <summary>
		/// Runs on a worker thread and only gathers states. The UI is touched only in the
		/// completion handler.
		/// </summary>
		private void worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			e.Result = NucleusDatabaseDiagnostics.GetDatabaseStates();
		}
		/// <summary>
		/// Attached maps to Detach, Detached to Attach, and Suspect, Emergency or Offline to
		/// Repair. Anything else, such as NoConnection, Unknown or Timeout, leaves a disabled "N/A"
		/// button.
		/// </summary>
		private void SetDatabaseActionButton(DatabaseState state, Button button)
		{
			if (state == DatabaseState.Attached)
			{
				button.Text = detachString;
				button.Enabled = true;
			}
			else if (state == DatabaseState.Detached)
			{
				button.Text = attachString;
				button.Enabled = true;
			}
			else if (state == DatabaseState.Suspect || state == DatabaseState.Emergency || state == DatabaseState.Offline)
			{
				button.Text = repairString;
				button.Enabled = true;
			}
			else
			{
				button.Text = "N/A";
				button.Enabled = false;
			}
		}

		/// <summary>
		/// A state with no branch here, such as Timeout, keeps the label's previous text and
		/// colour, but the tooltip is still updated.
		/// </summary>
		private void SetDatabaseStatusLabel(DatabaseState state, Label label)
		{
			if (state == DatabaseState.Attached)
			{
				label.Text = "Attached";
				label.ForeColor = System.Drawing.Color.Green;
			}
			else if (state == DatabaseState.Detached)
			{
				label.Text = "Not Attached";
				label.ForeColor = System.Drawing.Color.Red;
			}
			else if (state == DatabaseState.Suspect)
			{
				label.Text = "Suspect";
				label.ForeColor = System.Drawing.Color.Red;
			}
			else if (state == DatabaseState.Emergency)
			{
				label.Text = "Emergency";
				label.ForeColor = System.Drawing.Color.Red;
			}
			else if (state == DatabaseState.Offline)
			{
				label.Text = "Offline";
				label.ForeColor = System.Drawing.Color.Red;
			}
			else if (state == DatabaseState.Unknown)
			{
				label.Text = "Unknown";
				label.ForeColor = System.Drawing.Color.Red;
			}
			else if (state == DatabaseState.RetrievingStatus)
			{
				label.Text = "Retrieving status...";
				label.ForeColor = System.Drawing.Color.Black;
			}
			else if (state == DatabaseState.NoConnection)
			{
				label.Text = "Connection Failed";
				label.ForeColor = System.Drawing.Color.Red;
			}

			this.SetErrorProvider(state, label);
		}

		private void EnableDatabaseManagementControls(bool enable)
		{
			this.groupDatabaseManagement.Enabled = enable;
		}

		/// <summary>
		/// Shared by both action buttons. The operation runs synchronously on the UI thread, so the
		/// form does not respond until it finishes.
		/// </summary>
		private void DatabaseManagementButtonClick(object sender, EventArgs e)
		{
			this.EnableDatabaseManagementControls(false);
			DatabaseType type = DatabaseType.NucleusDatabase;
			Button button = sender as Button;

			if (button == this.buttonNucleusDatabase)
			{
				type = DatabaseType.NucleusDatabase;
			}
			else if (button == this.buttonNucleusLog)
			{
				type = DatabaseType.NucleusLog;
			}

			try
			{
				if (button.Text == attachString)
				{
					NucleusDatabaseDiagnostics.AttachDatabase(type);
				}
				else if (button.Text == detachString)
				{
					NucleusDatabaseDiagnostics.DetachDatabase(type);
				}
				else if (button.Text == repairString)
				{
					NucleusDatabaseDiagnostics.RepairDatabase(type);
				}
			}
			catch (Exception ex)
			{
				// An "in use" failure gets an extra hint to stop the server first.
				if (ex.Message.Contains("because it is currently in use."))
				{
					MessageBox.Show("An error occurred during database operations!\n" + ex.Message + "\nTry shutting down Nucleus Server before doing this database operation.");
				}
				else
				{
					MessageBox.Show("An error occurred during database operations!\n\n" + ex.Message);
				}
			}

			this.RefreshDatabases();
			// RefreshDatabases has just started the worker, so IsBusy is normally true and the
			// group stays disabled until the completion handler enables it.
			this.EnableDatabaseManagementControls(!this.worker.IsBusy);
		}

		private void buttonRefreshDatabases_Click(object sender, EventArgs e)
		{
			this.RefreshDatabases();
		}

		private void buttonAuto_Click(object sender, EventArgs e)
		{
			// Runs the automated repair synchronously, with no exception handling here, then
			// refreshes the status.
			NucleusDatabaseDiagnostics.PerformAutomatedRepair();

			this.RefreshDatabases();
		}

		private void buttonRemoveAllModems_Click(object sender, EventArgs e)
		{
			try
			{
				int numberOfModems = 0;
				int modemsRemoved = 0;
				// numberOfModems is the total found and modemsRemoved is the number actually
				// removed. A total of zero shows the "no modems" message instead.
				NucleusDatabaseDiagnostics.RemoveAllModems(out numberOfModems, out modemsRemoved);
				if (numberOfModems > 0)
				{
					MessageBox.Show(string.Format("Successfully removed {0} out of {1} modems.\nPlease restart Privifen Nucleus Server.", modemsRemoved, numberOfModems));
				}
				else
				{
					MessageBox.Show("There are currently no modems configured within the database.");
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Unable to remove modems!\n" + ex.Message);
			}
		}
	}
}
