using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Microsoft.ApplicationBlocks.Updater;

using SolleTix;

namespace TunnelRat
{
	/// <summary>
	/// TRMonitor controls polling the configured vpn for activity
	/// </summary>
	public class TRMonitor
	{
		#region InternetGetConnectedState Parameters
		[DllImport("WININET", CharSet=CharSet.Auto)]   
		private static extern bool InternetGetConnectedState(ref int lpdwFlags, 
			int dwReserved);
		private	const int INTERNET_CONNECTION_MODEM			= 1;
		private	const int INTERNET_CONNECTION_LAN			= 2;
		private	const int INTERNET_CONNECTION_PROXY			= 4;
		private	const int INTERNET_CONNECTION_MODEM_BUSY	= 8;
		private const int INTERNET_CONNECTION_OFFLINE		= 32;
		private	const int INTERNET_CONNECTION_CONFIGURED	= 64;
		private const int INTERNET_RAS_INSTALLED =				16;
		#endregion

		private PersistentStorage UStor = PersistentStorage.Instance;
		private TRLog log = TRLog.TRLogInstance;
		private static readonly Object rThreadLock = new Object();
		/// <summary>
		/// Static, so the static Sleep can read it; it is shared by every TRMonitor instance.
		/// </summary>
		private static bool bRun = true;
		bool bError = false;
		Ras vpn = Ras.Instance;

		Thread rThread = null;

		private TrayForm TFInstance;
		string strErrorText;

		/// <summary>
		/// Creates an instance of the TRMonitor class
		/// </summary>
		/// <param name="fromInstance">TrayForm used to display status</param>
		public TRMonitor(TrayForm fromInstance)
		{
			TFInstance = fromInstance;
		}

		/// <summary>
		/// Creates a singleton instance of the TRMonitor class
		/// </summary>
		public TRMonitor()
		{
		}

		/// <summary>
		/// Singleton instance
		/// </summary>
		private static TRMonitor pinstance = null;  // singleton

		/// <summary>
		/// Singleton instance accessor
		/// </summary>
        private static readonly Object TRMLock = new Object();		// lock structure for this function        
        public static TRMonitor Instance 
		{
			get 
			{ 
				lock(TRMLock) 
				{ 
					if (pinstance == null) 
					{ 
						pinstance = new TRMonitor(); 
					} 
					return pinstance; 
				} 
			} 
		}

		/// <summary>
		/// Get value indicating if instance has been instantiated
		/// </summary>
		public static bool IsCreated
		{
			get
			{
				if (pinstance == null)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Property used to safely set TrayForm reference on runtime.
		/// </summary>
		public TrayForm From
		{
			set
			{
				this.TFInstance = value;
			}
		}

		/// <summary>
		/// Thread safe set/get of BRun property
		/// </summary>
		private static readonly Object BRunLock = new Object();		// lock structure for this function        
		public bool BRun {
			get { lock(BRunLock){return bRun;}
			}
			set 
			{ 
				if (value == true)
				{
					lock(BRunLock){bRun = true;}
					// Runs after the lock is released so the tray update never holds the lock;
					// TFInstance must already be set or this throws.
					TFInstance.UpdateStatus(status.Refresh, BRun, BError);                    
				}
				else
				{
					lock(BRunLock){bRun = false;}
					TFInstance.UpdateStatus(status.Unknown, BRun, BError);	
				}
			}
		}

		/// <summary>
		/// Thread safe set/get of BError property
		/// </summary>
		private static readonly Object BErrorLock = new Object();		// lock structure for this function        
		public bool BError 
		{
			get { lock(BErrorLock){return bError;}
			}
			set 
			{ 
				lock(BErrorLock){bError = value;}
				// no error means no error text either
				if (bError == false)
				{ 
					// Runs outside BErrorLock, so a reader can briefly see bError false with the
					// old text.
					ErrorText = "";
				}
			}
		}

		/// <summary>
		/// Thread safe set/get of ErrorText property
		/// </summary>
		private static readonly Object BErrorTextLock = new Object();		// lock structure for this function        
		public string ErrorText 
		{
			get { lock(BErrorTextLock){return strErrorText;}
			}
			set 
			{ 
				lock(BErrorTextLock){strErrorText = value;}
			}
		}

		/// <summary>
		/// Controls polling threads
		/// </summary>
		/// <param name="aAction">Action to take: Start | Stop</param>
		public void TRController(action aAction)
		{
			switch (aAction)
			{
                case action.Start:
                    {

						if (isVPNConfigured())
						{
							lock (rThreadLock)
							{
								// Only one poll thread exists at a time; a running one is aborted
								// and waited on for up to 10 seconds before it is replaced.
								if (rThread == null)
								{
									rThread = new Thread(new ThreadStart(TRPoll));
									rThread.Name = Naming.GetUniqueName("TRPoll");
									rThread.IsBackground = true;
								}
								else 
								{
									rThread.Abort();
									rThread.Join(10000);
									rThread = null;
									rThread = new Thread(new ThreadStart(TRPoll));
									rThread.Name = Naming.GetUniqueName("TRPoll");
									rThread.IsBackground = true;
								}
							}
						    // Set before Start so the new thread's loop condition is true from its
						    // first check.
						    BRun = true;
                            BError = false;
							rThread.Start();
						}
						else
						{						
							BRun = false;
							BError = true;
							// Marks the link down with the error flag so the tray shows why
							// monitoring did not start.
							TFInstance.UpdateStatus(status.Down, BRun, BError);
							Log.write(logLevel.Error, "VPN not configured");
						}
                    }
	                break;
                case action.Stop:
                    {
						try
						{
							TFInstance.UpdateStatus(status.Unknown, BRun, BError);
                            if (rThread != null)
                            {
								// Clearing the flag ends the poll loop and cuts Sleep short at its
								// next one-second tick; the join then waits up to the configured
								// timeout before aborting.
								BRun = false;
                                if (rThread.IsAlive)
                                {
                                    // The configured timeout is used as milliseconds here.
                                    rThread.Join(UStor.Timeout);
                                }
                                if (rThread.IsAlive)
                                {
                                    rThread.Abort();
                                }
                            }
						}
						catch(Exception e)
						{
							throw new ApplicationException("Attempting to stop: " + e);
						}
				    }
				    break;
			}
		}

		/// <summary>
		/// The root monitor routine.  
		/// </summary>
		/// <remarks>
		///		- Polls vpn for disconnect
		///		- Provides recovery from disconnect
		/// </remarks>
		[STAThread]
		public void TRPoll()
		{
			try
			{
				Log.write(logLevel.Debug, "Thread Start");
				SolleTix.Log.write(SolleTix.logLevel.Info, "TunnelRat Monitor Starting");
				while (BRun)
				{	
					if (BError == false)
					{
						switch (ConnectVPN())
						{
							// ERROR ends the thread; BRun stays true, and the finally block
							// reports the status as unknown.
							case Ras.state.ERROR:
								return;
							case Ras.state.FAILED:
								// FAILED retries at once without the polling sleep, so repeated
								// failures redial back to back.
								continue;
							default:
								break;
						}
                        TrayForm.Instance.wink(true);
                        Log.write(logLevel.Debug, "Poll starting");
						// Up to the configured number of attempts, each waiting the configured timeout;
						// for example 4 attempts of 2000 ms can take about 8 seconds before recovery starts.
						if (IsResponding(Ras.Instance.ServerIPAddress, UStor.Timeout, UStor.Attempts))
						{
							TFInstance.UpdateStatus(status.Up, BRun, BError);
						}
						else
						{ 
							log.ShowBalloon(UStor.VPNname + " Failed to respond - Attempting Recovery");
							Log.write(logLevel.Info, "VPN failed to respond");
							Log.write(logLevel.Info, "Attempting Recovery");
							TFInstance.UpdateStatus(status.Down, BRun, BError);
							// Dropping the link makes the next pass see it down and redial;
							// recovery relies on this.
							vpn.Disconnect(UStor.VPNname);
						}
					}
                    TrayForm.Instance.wink(false);
					// The interval is counted in whole seconds here, unlike the ping timeout.
					Sleep(UStor.PollingInterval);
				} // end while
			}
			catch (ThreadAbortException)
			{
			}
			finally
			{
                TrayForm.Instance.wink(false);
				Log.write(logLevel.Info, "TunnelRat Monitor Stopping");
				TFInstance.UpdateStatus(status.Unknown, BRun, BError);
				Log.write(logLevel.Debug, "Thread Stop");
			}
		}

        /// <summary>
        /// Attempts to ping a given serverip address a given number of times
        /// </summary>
        /// <param name="serverIP">IP address to ping</param>
        /// <param name="timeout">How long to wait before timing out</param>
        /// <param name="tries">How many times to attempt</param>
        /// <returns>True if successful, False on FAIL.</returns>
		bool IsResponding(string serverIP, int timeout, int tries)
		{
            Host host = new Host();
            // Runs tries times, counting from 1 so the log shows attempts 1 through tries; zero or
            // fewer tries returns false without pinging.
            for (int i = 1; i < tries + 1; i++)
            {
                if (host.Ping(serverIP, timeout))
				{
					return true;
				}
				else
				{
					Log.write(logLevel.Warn, "ping attempt " + i + " timeout after " + timeout + " milliseconds"); 
				}
            }
			return false;
		}

		/// <summary>
		/// Sleeps a given number of seconds, unless stopped (Brun = false) first
		/// </summary>
		/// <param name="iSeconds">The delay</param>
		public static void Sleep(int iSeconds) 
		{
			// Sleeps in one-second steps so a stop is noticed within a second; zero or negative
			// seconds returns at once.
			for (int i = iSeconds; i > 0; i--)
			{
				// Reads the static field directly, without the lock used by BRun.
				if (bRun == true)
				{
					Thread.Sleep(1000);
				}
				else
				{
					return;
				}
			}		
		}

		/// <summary>
		/// Checks if origin path is configured for a working internet connection
		/// </summary>
		/// <returns>True if a connection is configured, false otherwise</returns>
		private bool isVPNConfigured()
		{
			int flags = 0;

			bool net = InternetGetConnectedState(ref flags, 0);
			if (net == true)
			{			 
				Log.write(logLevel.Debug, "Internet Configuration Located");
				// Configured only where the connected-state flags say remote access is installed.
				if ((flags & INTERNET_RAS_INSTALLED) > 0)
				{
					return true;
				}
				else
				{
					Log.write(logLevel.Info, "RAS is not installed on local system");
				}
			}
			else
			{
				Log.write(logLevel.Error, "No Internet Connection Configured");
			}
			return false;
		}

		/// <summary>
		/// Attempts to connect to available network
		/// </summary>
		/// <returns>Connection state after the attempt</returns>
		private Ras.state ConnectVPN()
		{
			Ras.state connectresult;
			if(isVPNAlive(UStor.VPNname) == false)
			{ 
				TFInstance.UpdateStatus(status.Down, BRun, BError);
				connectresult = vpn.Connect(UStor.VPNname);
				if (connectresult == Ras.state.ERROR)
				{
					// Both branches keep BRun true so the loop goes on; only ERROR sets the error
					// flag, which stops further connect attempts.
					BRun = true;
					BError = true;
					ErrorText = Ras.LastError;
					TFInstance.UpdateStatus(status.Down, BRun, BError);
				}
				else if (connectresult == Ras.state.FAILED) 
				{
					BRun = true;
					BError = false;
					ErrorText = Ras.LastError;
					TFInstance.UpdateStatus(status.Down, BRun, BError);
				}
				return connectresult;
			}
			else
			{
				// A link already up is reported as connected without redialling.
				return Ras.state.CONNECTED;
			}
		}

		private bool isVPNAlive(string strVPNname)
		{
			if(vpn.Status(strVPNname)== Ras.state.CONNECTED)
			{
				Log.write(logLevel.Debug, "VPN Up");
				return true;
			}
			else 
			{ 
				Log.write(logLevel.Debug, "VPN Down");
				return false;
			}
		}
	}
}
