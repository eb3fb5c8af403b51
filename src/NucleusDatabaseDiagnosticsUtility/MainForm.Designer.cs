namespace NucleusDatabaseDiagnosticsUtility
{
	partial class MainForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.groupDatabaseManagement = new System.Windows.Forms.GroupBox();
            this.buttonRemoveAllModems = new System.Windows.Forms.Button();
            this.buttonAuto = new System.Windows.Forms.Button();
            this.buttonRefreshDatabases = new System.Windows.Forms.Button();
            this.buttonNucleusDatabase = new System.Windows.Forms.Button();
            this.buttonNucleusLog = new System.Windows.Forms.Button();
            this.labelNucleusLogStatus = new System.Windows.Forms.Label();
            this.labelNucleusDatabaseStatus = new System.Windows.Forms.Label();
            this.labelNucleusLog = new System.Windows.Forms.Label();
            this.labelNucleusDatabase = new System.Windows.Forms.Label();
            this.infoProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.groupDatabaseManagement.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.infoProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // groupDatabaseManagement
            // 
            this.groupDatabaseManagement.Controls.Add(this.buttonRemoveAllModems);
            this.groupDatabaseManagement.Controls.Add(this.buttonAuto);
            this.groupDatabaseManagement.Controls.Add(this.buttonRefreshDatabases);
            this.groupDatabaseManagement.Controls.Add(this.buttonNucleusDatabase);
            this.groupDatabaseManagement.Controls.Add(this.buttonNucleusLog);
            this.groupDatabaseManagement.Controls.Add(this.labelNucleusLogStatus);
            this.groupDatabaseManagement.Controls.Add(this.labelNucleusDatabaseStatus);
            this.groupDatabaseManagement.Controls.Add(this.labelNucleusLog);
            this.groupDatabaseManagement.Controls.Add(this.labelNucleusDatabase);
            this.groupDatabaseManagement.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupDatabaseManagement.Location = new System.Drawing.Point(12, 12);
            this.groupDatabaseManagement.Name = "groupDatabaseManagement";
            this.groupDatabaseManagement.Size = new System.Drawing.Size(450, 177);
            this.groupDatabaseManagement.TabIndex = 0;
            this.groupDatabaseManagement.TabStop = false;
            this.groupDatabaseManagement.Text = "Database Management";
            // 
            // buttonRemoveAllModems
            // 
            this.buttonRemoveAllModems.Location = new System.Drawing.Point(148, 120);
            this.buttonRemoveAllModems.Name = "buttonRemoveAllModems";
            this.buttonRemoveAllModems.Size = new System.Drawing.Size(174, 35);
            this.buttonRemoveAllModems.TabIndex = 6;
            this.buttonRemoveAllModems.Text = "Remove All Modems";
            this.buttonRemoveAllModems.UseVisualStyleBackColor = true;
            this.buttonRemoveAllModems.Click += new System.EventHandler(this.buttonRemoveAllModems_Click);
            // 
            // buttonAuto
            // 
            this.buttonAuto.Location = new System.Drawing.Point(15, 120);
            this.buttonAuto.Name = "buttonAuto";
            this.buttonAuto.Size = new System.Drawing.Size(115, 35);
            this.buttonAuto.TabIndex = 5;
            this.buttonAuto.Text = "AUTOMATE";
            this.buttonAuto.UseVisualStyleBackColor = true;
            this.buttonAuto.Visible = false;
            this.buttonAuto.Click += new System.EventHandler(this.buttonAuto_Click);
            // 
            // buttonRefreshDatabases
            // 
            this.buttonRefreshDatabases.Location = new System.Drawing.Point(328, 120);
            this.buttonRefreshDatabases.Name = "buttonRefreshDatabases";
            this.buttonRefreshDatabases.Size = new System.Drawing.Size(115, 35);
            this.buttonRefreshDatabases.TabIndex = 3;
            this.buttonRefreshDatabases.Text = "Refresh";
            this.buttonRefreshDatabases.UseVisualStyleBackColor = true;
            this.buttonRefreshDatabases.Click += new System.EventHandler(this.buttonRefreshDatabases_Click);
            // 
            // buttonNucleusDatabase
            // 
            this.buttonNucleusDatabase.Location = new System.Drawing.Point(329, 20);
            this.buttonNucleusDatabase.Name = "buttonNucleusDatabase";
            this.buttonNucleusDatabase.Size = new System.Drawing.Size(115, 35);
            this.buttonNucleusDatabase.TabIndex = 1;
            this.buttonNucleusDatabase.UseVisualStyleBackColor = true;
            this.buttonNucleusDatabase.Click += new System.EventHandler(this.DatabaseManagementButtonClick);
            // 
            // buttonNucleusLog
            // 
            this.buttonNucleusLog.Location = new System.Drawing.Point(329, 69);
            this.buttonNucleusLog.Name = "buttonNucleusLog";
            this.buttonNucleusLog.Size = new System.Drawing.Size(115, 35);
            this.buttonNucleusLog.TabIndex = 2;
            this.buttonNucleusLog.UseVisualStyleBackColor = true;
            this.buttonNucleusLog.Click += new System.EventHandler(this.DatabaseManagementButtonClick);
            // 
            // labelNucleusLogStatus
            // 
            this.labelNucleusLogStatus.AutoSize = true;
            this.labelNucleusLogStatus.Location = new System.Drawing.Point(161, 77);
            this.labelNucleusLogStatus.Name = "labelNucleusLogStatus";
            this.labelNucleusLogStatus.Size = new System.Drawing.Size(103, 20);
            this.labelNucleusLogStatus.TabIndex = 4;
            this.labelNucleusLogStatus.Text = "Not Attached";
            // 
            // labelNucleusDatabaseStatus
            // 
            this.labelNucleusDatabaseStatus.AutoSize = true;
            this.labelNucleusDatabaseStatus.Location = new System.Drawing.Point(161, 27);
            this.labelNucleusDatabaseStatus.Name = "labelNucleusDatabaseStatus";
            this.labelNucleusDatabaseStatus.Size = new System.Drawing.Size(103, 20);
            this.labelNucleusDatabaseStatus.TabIndex = 3;
            this.labelNucleusDatabaseStatus.Text = "Not Attached";
            // 
            // labelNucleusLog
            // 
            this.labelNucleusLog.AutoSize = true;
            this.labelNucleusLog.Location = new System.Drawing.Point(11, 76);
            this.labelNucleusLog.Name = "labelNucleusLog";
            this.labelNucleusLog.Size = new System.Drawing.Size(101, 20);
            this.labelNucleusLog.TabIndex = 4;
            this.labelNucleusLog.Text = "Nucleus Log:";
            // 
            // labelNucleusDatabase
            // 
            this.labelNucleusDatabase.AutoSize = true;
            this.labelNucleusDatabase.Location = new System.Drawing.Point(11, 27);
            this.labelNucleusDatabase.Name = "labelNucleusDatabase";
            this.labelNucleusDatabase.Size = new System.Drawing.Size(144, 20);
            this.labelNucleusDatabase.TabIndex = 3;
            this.labelNucleusDatabase.Text = "Nucleus Database:";
            // 
            // infoProvider
            // 
            this.infoProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.infoProvider.ContainerControl = this;
            this.infoProvider.Icon = ((System.Drawing.Icon)(resources.GetObject("infoProvider.Icon")));
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(469, 198);
            this.Controls.Add(this.groupDatabaseManagement);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "Nucleus Database Diagnostics";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.groupDatabaseManagement.ResumeLayout(false);
            this.groupDatabaseManagement.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.infoProvider)).EndInit();
            this.ResumeLayout(false);

		}

		#endregion


		private System.Windows.Forms.GroupBox groupDatabaseManagement;
		private System.Windows.Forms.Label labelNucleusLogStatus;
		private System.Windows.Forms.Label labelNucleusDatabaseStatus;
		private System.Windows.Forms.Label labelNucleusLog;
		private System.Windows.Forms.Label labelNucleusDatabase;
		private System.Windows.Forms.Button buttonNucleusDatabase;
		private System.Windows.Forms.Button buttonNucleusLog;
		private System.Windows.Forms.ErrorProvider infoProvider;
		private System.Windows.Forms.Button buttonRefreshDatabases;
		private System.Windows.Forms.Button buttonAuto;
		private System.Windows.Forms.Button buttonRemoveAllModems;
		private System.ComponentModel.BackgroundWorker worker;
		private int numberOfRefreshes;
	}
}
