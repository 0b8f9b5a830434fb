/*
 * Shows the state of a monitored VPN connection as a system tray icon, hosted by a minimized form
 * with 0.01 opacity that carries the tray menu. Main reads command-line switches and then runs the
 * form on the current thread or a new one, or launches a copy of the program with -s; TRRun quits
 * if another process of the same name already exists. The constructor loads settings and icons,
 * opens the settings dialog or starts TRMonitor, and then starts the update check. Monitor and
 * updater threads call the public methods, which marshal through Invoke to private p-prefixed
 * methods on the UI thread. Those methods redraw the icon and tooltip from three shared fields:
 * status, running and error.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.ApplicationBlocks.Updater;
using SolleTix;
using JCMLib;
using Microsoft.Win32;

[assembly : AssemblyVersion("1.0.4.16245")]
namespace TunnelRat
{
	public class TrayForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Each delegate matches one private p-method so that its public wrapper can pass it to
		/// Invoke, and the object arrays built for Invoke must follow these parameter orders.
		/// </summary>
		private delegate void UpdateUIDelegate(status nStatus, bool nBRun, bool nBError);
		private delegate void pShowBalloonTipDelegate(string title, string message, NotifyIconEx.NotifyInfoFlags type, uint timeout);
		private delegate void pWinkDelegate(bool bwink);
		private delegate void StartMonitorDelegate();
		private delegate void StopMonitorDelegate();
		private delegate void ShowUpdateFormDelegate();
		private delegate void CloseUpdateFormDelegate();

		public JCMLib.NotifyIconEx TrayIcon;
		private System.Windows.Forms.ContextMenu TrayMenu;
		private System.Windows.Forms.MenuItem menuStart;
		private System.Windows.Forms.MenuItem menuStop;
		private System.Windows.Forms.MenuItem menuSettings;
		private System.Windows.Forms.MenuItem menuExit;
		/// <summary>
		/// Icons ending in E are used while stopped or in error, and icons ending in W are the
		/// alternate frames that pWink swaps in. pWink compares icons by reference, so these fields
		/// must keep the same objects after the constructor sets them.
		/// </summary>
		private System.Drawing.Icon iconUp;
		private System.Drawing.Icon iconDown;
		private System.Drawing.Icon iconPlain;
		private System.Drawing.Icon iconDownE;
		private System.Drawing.Icon iconPlainE;
		private System.Drawing.Icon iconDownEW;
		private System.Drawing.Icon iconDownW;
		private System.Drawing.Icon iconUpW;
		// Required designer variable.
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label lblTunnelRat;
		/// <summary>
		/// Starts at Unknown, and the Status setter never stores Refresh here.
		/// </summary>
		private status stState = status.Unknown;
		private bool bRunState = false;
		private bool bErrorState = false;
		private TRMonitor trm;
		private System.Windows.Forms.MenuItem menuRestart;
		private static string strmsg = "";
		private static bool FirstRun = false;
		/// <summary>
		/// Holds the first TrayForm constructed, whether it came from TRRun or from Instance.
		/// </summary>
		private static TrayForm pinstance;
		/// <summary>
		/// Null whenever no update form is open.
		/// </summary>
		private TRUpdater.TRUpdateForm truf = null;

		public TrayForm()
		{
			PersistentStorage palStore = PersistentStorage.Instance;
			// The log level is set before the first write, so the startup lines are filtered at
			// the configured level.
			SolleTix.Log.sLogLevel = palStore.LoggingLevel;		
			SolleTix.Log.write(SolleTix.logLevel.Info, "TunnelRat " + Application.ProductVersion + " starting");
			SolleTix.Log.write(SolleTix.logLevel.Debug, "Homedir: " + Application.StartupPath);
			SolleTix.Log.write(SolleTix.logLevel.Debug, Thread.CurrentThread.Name +" : " + this.ToString() + " Instantiated");
			// A later TrayForm never replaces the first one, so Instance keeps returning the form
			// that Application.Run is showing.
			if (pinstance == null)
			{
				pinstance = this;
			}
			
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			// Replaces the designer's None border style.
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;

			//
			// Authored Icons - Initial creation over and above what
			//  is done in the Formgenerated code
			//
			iconUp = new System.Drawing.Icon(new System.Drawing.Icon(this.GetType(), "iconUp.ico"), 16, 16);
			iconPlain = new System.Drawing.Icon(new System.Drawing.Icon(this.GetType(), "iconUnknown.ico"), 16, 16);
			iconDown = new System.Drawing.Icon(new System.Drawing.Icon(this.GetType(), "iconDown.ico"),16, 16);
			
			iconPlainE = new System.Drawing.Icon(new System.Drawing.Icon(this.GetType(), "iconUnknownE.ico"), 16, 16);
			iconDownE = new System.Drawing.Icon(new System.Drawing.Icon(this.GetType(), "iconDownE.ico"), 16, 16);
			iconDownEW = new System.Drawing.Icon(new System.Drawing.Icon(this.GetType(), "iconDownEW.ico"), 16, 16);

			iconDownW = new System.Drawing.Icon(new System.Drawing.Icon(this.GetType(), "iconDownW.ico"), 16, 16);
			iconUpW = new System.Drawing.Icon(new System.Drawing.Icon(this.GetType(), "iconUpW.ico"), 16, 16);

			// The designer leaves Icon null, so this draws the first icon. RunState is still false
			// here, so the stopped branch shows iconPlainE with the tip "TunnelRat is stopped".
			this.Status = status.Unknown;

			// This only adds the run entry. When AutoRun is off, an existing entry is left in
			// place.
			if (palStore.AutoRun)
			{
				if (!Reg.IsSetToRun()) {Reg.SetToRun();};  //make sure we are set to run
			}

			TROptions.Instance.AutoConfigureVPN();

			// With no VPN name the settings dialog opens modally, which blocks the constructor
			// until it closes, and the monitor is not started even if StartMonitor is set.
			if ((palStore.VPNname == null) || (palStore.VPNname == string.Empty))
			{
				this.OpenSettings();
			}
			else
			{
				if (palStore.StartMonitor)
				{
					StartMonitor();
				}
			}

			// Runs after StartMonitor so that Stop and Restart are enabled if the monitor is now
			// running.
			this.setMenuStates();

			//
			// CleanUp first late last program update
			//
			TRUpdater.TRUpdater.DeleteFiles();

			TRUpdater.TRUpdater.Instance.CheckForUpdates(false);  //get out of the main thread so auto-update will be non obtrusive
		}

		/// <summary>
		/// Can be called from any thread. Off the UI thread it marshals through Invoke, which
		/// blocks the caller until the UI thread has applied the update. A form whose window is
		/// gone (the poll ending after Exit) has no handle to invoke on.
		/// </summary>
		public void UpdateStatus(status nStatus, bool nBRun, bool nBError)
		{
			if(this.InvokeRequired && this.IsHandleCreated)
			{
				object[] args = new object[]{nStatus, nBRun, nBError};
				this.Invoke(new UpdateUIDelegate(this.UpdateUI), args);
				return;
			}
			this.UpdateUI(nStatus, nBRun, nBError);
		}

		private void UpdateUI(status nStatus, bool nBRun, bool nBError)
		{
			// Both flags must be set before Status, because the Status setter reads them to draw.
			// In the reverse order the icon would reflect the previous flags.
			RunState = nBRun;
			ErrorState = nBError;
			Status = nStatus;
			
		}

		private status Status
		{
			get { return stState; }
			set 
			{ 
				// Refresh keeps the stored status and only redraws with the current flags; for
				// example, when stState is Up and RunState is true, Status = Refresh shows iconUp
				// again.
				if (value != status.Refresh)
				{ 
					stState = value; 
				}
				pUpdateStatus(stState, RunState, ErrorState); 
			}
		}

		private bool RunState
		{
			get { return bRunState; }
			set { bRunState = value; }
		}

		private bool ErrorState
		{
			get { return bErrorState; }
			set { bErrorState = value; }
		}

		/// <summary>
		/// The error check runs last and overrides both branches. For example, with run on, status
		/// Down and error set, the monitoring tip and iconDown are replaced by the VPN name with
		/// ErrorText and iconDownE. When stopped with status Up, the default case gives iconPlainE.
		/// </summary>
		private void pUpdateStatus(status nStatus, bool nBRun, bool nBError)
		{
			if (nBRun)
			{
				// Uses stState rather than nStatus; they are equal when this is called from the
				// Status setter.
				TrayIcon.Tip = "TunnelRat is monitoring " + PersistentStorage.Instance.VPNname + "\nVPN Status: " + stState.ToString() + "  " + strmsg;

				switch (nStatus)
				{
					case status.Up:
						this.TrayIcon.Icon = this.iconUp;
						break;

					case status.Down:
						this.TrayIcon.Icon = this.iconDown;
						break;

					default:
						this.TrayIcon.Icon = this.iconPlain;
						break;
				}
			}
			else
			{
				TrayIcon.Tip = "TunnelRat is stopped";
				switch (nStatus)
				{
					case status.Down:
						this.TrayIcon.Icon = this.iconDownE;
						TrayIcon.Tip = "TunnelRat is stopped";
						break;

					default:
						this.TrayIcon.Icon = this.iconPlainE;
						break;
				}
			}

			if (nBError)
			{
				TrayIcon.Tip = PersistentStorage.Instance.VPNname + ": " + TRMonitor.Instance.ErrorText ;
				this.TrayIcon.Icon = this.iconDownE;
			}

		
			this.Refresh();
		}

		public void wink(bool bwink)
		{
			if(this.InvokeRequired && this.IsHandleCreated)
			{
				object[] args = new object[]{bwink};
				this.Invoke(new pWinkDelegate(this.pWink), args);
				return;
			}
			this.pWink(bwink);
		}

		/// <summary>
		/// Swaps only between Up, Down and DownE and their W frames, so the call has no effect
		/// while a Plain icon is showing. A second wink(true) also does nothing, because the icon
		/// already holds its W frame.
		/// </summary>
		private void pWink(bool bwink)
		{
			if (bwink)
			{
				if (this.TrayIcon.Icon == this.iconUp)
				{
					this.TrayIcon.Icon = this.iconUpW;
				}
				else if (this.TrayIcon.Icon == this.iconDown)
				{
					this.TrayIcon.Icon = this.iconDownW;
				}
				else if (this.TrayIcon.Icon == this.iconDownE)
				{
					this.TrayIcon.Icon = this.iconDownEW;
				}
			}
			else
			{
				if (this.TrayIcon.Icon == this.iconUpW)
				{
					this.TrayIcon.Icon = this.iconUp;
				}
				else if (this.TrayIcon.Icon == this.iconDownW)
				{
					this.TrayIcon.Icon = this.iconDown;
				}
				else if (this.TrayIcon.Icon == this.iconDownEW)
				{
					this.TrayIcon.Icon = this.iconDownE;
				}
			}
		}

		public void ShowBalloonTip(string title, string message, NotifyIconEx.NotifyInfoFlags type, uint timeout)
		{
			if(this.InvokeRequired)
			{
				object[] args = new object[]{title, message, type, timeout};
				this.Invoke(new pShowBalloonTipDelegate(this.pShowBalloonTip), args);
				return;
			}
			this.pShowBalloonTip(title, message, type, timeout);
		}

		private void pShowBalloonTip(string title, string message, NotifyIconEx.NotifyInfoFlags type, uint timeout)
		{
			TrayIcon.ShowBalloon(title, message, type, timeout);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The monitor is stopped before the components are disposed, so it is no longer
			// driving a disposed form.
			if (disposing)
			{
				if (this.trm != null)
				{
					this.trm.TRController(action.Stop);
				}
				if (components != null) 
				{
					components.Dispose();
				}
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
			this.TrayIcon = new JCMLib.NotifyIconEx();
			this.TrayMenu = new System.Windows.Forms.ContextMenu();
			this.menuStart = new System.Windows.Forms.MenuItem();
			this.menuStop = new System.Windows.Forms.MenuItem();
			this.menuRestart = new System.Windows.Forms.MenuItem();
			this.menuSettings = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.lblTunnelRat = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// TrayIcon
			// 
			this.TrayIcon.ContextMenu = this.TrayMenu;
			this.TrayIcon.Icon = null;
			this.TrayIcon.Text = "TunnelRat V0.1";
			this.TrayIcon.Tip = "TunnelRat V0.1";
			this.TrayIcon.Visible = true;
			// 
			// TrayMenu
			// 
			this.TrayMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {this.menuStart,
																					 this.menuStop,
																					 this.menuRestart,
																					 this.menuSettings,
																					 this.menuExit});
			// 
			// menuStart
			// 
			this.menuStart.Index = 0;
			this.menuStart.Text = "Start Monitor";
			this.menuStart.Click += new System.EventHandler(this.menuStart_Click);
			// 
			// menuStop
			// 
			this.menuStop.Index = 1;
			this.menuStop.Text = "Stop Monitor";
			this.menuStop.Click += new System.EventHandler(this.menuStop_Click);
			// 
			// menuRestart
			// 
			this.menuRestart.Index = 2;
			this.menuRestart.Text = "Restart Monitor";
			this.menuRestart.Click += new System.EventHandler(this.menuRestart_Click);
			// 
			// menuSettings
			// 
			this.menuSettings.Index = 3;
			this.menuSettings.Text = "Settings";
			this.menuSettings.Click += new System.EventHandler(this.menuSettings_Click);
			// 
			// menuExit
			// 
			this.menuExit.Index = 4;
			this.menuExit.Text = "Exit";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// lblTunnelRat
			// 
			this.lblTunnelRat.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblTunnelRat.Location = new System.Drawing.Point(0, 24);
			this.lblTunnelRat.Name = "lblTunnelRat";
			this.lblTunnelRat.Size = new System.Drawing.Size(208, 40);
			this.lblTunnelRat.TabIndex = 0;
			this.lblTunnelRat.Text = "TunnelRat";
			this.lblTunnelRat.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// TrayForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(216, 82);
			this.Controls.Add(this.lblTunnelRat);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TrayForm";
			this.Opacity = 0.01;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "TunnelRat";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main(string[] args)
		{

			mode myMode = new mode();
			myMode.i = false;
			myMode.h = false;
			myMode.p = false;
			myMode.d = false;
			myMode.k = false;
			myMode.s = false;
			// With no arguments the tray runs directly on this STA thread.
			if (args.Length == 0)  
			{
				TRRun();
			}
			else
			{
				// Unrecognized arguments are skipped. The flags are applied after the loop in a
				// fixed order: s, d, k, then one of i, p or s.
				for (int i=0; i < args.Length; i++)
				{
					if (args[i] == "-k")
					{
						myMode.k = true;
					}
					else if (args[i] == "-i")
					{
						myMode.i = true;
					}
					else if (args[i] == "-p")
					{
						myMode.p = true;
					}
					else if (args[i] == "-d")
					{
						myMode.d = true;
					}
					else if (args[i] == "-s")
					{
						myMode.s = true;
					}
					else if (args[i].Length > 5 && args[i].Substring(0,5) == "-hint")
					{
						TROptions.Hint = args[i].Substring(6);
						myMode.h = true;
					}
				}
				if (myMode.s)
				{
					TrayForm.FirstRun = true;
				}
				if (myMode.d)
				{
					Reg.SetNoRun();
				}
				// Other processes with this process's name are asked to close and then killed,
				// with a 2-second pause for each. Application.Exit does not end Main, so the -i,
				// -p and -s checks below still run.
				if (myMode.k)
				{
					Process me = Process.GetCurrentProcess();
					string myname = me.ProcessName;
					Process[] AllProcesses = Process.GetProcessesByName(myname);
					for(int i = 0; i < AllProcesses.Length; i++)
					{
						if(AllProcesses[i].Id != me.Id)
						{
							AllProcesses[i].CloseMainWindow(); //bring out the correct app behavior
							// A copy that exits on the close has nothing left to kill.
							try { AllProcesses[i].Kill(); } catch (InvalidOperationException) { }
							Thread.Sleep(2000);
						}
					}
					Application.Exit();
				}

				// -i takes precedence over -p and -s. The thread name TRMain appears in the
				// constructor's log line.
				if (myMode.i)
				{
					Thread TR = new Thread(new ThreadStart(TRRun));
					TR.Name = "TRMain";
					TR.Start();					
				}
				else if (myMode.p)
				{
					// Launches a copy of this executable with -s and then returns, so the copy
					// runs the tray while this process ends.
					Process p = new Process();
					p.StartInfo.FileName = Application.ExecutablePath;
					p.StartInfo.CreateNoWindow = true;
					p.StartInfo.Arguments = "-s";
					p.Start();
				}
				else if (myMode.s)
				{
						TRRun();
				}
			}
		}

		/// <summary>
		/// If any other process has the same name, no form is created and TRRun returns without
		/// running the tray.
		/// </summary>
		static void TRRun()
		{
			Process me = Process.GetCurrentProcess();
			string myname = me.ProcessName;
			Process[] AllProcesses = Process.GetProcessesByName(myname);
			if (AllProcesses.Length > 1) 
			{
				Application.Exit();
			}
			else
			{
				Application.Run(new TrayForm());
			}
		}

		/// <summary>
		/// The balloon is shown and the form repainted before the monitor stops, the updater is
		/// killed and the message loop ends.
		/// </summary>
		private void menuExit_Click(object sender, System.EventArgs e)
		{
			TrayIcon.Tip = "TunnelRat is shutting down";
			TrayIcon.ShowBalloon("", "TunnelRat is shutting down", NotifyIconEx.NotifyInfoFlags.Info, 10000);
			this.Refresh();

			if (this.trm != null)
			{
				this.trm.TRController(action.Stop);
			}

			TRUpdater.TRUpdater.Kill();

			Application.Exit();
		}

		private void menuStart_Click(object sender, System.EventArgs e)
		{
			TRLog.ClearBalloon();
					
			this.StartMonitor();
		}

		public void StartMonitor()
		{
			if(this.InvokeRequired)
			{
				this.Invoke(new StartMonitorDelegate(this.pStartMonitor));
				return;
			}
			this.pStartMonitor();
		}

		private void pStartMonitor()
		{
			// From is set before Start, so the monitor has a form to report to from its first
			// update.
			this.trm = TRMonitor.Instance;
			this.trm.From = this;
			this.trm.TRController(action.Start);
			this.setMenuStates();
		}

		private void menuStop_Click(object sender, System.EventArgs e)
		{
			this.StopMonitor();
		}

		public void StopMonitor()
		{
			if(this.InvokeRequired)
			{
				this.Invoke(new StopMonitorDelegate(this.pStopMonitor));
				return;
			}
			this.pStopMonitor();
		}

		private void pStopMonitor()
		{	
			// Status is reset first, so the tray shows the unknown state even when no monitor was
			// ever started. Menus are only refreshed if a monitor exists.
			this.Status = status.Unknown;
			if (this.trm != null)
			{
				this.trm.TRController(action.Stop);
				this.setMenuStates();
			}
		}

		private void menuSettings_Click(object sender, System.EventArgs e)
		{
			this.OpenSettings();
		}

		private void OpenSettings()
		{
			this.setMenuStates();
			TROptions myTROptions = TROptions.Instance;
			// If the dialog is already showing, it is not reopened and is only brought to the
			// front.
			if (!myTROptions.Visible)
			{
				myTROptions.ShowDialog(this);
				// Abort is the update's shutdown, which waits for the dialog to return.
				if (myTROptions.DialogResult == DialogResult.Abort)
				{
					Application.Exit();
				}
			}
			myTROptions.Activate();
		}

		private void setMenuStates()
		{
			// A null monitor means it was never started in this session.
			if (this.trm == null)
			{
				this.menuStart.Enabled = true;
				this.menuStop.Enabled = false;
				this.menuRestart.Enabled = false;
			}
			else
			{
				if (this.trm.BRun)
				{
					this.menuStart.Enabled = false;
					this.menuStop.Enabled = true;
					this.menuRestart.Enabled = true;
				}
				else
				{
					this.menuStart.Enabled = true;
					this.menuStop.Enabled = false;
					this.menuRestart.Enabled = false;
				}
			}
		}

		private void menuRestart_Click(object sender, System.EventArgs e)
		{
			// Restart runs the same Stop and Start paths as the two menu items, each marshalled if
			// needed.
			this.StopMonitor();
			this.StartMonitor();
		}

		public void ShowUpDateForm()
		{
			if(this.InvokeRequired)
			{
				this.Invoke(new ShowUpdateFormDelegate(this.pShowUpdateForm));
				return;
			}
			this.pShowUpdateForm();
		}

		public void CloseUpDateForm()
		{
			if(this.InvokeRequired)
			{
				this.Invoke(new CloseUpdateFormDelegate(this.pCloseUpdateForm));
				return;
			}
			this.pCloseUpdateForm();
		}

		private void pShowUpdateForm()
		{
			// Each call creates a new update form and replaces the reference to the previous one.
			this.truf = new TRUpdater.TRUpdateForm();
			this.truf.Show();
		}

		private void pCloseUpdateForm()
		{
			// The null check makes repeated closes harmless, and the reset to null lets a later
			// show start again.
			if (this.truf != null)
			{
				this.truf.Close();
				this.truf.Dispose();
				this.truf = null;
			}
		}
		
		public static TrayForm Instance
		{	
			get
			{
				// The lock keeps two threads from both constructing a form; the constructor
				// assigns pinstance itself.
				lock(TFLock)
				{
					if(pinstance == null)
					{
											
						pinstance = new TrayForm();
									
					}
				}
				return pinstance;
			}
		}

		private static readonly Object TFLock = new Object();

		/// <summary>
		/// Holds one flag per recognized switch, named by the switch's letter.
		/// </summary>
		private struct mode
		{
			public bool p;
			public bool d;
			public bool i;
			public bool h;
			public bool k;
			public bool s;
		}

	}

}
