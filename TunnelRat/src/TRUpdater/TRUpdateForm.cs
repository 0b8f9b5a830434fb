using System;
using TunnelRat;

namespace TRUpdater
{
	/// <summary>
	/// Dialog showing the progress of an update.
	/// </summary>
	public class TRUpdateForm : System.Windows.Forms.Form
	{
		#region Declarations
		private System.Windows.Forms.Label lblMessage;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		/// <summary>
		/// Holds the most recently constructed form, which Instance returns.
		/// </summary>
		private static TRUpdateForm instance;
		private TunnelRat.TRProgressBar pbarProgress;

		private delegate void UpdateUIDelegate(int iProgress, string strMessage, bool bshowOK, bool bshowCancel);

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		#endregion

		#region ContructorDestructor
		/// <summary>
		/// CONSTRUCTOR
		/// </summary>
		public TRUpdateForm()
		{
			this.TopLevel = true; // avoid the need for calling parent form Activate() to bring this form on top

			InitializeComponent();
			pbarProgress.TextColor = System.Drawing.Color.Black;
			pbarProgress.BarColor = System.Drawing.Color.Maroon;
			pbarProgress.BackColor = System.Drawing.Color.LightYellow;

			instance = this; 
		}

		/// <summary>
		/// DESTRUCTOR: Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(TRUpdateForm));
			this.lblMessage = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.pbarProgress = new TunnelRat.TRProgressBar();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblMessage
			// 
			this.lblMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.25F, 
				System.Drawing.FontStyle.Bold, 
				System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblMessage.Location = new System.Drawing.Point(24, 16);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Text = "TunnelRat Update in Progress, please wait...";
			this.lblMessage.Size = new System.Drawing.Size(360, 23);
			this.lblMessage.TabIndex = 0;

			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(160, 88);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// pbarProgress
			// 
			this.pbarProgress.BackColor = System.Drawing.SystemColors.Window;
			this.pbarProgress.BarColor = System.Drawing.Color.Blue;
			this.pbarProgress.ForeColor = System.Drawing.SystemColors.HotTrack;
			this.pbarProgress.Location = new System.Drawing.Point(24, 48);
			this.pbarProgress.Max = 100;
			this.pbarProgress.Min = 0;
			this.pbarProgress.Name = "pbarProgress";
			this.pbarProgress.Size = new System.Drawing.Size(360, 24);
			this.pbarProgress.TabIndex = 5;
			this.pbarProgress.TextColor = System.Drawing.Color.Red;
			this.pbarProgress.Value = 0;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(160, 88);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 6;
			this.btnOK.Text = "OK";
			this.btnOK.Visible = false;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// TRUpdateForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CausesValidation = false;
			this.ClientSize = new System.Drawing.Size(410, 132);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.pbarProgress);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.lblMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TRUpdateForm";
			this.ShowInTaskbar = false;
			this.Text = "TunnelRat Updater";
			this.TopMost = true;
			this.ResumeLayout(false);

		}
		#endregion

		#region Event Handlers

		/// <summary>
		/// shutdown TunnelRat so that it can be updated
		/// </summary>
		private void TRShutdown()
		{
			// Order matters: warn the user, stop the updater, stop the monitor only if it exists
			// and is running, then end the message loop.
			TrayForm.Instance.ShowBalloonTip("TRUpdater", "TunnelRat is shutting down for update", JCMLib.NotifyIconEx.NotifyInfoFlags.Info, 10000);
			TRUpdater.Kill();
			if (TRMonitor.IsCreated && TRMonitor.Instance.BRun)
				TrayForm.Instance.StopMonitor(); //If the monitor is running need to close it down
			// Under Mono an Exit inside the Settings dialog's modal loop ends only that loop, so an
			// open dialog is closed with Abort and the tray exits once the dialog has returned.
			if (TROptions.Instance.Modal)
			{
				TROptions.Instance.DialogResult = System.Windows.Forms.DialogResult.Abort;
				return;
			}
			System.Windows.Forms.Application.Exit();
		}
		/// <summary>
		/// handle a click on the btnOK
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			this.btnOK.Enabled = false;
			// Called directly because a click handler already runs on the UI thread; at 100 this
			// blocks for three seconds before the shutdown starts.
			pUpdateUI(100, "Please wait while TunnelRat restarts..", true, false);
			TRShutdown();
		}

		/// <summary>
		/// Handler for the Cancel button hit
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// Disabling the whole form stops further clicks while the updater is killed.
			this.Enabled = false;
			TRUpdater.Kill();
			this.Close();
		}
		#endregion

		#region Methods

		/// <summary>
		/// Updates UI in thread safe manner
		/// </summary>
		/// <param name="iProgress">Progress value upto 100. Indicates progess bar status</param>
		/// <param name="strMessage">Message label to be displayed, pass in null, if no change required</param>
		/// <param name="bshowOK">whether the OK button is shown</param>
		/// <param name="bshowCancel">whether the Cancel button is shown</param>
		public void UpdateUI(int iProgress, string strMessage, bool bshowOK, bool bshowCancel)
		{
			// If this code is being called from a thread other than the UI's main thread
			// invoke itself to marshall the call over to the UI's thread
			if(InvokeRequired) {
				object[] Parameters = new object[] { iProgress, strMessage, bshowOK, bshowCancel };
				// Invoke is synchronous, so the calling thread waits until the UI has been
				// updated, including the three-second pause at 100.
				Invoke(new UpdateUIDelegate(pUpdateUI), Parameters);
				return;
			}
			else {
				this.pUpdateUI(iProgress, strMessage, bshowOK, bshowCancel);
			}
		}

		/// <summary>
		/// Updates UI. Do Not directly call it. Call UpdateUI moethod which calls this in thread safe Invoke
		/// </summary>
		/// <param name="iProgress">Progress value upto 100. Indicates progess bar status</param>
		/// <param name="strMessage">Message label to be displayed, pass in null, if no change required</param>
		/// <param name="bshowOK">whether the OK button is shown</param>
		/// <param name="bshowCancel">whether the Cancel button is shown</param>
		private void pUpdateUI(int iProgress, string strMessage, bool bshowOK, bool bshowCancel)
		{
			// A negative value leaves the bar as it is; a value above the bar's Max throws.
			if (iProgress >= 0)
				this.pbarProgress.Value  = iProgress;
			// The text stays white afterwards because nothing here sets it back.
			if (iProgress > 50)
				this.pbarProgress.TextColor = System.Drawing.Color.White;
			if(strMessage != null)
				this.lblMessage.Text     = strMessage;

			// Both buttons sit at the same position, so showing both puts one on top of the other.
			this.btnOK.Visible       = bshowOK;
			this.btnCancel.Visible   = bshowCancel;
			if (iProgress == 100) {
				System.Threading.Thread.Sleep(3000);   //fixed so that user can at least read the mesage
				this.BringToFront();                       //brings the form to front irrespective to whether it has focus or not. 
				this.TopLevel = true;
			}

			// Repaints now rather than waiting for the next message.
			Update();
		}

		#endregion

		#region Properties
		/// <summary>
		/// Returns an singleton instance of the TRUpdateForm
		/// Note: this will only be available after the TRUpdateForm has been instanciated
		/// </summary>
		public static TRUpdateForm Instance
		{
			get
			{
				// Throws until a form has been constructed.
				if(instance == null)
					throw (new ApplicationException("TRUpdateForm does not exist"));
				return (instance);
			}
		}

		#endregion

	}
}
