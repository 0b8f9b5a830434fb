/*
 * Runs the settings dialog for a VPN monitor. The constructor copies each stored value from the
 * PersistentStorage singleton into the controls and lists the VPN phonebook entries it gets from
 * Ras. SaveOptions, reached from OK and Apply, writes the controls back. It also pushes the
 * logging level to the logger, clears the monitor's error flag and updates the run-at-logon
 * registry entry. AutoConfigureVPN and PopulateCredentials pick a VPN entry and fill its saved
 * credentials. A single form is handed out through the locked static Instance, and the static
 * CFUButtonStatus records the update button's state and forwards it to that form, switching to the
 * UI thread when needed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using TRUpdater;
using TunnelRat;
using SolleTix;
using System.IO;


namespace TunnelRat
{
    /// <summary>
    /// This is the settings dialog. It loads from PersistentStorage on construction and writes back
    /// only through SaveOptions.
    /// </summary>
    public class TROptions : System.Windows.Forms.Form
    {
        /// <summary>
        /// Matches pCFUButtonStatus, so Invoke can run that method on the UI thread with a boxed
        /// bool argument.
        /// </summary>
        private delegate void CFUButtonStatusDelegate (bool buttonEnabled);
        /// <summary>
        /// Holds the last update-button state passed to CFUButtonStatus, whether or not a form
        /// existed then; the constructor copies it onto the new button.
        /// </summary>
        private static bool pbtnCheckForUpdates = false;
        /// <summary>
        /// Every constructor read and every SaveOptions write goes through this singleton.
        /// AutoConfigureVPN, and PopulateCredentials with bStore true, also write to it directly,
        /// without waiting for SaveOptions.
        /// </summary>
        private PersistentStorage UStor = PersistentStorage.Instance;
        /// <summary>
        /// This is the form returned by Instance, and the one CFUButtonStatus forwards to while it
        /// is non-null.
        /// </summary>
        private static TROptions pinstance;
        /// <summary>
        /// Serialises Instance, so two threads reading it at once cannot each create a form.
        /// </summary>
        private static readonly object OptLock = new object();
        /// <summary>
        /// The stored values are set before the list is filled. Because cmbVPNname is an editable
        /// combo box, its text shows the stored name even when that name is not among the listed
        /// VPN entries.
        /// </summary>
        public TROptions()
        {
            Log.write( SolleTix.logLevel.Debug, System.Threading.Thread.CurrentThread.Name +" : " + ToString () + " Instantiated");
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // pbtnCheckForUpdates starts false, so the button stays disabled until
            // CFUButtonStatus(true) has been called.
            btnCheckForUpdates.Enabled = pbtnCheckForUpdates;

            // A fixed dialog border stops the user from resizing the form, so the designer layout
            // stays as placed.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            cmbVPNname.Text = UStor.VPNname;
            // Stored values must lie within each control's Minimum and Maximum (polling 1 to 86400
            // s, timeout 10 to 300000 ms, attempts 1 to 20), or the assignment throws.
            nudPollingInterval.Value = UStor.PollingInterval;
            nudTimeout.Value = UStor.Timeout;
            txtVPNUserName.Text = UStor.VPNUserName;
            txtVPNPassword.Text = UStor.VPNPassword;
            txtVPNDomain.Text = UStor.VPNDomain;
            // The logging combo box is editable too, so a stored string outside its five items is
            // still shown, and SaveOptions saves it back unchanged.
            cmbLoggingLevel.Text = UStor.LoggingLevel ;
            // Checking this raises CheckedChanged, which disables the credential boxes. When it
            // stays unchecked no event fires, and the boxes keep their default enabled state.
            chkUseSavedCredentials.Checked = UStor.UseSavedCredentials;
            chkShowBalloons.Checked = UStor.ShowBalloons;
            chkAutoRun.Checked = UStor.AutoRun;
            chkStartMonitor.Checked = UStor.StartMonitor;
            nudAttempts.Value = UStor.Attempts;

            lblAboutText.Text = "TunnelRat\n\nVersion " + Application.ProductVersion + "\n\n";
            lblAboutText.TextAlign = ContentAlignment.MiddleCenter;

            //fill the combo box
            string[] rasEntries = Ras.GetRasEntries();
            // Null slots in the returned array are skipped. The array itself must not be null, or
            // reading Length throws a NullReferenceException out of the constructor.
            for (int i = 0; i < rasEntries.Length; i++)
            {
                if (rasEntries[i] != null )
                {
                    // A failure on one entry is logged and the remaining entries are still listed.
                    try
                    {
                        // Only entries that Ras reports as VPN entries are offered. Other
                        // phonebook entries are left out of the list.
                        if (Ras.isVPNEntry(rasEntries[i]) == true)
                        {
                            cmbVPNname.Items.Add(rasEntries[i]);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.write(logLevel.Error, "Exception: RasGetEntryproperties: " + e);
                    }
                }
            }
        }

        /// <summary>
        /// This only acts when no VPN name is stored. If exactly one VPN entry exists, that entry
        /// is used. If there are two or more, the entry matching Hint is used instead, and the last
        /// match wins. Example: VPN entries A and B, with B matching Hint, gives B.
        /// </summary>
        public void AutoConfigureVPN()
        {
            // Any stored non-empty name makes this method do nothing, so it never replaces a name
            // that was already chosen.
            if (UStor.VPNname == String.Empty || UStor.VPNname == null)
            {
                //fill the combo box
                string[] rasEntries = Ras.GetRasEntries();
                String strVPN = String.Empty;
                String strVPNHint = String.Empty;
                // count only ever moves from 0 to 1. It just records that a first VPN entry has
                // been seen.
                uint count = 0;
                for (int i = 0; i < rasEntries.Length; i++)
                {
                    if (rasEntries[i] != null && rasEntries[i] != String.Empty)
                    {
                        try
                        {
                            if (Ras.isVPNEntry(rasEntries[i]) == true)
                            {
                                if (count == 0)
                                {
                                    count++;
                                    strVPN = rasEntries[i];
                                }
                                else
                                {
                                    // Once a second VPN entry is seen, the single-entry choice is
                                    // dropped and stays empty, because count is never incremented
                                    // past 1.
                                    strVPN = String.Empty;
                                }
                                // The Hint test runs on every VPN entry, including the first. The
                                // single-entry result still wins, because strVPN is tested before
                                // strVPNHint below.
                                if (Ras.isThisVPN(rasEntries[i], Hint) == true)
                                {
                                    strVPNHint = rasEntries[i];
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.write(logLevel.Error, "Exception: RasGetEntryproperties: " + e);
                        }
                    }
                }
                // Worked cases: with one VPN entry A, strVPN is A and A is stored. With entries A
                // and B where neither matches Hint, both strings stay empty, so nothing is stored
                // and the combo box keeps its text.
                if (strVPN != String.Empty)
                {
                    UStor.VPNname = strVPN;
                    cmbVPNname.Text = strVPN;
                    //Try checking for stored password
                    PopulateCredentials(strVPN, true);
                }
                else if (strVPNHint != String.Empty)
                {
                    Log.write(logLevel.Debug, "VPNHINT = " + Hint);
                    //this is your vpn connection
                    UStor.VPNname = strVPNHint;
                    cmbVPNname.Text = strVPNHint;
                    // bStore is true here, so the credentials go into storage at once, as well as
                    // into the text boxes.
                    PopulateCredentials(strVPNHint, true);
                }
            }
        }
        // <summary>
        // populate credentials from saved
        // </summary>
        // <param name="strVPN">The name of the VPN connection</param>
        // <param name="bStore">Whether they are stored too, or only shown until the settings are saved</param>
        private void PopulateCredentials (String strVPN, bool bStore)
        {
            // The credentials are looked up by entry name on every call; nothing is cached in this
            // class.
            Ras.RASCREDENTIALS Creds = Ras.Instance.GetSavedCredentials ( strVPN);
            // A dwSize of 0 means no saved credentials came back, so the stored and displayed
            // values are left as they are.
            if (Creds.dwSize != 0)
            {
                // With bStore false only the text boxes change. SaveOptions later copies whatever
                // they then hold into storage.
                if (bStore)
                {
                    UStor.VPNUserName = Creds.szUserName;
                    UStor.VPNDomain = Creds.szDomain;
                    UStor.VPNPassword = Creds.szPassword;
                }
                // The boxes are overwritten in both cases, replacing anything typed. This happens
                // even while they are disabled by chkUseSavedCredentials.
                txtVPNUserName.Text = Creds.szUserName;
                txtVPNDomain.Text = Creds.szDomain;
                txtVPNPassword.Text = Creds.szPassword;
            }
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #region Windows Form Designer generated code

        /// <summary>
        /// These control fields exist only after InitializeComponent has run, which is why the
        /// constructor calls it before touching any of them.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbVPNname;
        private System.Windows.Forms.Label lblVPNname;
        private System.Windows.Forms.NumericUpDown nudPollingInterval;
        private System.Windows.Forms.NumericUpDown nudTimeout;
        private System.Windows.Forms.Label lblPollingInterval;
        private System.Windows.Forms.Label lblTimeout;
        private System.Windows.Forms.Label lblIntervalUnits;
        private System.Windows.Forms.Label lblTimeoutUnits;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblUserID;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TabControl tabOptions;
        private System.Windows.Forms.TabPage tabVPN;
        private System.Windows.Forms.TabPage tabPolling;
        private System.Windows.Forms.TabPage tabLogging;
        private System.Windows.Forms.Label lblDomain;
        private System.Windows.Forms.Label lblPollingDescription;
        private System.Windows.Forms.Label lblTimeoutDescription;
        private System.Windows.Forms.ComboBox cmbLoggingLevel;
        private System.Windows.Forms.Label lblLoggingLevel;
        private System.Windows.Forms.Button btnViewLog;
        private System.Windows.Forms.Button btnClearLog;
        private System.Windows.Forms.Label lblLoggingLevelDescription;
        private System.Windows.Forms.Button btnApply;
        private System.Windows.Forms.TextBox txtVPNUserName;
        private System.Windows.Forms.TextBox txtVPNPassword;
        private System.Windows.Forms.TextBox txtVPNDomain;
        private System.Windows.Forms.CheckBox chkUseSavedCredentials;
        private System.Windows.Forms.Label lblVPNHelp;
        private System.Windows.Forms.GroupBox grpCredentials;
        private System.Windows.Forms.CheckBox chkShowBalloons;
        private System.Windows.Forms.TabPage tabStartup;
        private System.Windows.Forms.CheckBox chkAutoRun;
        private System.Windows.Forms.CheckBox chkStartMonitor;
        private System.Windows.Forms.Label lblAttempts;
        private System.Windows.Forms.Label lblAttemptsHelp;
        private System.Windows.Forms.TabPage tabAbout;
        private System.Windows.Forms.Button btnCheckForUpdates;
        private System.Windows.Forms.Label lblAboutText;
        private System.Windows.Forms.LinkLabel linkWebSite;
        private NumericUpDown nudAttempts;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.cmbVPNname = new System.Windows.Forms.ComboBox();
            this.lblVPNname = new System.Windows.Forms.Label();
            this.nudPollingInterval = new System.Windows.Forms.NumericUpDown();
            this.nudTimeout = new System.Windows.Forms.NumericUpDown();
            this.lblPollingInterval = new System.Windows.Forms.Label();
            this.lblTimeout = new System.Windows.Forms.Label();
            this.lblIntervalUnits = new System.Windows.Forms.Label();
            this.lblTimeoutUnits = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.txtVPNUserName = new System.Windows.Forms.TextBox();
            this.txtVPNPassword = new System.Windows.Forms.TextBox();
            this.lblUserID = new System.Windows.Forms.Label();
            this.lblPassword = new System.Windows.Forms.Label();
            this.tabOptions = new System.Windows.Forms.TabControl();
            this.tabVPN = new System.Windows.Forms.TabPage();
            this.chkUseSavedCredentials = new System.Windows.Forms.CheckBox();
            this.lblVPNHelp = new System.Windows.Forms.Label();
            this.txtVPNDomain = new System.Windows.Forms.TextBox();
            this.lblDomain = new System.Windows.Forms.Label();
            this.grpCredentials = new System.Windows.Forms.GroupBox();
            this.tabStartup = new System.Windows.Forms.TabPage();
            this.chkStartMonitor = new System.Windows.Forms.CheckBox();
            this.chkAutoRun = new System.Windows.Forms.CheckBox();
            this.tabPolling = new System.Windows.Forms.TabPage();
            this.lblAttemptsHelp = new System.Windows.Forms.Label();
            this.nudAttempts = new System.Windows.Forms.NumericUpDown();
            this.lblAttempts = new System.Windows.Forms.Label();
            this.lblPollingDescription = new System.Windows.Forms.Label();
            this.lblTimeoutDescription = new System.Windows.Forms.Label();
            this.tabLogging = new System.Windows.Forms.TabPage();
            this.chkShowBalloons = new System.Windows.Forms.CheckBox();
            this.lblLoggingLevelDescription = new System.Windows.Forms.Label();
            this.btnClearLog = new System.Windows.Forms.Button();
            this.btnViewLog = new System.Windows.Forms.Button();
            this.lblLoggingLevel = new System.Windows.Forms.Label();
            this.cmbLoggingLevel = new System.Windows.Forms.ComboBox();
            this.tabAbout = new System.Windows.Forms.TabPage();
            this.linkWebSite = new System.Windows.Forms.LinkLabel();
            this.lblAboutText = new System.Windows.Forms.Label();
            this.btnCheckForUpdates = new System.Windows.Forms.Button();
            this.btnApply = new System.Windows.Forms.Button();
            this.nudPollingInterval.BeginInit();
            this.nudTimeout.BeginInit();
            this.tabOptions.SuspendLayout();
            this.tabVPN.SuspendLayout();
            this.tabStartup.SuspendLayout();
            this.tabPolling.SuspendLayout();
            this.nudAttempts.BeginInit();
            this.tabLogging.SuspendLayout();
            this.tabAbout.SuspendLayout();
            this.SuspendLayout();
            // 
            // cmbVPNname
            // 
            this.cmbVPNname.Location = new System.Drawing.Point(112, 16);
            this.cmbVPNname.Name = "cmbVPNname";
            this.cmbVPNname.Size = new System.Drawing.Size(216, 21);
            this.cmbVPNname.TabIndex = 0;
            this.cmbVPNname.SelectedIndexChanged += new System.EventHandler(this.cmbVPNname_SelectedIndexChanged);
            // 
            // lblVPNname
            // 
            this.lblVPNname.Location = new System.Drawing.Point(24, 16);
            this.lblVPNname.Name = "lblVPNname";
            this.lblVPNname.Size = new System.Drawing.Size(72, 24);
            this.lblVPNname.TabIndex = 1;
            this.lblVPNname.Text = "VPN Name";
            this.lblVPNname.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // nudPollingInterval
            // 
            this.nudPollingInterval.Location = new System.Drawing.Point(104, 64);
            this.nudPollingInterval.Maximum = new decimal(new int[] {
            86400,
            0,
            0,
            0});
            this.nudPollingInterval.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudPollingInterval.Name = "nudPollingInterval";
            this.nudPollingInterval.Size = new System.Drawing.Size(72, 20);
            this.nudPollingInterval.TabIndex = 2;
            this.nudPollingInterval.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            // 
            // nudTimeout
            // 
            this.nudTimeout.Location = new System.Drawing.Point(104, 136);
            this.nudTimeout.Maximum = new decimal(new int[] {
            300000,
            0,
            0,
            0});
            this.nudTimeout.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nudTimeout.Name = "nudTimeout";
            this.nudTimeout.Size = new System.Drawing.Size(72, 20);
            this.nudTimeout.TabIndex = 3;
            this.nudTimeout.Value = new decimal(new int[] {
            2000,
            0,
            0,
            0});
            // 
            // lblPollingInterval
            // 
            this.lblPollingInterval.Location = new System.Drawing.Point(16, 64);
            this.lblPollingInterval.Name = "lblPollingInterval";
            this.lblPollingInterval.Size = new System.Drawing.Size(88, 20);
            this.lblPollingInterval.TabIndex = 4;
            this.lblPollingInterval.Text = "Polling Interval:";
            this.lblPollingInterval.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblTimeout
            // 
            this.lblTimeout.ImageAlign = System.Drawing.ContentAlignment.TopRight;
            this.lblTimeout.Location = new System.Drawing.Point(16, 136);
            this.lblTimeout.Name = "lblTimeout";
            this.lblTimeout.Size = new System.Drawing.Size(80, 16);
            this.lblTimeout.TabIndex = 5;
            this.lblTimeout.Text = "Timeout:";
            this.lblTimeout.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblIntervalUnits
            // 
            this.lblIntervalUnits.Location = new System.Drawing.Point(192, 64);
            this.lblIntervalUnits.Name = "lblIntervalUnits";
            this.lblIntervalUnits.Size = new System.Drawing.Size(88, 20);
            this.lblIntervalUnits.TabIndex = 6;
            this.lblIntervalUnits.Text = "(Seconds)";
            this.lblIntervalUnits.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblTimeoutUnits
            // 
            this.lblTimeoutUnits.Location = new System.Drawing.Point(192, 136);
            this.lblTimeoutUnits.Name = "lblTimeoutUnits";
            this.lblTimeoutUnits.Size = new System.Drawing.Size(80, 16);
            this.lblTimeoutUnits.TabIndex = 6;
            this.lblTimeoutUnits.Text = "(Milliseconds)";
            this.lblTimeoutUnits.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(184, 320);
            this.btnOK.Name = "btnOK";
            this.btnOK.TabIndex = 101;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(280, 320);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 102;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // txtVPNUserName
            // 
            this.txtVPNUserName.Location = new System.Drawing.Point(144, 88);
            this.txtVPNUserName.Name = "txtVPNUserName";
            this.txtVPNUserName.Size = new System.Drawing.Size(144, 20);
            this.txtVPNUserName.TabIndex = 9;
            this.txtVPNUserName.Text = "";
            // 
            // txtVPNPassword
            // 
            this.txtVPNPassword.CausesValidation = false;
            this.txtVPNPassword.Location = new System.Drawing.Point(144, 120);
            this.txtVPNPassword.Name = "txtVPNPassword";
            this.txtVPNPassword.PasswordChar = '*';
            this.txtVPNPassword.Size = new System.Drawing.Size(144, 20);
            this.txtVPNPassword.TabIndex = 10;
            this.txtVPNPassword.Text = "";
            // 
            // lblUserID
            // 
            this.lblUserID.Location = new System.Drawing.Point(72, 88);
            this.lblUserID.Name = "lblUserID";
            this.lblUserID.Size = new System.Drawing.Size(72, 24);
            this.lblUserID.TabIndex = 1;
            this.lblUserID.Text = "User Name";
            this.lblUserID.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblPassword
            // 
            this.lblPassword.Location = new System.Drawing.Point(72, 120);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(72, 24);
            this.lblPassword.TabIndex = 1;
            this.lblPassword.Text = "Password";
            this.lblPassword.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tabOptions
            // 
            this.tabOptions.Controls.Add(this.tabVPN);
            this.tabOptions.Controls.Add(this.tabStartup);
            this.tabOptions.Controls.Add(this.tabPolling);
            this.tabOptions.Controls.Add(this.tabLogging);
            this.tabOptions.Controls.Add(this.tabAbout);
            this.tabOptions.Location = new System.Drawing.Point(8, 16);
            this.tabOptions.Name = "tabOptions";
            this.tabOptions.SelectedIndex = 0;
            this.tabOptions.Size = new System.Drawing.Size(360, 288);
            this.tabOptions.TabIndex = 10;
            // 
            // tabVPN
            // 
            this.tabVPN.Controls.Add(this.chkUseSavedCredentials);
            this.tabVPN.Controls.Add(this.lblVPNHelp);
            this.tabVPN.Controls.Add(this.lblUserID);
            this.tabVPN.Controls.Add(this.txtVPNPassword);
            this.tabVPN.Controls.Add(this.lblVPNname);
            this.tabVPN.Controls.Add(this.txtVPNUserName);
            this.tabVPN.Controls.Add(this.cmbVPNname);
            this.tabVPN.Controls.Add(this.lblPassword);
            this.tabVPN.Controls.Add(this.txtVPNDomain);
            this.tabVPN.Controls.Add(this.lblDomain);
            this.tabVPN.Controls.Add(this.grpCredentials);
            this.tabVPN.Location = new System.Drawing.Point(4, 22);
            this.tabVPN.Name = "tabVPN";
            this.tabVPN.Size = new System.Drawing.Size(352, 262);
            this.tabVPN.TabIndex = 0;
            this.tabVPN.Text = "VPN";
            // 
            // chkUseSavedCredentials
            // 
            this.chkUseSavedCredentials.Location = new System.Drawing.Point(48, 48);
            this.chkUseSavedCredentials.Name = "chkUseSavedCredentials";
            this.chkUseSavedCredentials.Size = new System.Drawing.Size(240, 24);
            this.chkUseSavedCredentials.TabIndex = 12;
            this.chkUseSavedCredentials.Text = "Use credentials saved in your vpn setup";
            this.chkUseSavedCredentials.CheckedChanged += new System.EventHandler(this.chkUseSavedCredentials_CheckedChanged);
            // 
            // lblVPNHelp
            // 
            this.lblVPNHelp.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, 0);
            this.lblVPNHelp.Location = new System.Drawing.Point(72, 200);
            this.lblVPNHelp.Name = "lblVPNHelp";
            this.lblVPNHelp.Size = new System.Drawing.Size(248, 40);
            this.lblVPNHelp.TabIndex = 9;
            this.lblVPNHelp.Text = "User Name, Pasword, and Domain are optional.  If left blank, your current login c" +
                "redentials will be used";
            // 
            // txtVPNDomain
            // 
            this.txtVPNDomain.CausesValidation = false;
            this.txtVPNDomain.Location = new System.Drawing.Point(144, 152);
            this.txtVPNDomain.Name = "txtVPNDomain";
            this.txtVPNDomain.Size = new System.Drawing.Size(144, 20);
            this.txtVPNDomain.TabIndex = 11;
            this.txtVPNDomain.Text = "";
            // 
            // lblDomain
            // 
            this.lblDomain.Location = new System.Drawing.Point(72, 152);
            this.lblDomain.Name = "lblDomain";
            this.lblDomain.Size = new System.Drawing.Size(72, 24);
            this.lblDomain.TabIndex = 1;
            this.lblDomain.Text = "Domain";
            this.lblDomain.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // grpCredentials
            // 
            this.grpCredentials.Location = new System.Drawing.Point(48, 72);
            this.grpCredentials.Name = "grpCredentials";
            this.grpCredentials.Size = new System.Drawing.Size(280, 176);
            this.grpCredentials.TabIndex = 13;
            this.grpCredentials.TabStop = false;
            // 
            // tabStartup
            // 
            this.tabStartup.Controls.Add(this.chkStartMonitor);
            this.tabStartup.Controls.Add(this.chkAutoRun);
            this.tabStartup.Location = new System.Drawing.Point(4, 22);
            this.tabStartup.Name = "tabStartup";
            this.tabStartup.Size = new System.Drawing.Size(352, 262);
            this.tabStartup.TabIndex = 3;
            this.tabStartup.Text = "Startup";
            // 
            // chkStartMonitor
            // 
            this.chkStartMonitor.Location = new System.Drawing.Point(32, 120);
            this.chkStartMonitor.Name = "chkStartMonitor";
            this.chkStartMonitor.Size = new System.Drawing.Size(256, 24);
            this.chkStartMonitor.TabIndex = 10;
            this.chkStartMonitor.Text = "Start monitor when TunnelRat starts";
            // 
            // chkAutoRun
            // 
            this.chkAutoRun.Checked = true;
            this.chkAutoRun.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkAutoRun.Location = new System.Drawing.Point(32, 64);
            this.chkAutoRun.Name = "chkAutoRun";
            this.chkAutoRun.Size = new System.Drawing.Size(264, 24);
            this.chkAutoRun.TabIndex = 9;
            this.chkAutoRun.Text = "Automatically load on Windows logon";
            // 
            // tabPolling
            // 
            this.tabPolling.Controls.Add(this.lblAttemptsHelp);
            this.tabPolling.Controls.Add(this.nudAttempts);
            this.tabPolling.Controls.Add(this.lblAttempts);
            this.tabPolling.Controls.Add(this.lblPollingDescription);
            this.tabPolling.Controls.Add(this.nudPollingInterval);
            this.tabPolling.Controls.Add(this.lblTimeoutUnits);
            this.tabPolling.Controls.Add(this.lblIntervalUnits);
            this.tabPolling.Controls.Add(this.lblTimeout);
            this.tabPolling.Controls.Add(this.lblPollingInterval);
            this.tabPolling.Controls.Add(this.nudTimeout);
            this.tabPolling.Controls.Add(this.lblTimeoutDescription);
            this.tabPolling.Location = new System.Drawing.Point(4, 22);
            this.tabPolling.Name = "tabPolling";
            this.tabPolling.Size = new System.Drawing.Size(352, 262);
            this.tabPolling.TabIndex = 1;
            this.tabPolling.Text = "Polling";
            // 
            // lblAttemptsHelp
            // 
            this.lblAttemptsHelp.Location = new System.Drawing.Point(16, 184);
            this.lblAttemptsHelp.Name = "lblAttemptsHelp";
            this.lblAttemptsHelp.Size = new System.Drawing.Size(296, 24);
            this.lblAttemptsHelp.TabIndex = 10;
            this.lblAttemptsHelp.Text = "Specify how many times to attempt to contact the VPN before it is assumed dead.";
            // 
            // nudAttempts
            // 
            this.nudAttempts.Location = new System.Drawing.Point(104, 216);
            this.nudAttempts.Maximum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.nudAttempts.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudAttempts.Name = "nudAttempts";
            this.nudAttempts.Size = new System.Drawing.Size(72, 20);
            this.nudAttempts.TabIndex = 9;
            this.nudAttempts.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // lblAttempts
            // 
            this.lblAttempts.Location = new System.Drawing.Point(16, 216);
            this.lblAttempts.Name = "lblAttempts";
            this.lblAttempts.Size = new System.Drawing.Size(80, 23);
            this.lblAttempts.TabIndex = 8;
            this.lblAttempts.Text = "Attempts:";
            // 
            // lblPollingDescription
            // 
            this.lblPollingDescription.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, 0);
            this.lblPollingDescription.Location = new System.Drawing.Point(16, 32);
            this.lblPollingDescription.Name = "lblPollingDescription";
            this.lblPollingDescription.Size = new System.Drawing.Size(304, 32);
            this.lblPollingDescription.TabIndex = 7;
            this.lblPollingDescription.Text = "Specify how often to check to see if the VPN connection is woking.";
            // 
            // lblTimeoutDescription
            // 
            this.lblTimeoutDescription.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, 0);
            this.lblTimeoutDescription.Location = new System.Drawing.Point(16, 112);
            this.lblTimeoutDescription.Name = "lblTimeoutDescription";
            this.lblTimeoutDescription.Size = new System.Drawing.Size(304, 24);
            this.lblTimeoutDescription.TabIndex = 7;
            this.lblTimeoutDescription.Text = "Specify how long to wait for a response from the VPN.";
            // 
            // tabLogging
            // 
            this.tabLogging.Controls.Add(this.chkShowBalloons);
            this.tabLogging.Controls.Add(this.lblLoggingLevelDescription);
            this.tabLogging.Controls.Add(this.btnClearLog);
            this.tabLogging.Controls.Add(this.btnViewLog);
            this.tabLogging.Controls.Add(this.lblLoggingLevel);
            this.tabLogging.Controls.Add(this.cmbLoggingLevel);
            this.tabLogging.Location = new System.Drawing.Point(4, 22);
            this.tabLogging.Name = "tabLogging";
            this.tabLogging.Size = new System.Drawing.Size(352, 262);
            this.tabLogging.TabIndex = 2;
            this.tabLogging.Text = "Logging";
            // 
            // chkShowBalloons
            // 
            this.chkShowBalloons.Checked = true;
            this.chkShowBalloons.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkShowBalloons.Location = new System.Drawing.Point(80, 144);
            this.chkShowBalloons.Name = "chkShowBalloons";
            this.chkShowBalloons.Size = new System.Drawing.Size(176, 24);
            this.chkShowBalloons.TabIndex = 5;
            this.chkShowBalloons.Text = "Show status balloons";
            // 
            // lblLoggingLevelDescription
            // 
            this.lblLoggingLevelDescription.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, 0);
            this.lblLoggingLevelDescription.Location = new System.Drawing.Point(8, 24);
            this.lblLoggingLevelDescription.Name = "lblLoggingLevelDescription";
            this.lblLoggingLevelDescription.Size = new System.Drawing.Size(328, 48);
            this.lblLoggingLevelDescription.TabIndex = 4;
            this.lblLoggingLevelDescription.Text = "The logging level determines how much information will be logged.  Logging is most" +
                "ly used for troubleshooting and can be set to none for normal operation.";
            // 
            // btnClearLog
            // 
            this.btnClearLog.Location = new System.Drawing.Point(192, 216);
            this.btnClearLog.Name = "btnClearLog";
            this.btnClearLog.TabIndex = 3;
            this.btnClearLog.Text = "Delete Log";
            this.btnClearLog.Click += new System.EventHandler(this.btnClearLog_Click);
            // 
            // btnViewLog
            // 
            this.btnViewLog.Location = new System.Drawing.Point(104, 216);
            this.btnViewLog.Name = "btnViewLog";
            this.btnViewLog.TabIndex = 2;
            this.btnViewLog.Text = "View Log";
            this.btnViewLog.Click += new System.EventHandler(this.btnViewLog_Click);
            // 
            // lblLoggingLevel
            // 
            this.lblLoggingLevel.Location = new System.Drawing.Point(80, 96);
            this.lblLoggingLevel.Name = "lblLoggingLevel";
            this.lblLoggingLevel.Size = new System.Drawing.Size(88, 24);
            this.lblLoggingLevel.TabIndex = 1;
            this.lblLoggingLevel.Text = "Logging Level:";
            this.lblLoggingLevel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmbLoggingLevel
            // 
            this.cmbLoggingLevel.Items.AddRange(new object[] {
            "None",
            "Informational",
            "Warnings",
            "Errors",
            "Diagnostics"});
            this.cmbLoggingLevel.Location = new System.Drawing.Point(168, 96);
            this.cmbLoggingLevel.Name = "cmbLoggingLevel";
            this.cmbLoggingLevel.Size = new System.Drawing.Size(88, 21);
            this.cmbLoggingLevel.TabIndex = 0;
            this.cmbLoggingLevel.Text = "None";
            // 
            // tabAbout
            // 
            this.tabAbout.Controls.Add(this.linkWebSite);
            this.tabAbout.Controls.Add(this.lblAboutText);
            this.tabAbout.Controls.Add(this.btnCheckForUpdates);
            this.tabAbout.Location = new System.Drawing.Point(4, 22);
            this.tabAbout.Name = "tabAbout";
            this.tabAbout.Size = new System.Drawing.Size(352, 262);
            this.tabAbout.TabIndex = 4;
            this.tabAbout.Text = "About";
            // 
            // linkWebSite
            // 
            this.linkWebSite.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, 0);
            this.linkWebSite.Location = new System.Drawing.Point(16, 136);
            this.linkWebSite.Name = "linkWebSite";
            this.linkWebSite.Size = new System.Drawing.Size(328, 23);
            this.linkWebSite.TabIndex = 14;
            this.linkWebSite.TabStop = true;
            this.linkWebSite.Text = "www.vpnwatch.example";
            this.linkWebSite.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.linkWebSite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkWebSite_LinkClicked);
            // 
            // lblAboutText
            // 
            this.lblAboutText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, 0);
            this.lblAboutText.Location = new System.Drawing.Point(16, 56);
            this.lblAboutText.Name = "lblAboutText";
            this.lblAboutText.Size = new System.Drawing.Size(328, 72);
            this.lblAboutText.TabIndex = 13;
            // 
            // btnCheckForUpdates
            // 
            this.btnCheckForUpdates.Location = new System.Drawing.Point(120, 216);
            this.btnCheckForUpdates.Name = "btnCheckForUpdates";
            this.btnCheckForUpdates.Size = new System.Drawing.Size(120, 23);
            this.btnCheckForUpdates.TabIndex = 12;
            this.btnCheckForUpdates.Text = "Check for Updates";
            this.btnCheckForUpdates.Click += new System.EventHandler(this.btnCheckForUpdates_Click);
            // 
            // btnApply
            // 
            this.btnApply.Location = new System.Drawing.Point(88, 320);
            this.btnApply.Name = "btnApply";
            this.btnApply.TabIndex = 100;
            this.btnApply.Text = "Apply";
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // TROptions
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(384, 354);
            this.Controls.Add(this.tabOptions);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnApply);
            this.Name = "TROptions";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "TunnelRat Settings";
            this.nudPollingInterval.EndInit();
            this.nudTimeout.EndInit();
            this.tabOptions.ResumeLayout(false);
            this.tabVPN.ResumeLayout(false);
            this.tabStartup.ResumeLayout(false);
            this.tabPolling.ResumeLayout(false);
            this.nudAttempts.EndInit();
            this.tabLogging.ResumeLayout(false);
            this.tabAbout.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Nothing is saved here, so edits made in the controls are lost. Storage writes already
        /// made by AutoConfigureVPN stay. Close also shuts a form shown modelessly, where the
        /// button's DialogResult alone would not.
        /// </summary>
        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The save runs first. If SaveOptions throws, Close is never reached and the dialog stays
        /// open with its edits.
        /// </summary>
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            SaveOptions();
            this.Close();
        }

        /// <summary>
        /// Saves the settings and leaves the dialog open for further changes.
        /// </summary>
        private void btnApply_Click(object sender, System.EventArgs e)
        {
            SaveOptions();
        }

        private void SaveOptions()
        {
            // The typed text is saved as it stands, so the name need not match a listed VPN entry.
            UStor.VPNname = cmbVPNname.Text;
            // These decimal casts are exact because the controls hold whole numbers well within
            // int range.
            UStor.PollingInterval = (int) nudPollingInterval.Value;
            UStor.Timeout = (int) nudTimeout.Value;
            UStor.VPNUserName = txtVPNUserName.Text;
            UStor.VPNPassword = txtVPNPassword.Text;
            UStor.VPNDomain = txtVPNDomain.Text;
            UStor.LoggingLevel = cmbLoggingLevel.Text;
            UStor.UseSavedCredentials = chkUseSavedCredentials.Checked;
            // This copies the level to the logger so it takes effect now rather than on restart.
            SolleTix.Log.sLogLevel = UStor.LoggingLevel;
            UStor.ShowBalloons = this.chkShowBalloons.Checked;
            UStor.AutoRun = chkAutoRun.Checked;
            // This clears the monitor's error flag so the new settings are tried afresh.
            TRMonitor.Instance.BError = false;
            UStor.StartMonitor = chkStartMonitor.Checked;
            // Every field has been written to storage before the registry step below. A failure
            // there leaves the settings saved but the run entry unchanged.
            UStor.Attempts = (int)nudAttempts.Value;

            // SetToRun is only called when the run entry is missing, while SetNoRun is called on
            // every save with autorun off.
            if (UStor.AutoRun == true)
            {
                if (Reg.IsSetToRun() == false)
                {
                    Reg.SetToRun();
                }
            }
            else
            {
                Reg.SetNoRun();
            }
        }

        private void btnViewLog_Click(object sender, System.EventArgs e)
        {
            try
            {

                // This opens the log in its associated program, and any failure, such as a missing
                // file, is ignored.
                Process.Start( Log.Logfile);

            }
            catch
            {
            }
        }

        private void btnClearLog_Click(object sender, System.EventArgs e)
        {
            // File.Delete does nothing when the file does not exist. Other failures, such as the
            // file being in use, throw from here.
            File.Delete(Log.Logfile);
        }

        /// <summary>
        /// This fires for user clicks and also for the constructor's assignment when the stored
        /// flag is true.
        /// </summary>
        private void chkUseSavedCredentials_CheckedChanged(object sender, System.EventArgs e)
        {
            SetVPNCredentialsDisplay( );
        }
        /// <summary>
        /// Only Enabled changes. The box contents are kept, and SaveOptions saves them whatever the
        /// checkbox state.
        /// </summary>
        private void SetVPNCredentialsDisplay( )
        {
            if (chkUseSavedCredentials.Checked == true)
            {
                txtVPNUserName.Enabled = false;
                txtVPNPassword.Enabled = false;
                txtVPNDomain.Enabled = false;
            }
            else
            {
                txtVPNUserName.Enabled = true;
                txtVPNPassword.Enabled = true;
                txtVPNDomain.Enabled = true;
            }
        }

        /// <summary>
        /// This shows the selected entry's saved credentials; they are stored only when the
        /// settings are saved, so Cancel leaves the stored ones as they were.
        /// </summary>
        private void cmbVPNname_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // This runs only on a list selection, not when a name is typed. A typed name therefore
            // gets no credential lookup.
            PopulateCredentials( cmbVPNname.Text, false );
        }
        /// <summary>
        /// Hint is static and lives in PersistentStorage, so it can be set before any form exists.
        /// </summary>
        public static string Hint
        {
            get
            {
                // The value is read from storage on every get, so it always reflects the last
                // value set through either side.
                return PersistentStorage.Instance.Hint;
            }
            set
            {
                PersistentStorage.Instance.Hint = value;
            }

        }

        private void btnCheckForUpdates_Click(object sender, System.EventArgs e)
        {
            // The button is disabled before the check starts, and stays so until
            // CFUButtonStatus(true) is called.
            TROptions.CFUButtonStatus(false);
            TRUpdater.TRUpdater.Instance.CheckForUpdates(true);
        }

        /// <summary>
        /// Updates this form's button. Callers normally reach it through the static
        /// CFUButtonStatus, which also records the state.
        /// </summary>
        public void i_CFUButtonStatus(bool buttonEnabled)
        {
            // Callers may run off the UI thread. Invoke is synchronous, so the caller blocks until
            // the UI thread has updated the button. A closed dialog has no handle to invoke on.
            if (InvokeRequired && IsHandleCreated)
            {   // We're not in the UI thread, so we need to call Invoke
                object[] paramArray = new object[1];
                paramArray[0] = buttonEnabled;

                // Invoke accepts a delegate and an array of objects.
                // The delegate represents the method we want to execute in the UI thread (i.e. CFUButtonStatusDelegate)
                // The array contains the parameters of that method (i.e. buttonEnabled).
                Invoke(new CFUButtonStatusDelegate(pCFUButtonStatus), paramArray);
                // Returning here stops the button from being set a second time on the calling
                // thread.
                return;
            }
            // This is reached on the UI thread, or before the window handle exists. In the second
            // case the property is set directly on a control that has not been shown yet.
            pCFUButtonStatus(buttonEnabled);
        }

        private void pCFUButtonStatus (bool buttonEnabled)
        {
            btnCheckForUpdates.Enabled = buttonEnabled;
        }

        /// <summary>
        /// The state is kept in a static as well as pushed to the live form, so a form created
        /// later starts with the last state set here.
        /// </summary>
        public static void CFUButtonStatus(bool buttonEnabled)
        {
            // The static is updated before forwarding, so it is current even when no form exists
            // to receive the change.
            pbtnCheckForUpdates = buttonEnabled;
            if ( pinstance != null)
            {
                pinstance.i_CFUButtonStatus(buttonEnabled);
            }
        }

        private void linkWebSite_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            // The link text is handed to the shell, which opens it with the associated program. A
            // failure here throws out of the click handler.
            Process.Start(linkWebSite.Text);
            linkWebSite.Enabled = false;
            linkWebSite.Refresh();
            // This blocks the UI thread for 1500 ms while the link is disabled; the clicks
            // queued meanwhile reach the disabled link and are dropped.
            System.Threading.Thread.Sleep(1500);
            Application.DoEvents();
            // The link is re-enabled only after the pause and the message pump, so it accepts
            // clicks again from this point on.
            linkWebSite.Enabled = true;
        }

        /// <summary>
        /// The first reader creates the form inside the lock, on its own thread. That thread's
        /// message loop then owns the form's handle.
        /// </summary>
        public static TROptions Instance
        {
            get
            {
                lock (OptLock)
                {
                    try
                    {
                        if (pinstance != null)
                        {
                            // While an earlier form is still being disposed, this spins until
                            // disposal ends before deciding whether to reuse it. Any exception
                            // from probing the old form is swallowed so that a form is still
                            // returned.
                            while (pinstance.Disposing)
                            {
                                if (pinstance == null )
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                    // The form is created lazily under OptLock, and the same form is returned
                    // until pinstance is replaced.
                    if (pinstance == null)
                    {
                        // The form is created but not shown. The caller decides whether to show
                        // it, and whether to call AutoConfigureVPN first.
                        pinstance = new TROptions();
                    }
                    return pinstance;
                }
            }
        }
    }
}
