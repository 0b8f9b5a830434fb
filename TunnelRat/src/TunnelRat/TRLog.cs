using System;
using JCMLib;

using SolleTix;
using static JCMLib.NotifyIconEx;

namespace TunnelRat
{
	/// <summary>
	/// Log inherits from custom logging utility used to log messages through the whole application.<br />
	/// Log writes messages to a configurable log file (log4net).<br />
	/// Log writes messages to a Notification Balloon on the system icon tray (NotifyIcon).
	/// </summary>
	public class TRLog : Log
	{
		/// <summary>
		/// Creates an instance of Log.
		/// </summary>
		public TRLog()
		{
			write(logLevel.Debug, System.Threading.Thread.CurrentThread.Name + " : " + this.ToString() + " Instantiated");
		}

		/// <summary>
		/// Singleton access.
		/// </summary>
		/// <value>Handle to singleton instance.</value>
		public static TRLog TRLogInstance 
		{ 
			get 
			{ 
				lock(TRLogLock) 
				{ 
					if (pinstance == null) 
					{ 
						// Created lazily under the lock so concurrent first callers share one
						// instance.
						pinstance = new TRLog(); 
					} 
					return pinstance; 
				} 
			} 
		}

		/// <summary>
		/// Attempts to display a Windows' NotifyIcon balloon on the system tray.
		/// </summary>
		/// <param name="strMsg">Message to be displayed.</param>
		/// <param name="niflags">Flag values defining icon to be displayed.</param>
		/// <param name="utimeout">Milliseconds that the balloon is displayed.</param>
		/// <remarks>Contains rudimentary logic to prevent repeated 
		/// balloon messages.</remarks>
		public void ShowBalloon(string strMsg, NotifyInfoFlags niflags, uint utimeout)
		{
			if (PersistentStorage.Instance.ShowBalloons == false) return; // punt on balloons if requested.

			// Only an immediate repeat is suppressed; "A", "B", "A" shows all three.
			if (strMsg != strLastMsg) // do not display the same message twice
			{ 
				TrayForm trayform = TrayForm.Instance;
				trayform.ShowBalloonTip("TunnelRat", strMsg, niflags, utimeout);
			}
			// Recorded even when not shown, so a message repeated while balloons were off stays
			// suppressed for its next repeat too.
			strLastMsg = strMsg;
		}

		/// <summary>
		/// Attempts to display a Windows' NotifyIcon balloon on the system tray.
		/// </summary>
		/// <param name="strMsg">Message to be displayed.</param>
		public void ShowBalloon(string strMsg)
		{
			// Default is an info icon shown for 5000 ms, that is 5 seconds.
			ShowBalloon(strMsg, NotifyInfoFlags.Info, 5000u);
		}

		/// <summary>
		/// Clears the in-memory record of last message.  For testing purposes only.
		/// </summary>
		public static void ClearBalloon()
		{
			strLastMsg = string.Empty;
		}
		private static string strLastMsg;
		private static TRLog pinstance = null; // singleton
		private static readonly Object TRLogLock = new Object();		// lock structure for this function
	}
}
