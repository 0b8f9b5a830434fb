using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using SolleTix;

namespace TunnelRat
{
	/// <summary>
	/// Host class is a proxy to determine the Host status.
	///	The class determines the status by calling the native Windows API to 
	///   determine network connected status.
	/// </summary>
	public class Host
	{
		#region Private data

		#region Private constants

		/// <summary>
		/// Sequential layout with Pack=4 makes these fields marshal in declaration order, so
		/// reordering or retyping them changes what the native call sees.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=4, CharSet=CharSet.Auto)]
		public class QOCINFO
		{
			public int dwSize; 
			public int dwFlags; 
			public int dwInSpeed; 
			public int dwOutSpeed;

		}

		#endregion

		#region Private members

		/// <summary>
		/// Ping passes null for lpQOCInfo, so no speed or flag information is requested.
		/// </summary>
		[DllImport( "SENSAPI", CharSet=CharSet.Auto)]
		static private extern bool IsDestinationReachable([In] string lpszDestination, [In, Out] QOCINFO lpQOCInfo);
			
		private string host;
		private int timeout;
		private bool bGotResponse = false;
		static private object RLock = new object();

        PersistentStorage UStor = PersistentStorage.Instance;

		#endregion

		#endregion
		#region Public interface

		/// <summary>
		/// Instantiation.
		/// </summary>
		public Host()
		{
            Log.write(logLevel.Debug, Thread.CurrentThread.Name + " : " + this.ToString() + " Instantiated");
        }

        /// <summary>
        /// Ping with the host host name or IP address
        /// </summary>
        /// <param name="hostIn">Host name or IP address</param>
        /// <param name="timeoutIn">Duration of polling for host after timeout Abort thread</param>
        /// <returns>Host response true-alive false-dead</returns>
        public bool Ping(string hostIn, int timeoutIn)
        {
            host = hostIn;
            timeout = timeoutIn;
            // An empty or null host falls back to the VPN server address, and projection info is
            // fetched only when no address is held yet.
            if (host == "" | host == null)
            {
                if (Ras.Instance.ServerIPAddress == null)
                {
                    Ras.Instance.GetProjectionInfo(UStor.VPNname);
                }
                host = Ras.Instance.ServerIPAddress;
            }

            // The native call runs on its own thread so Ping can give up after the timeout even if
            // the call blocks. The flag is cleared first, so a thread that is aborted before it
            // starts leaves no earlier call's response behind.
            GotResponse = false;
            Thread TRP = new Thread(new ThreadStart(TRPing));
            TRP.Name = Naming.GetUniqueName("TRPing");
            TRP.IsBackground = true;
            TRP.Start();
            // Waits at most timeout milliseconds; Timeout.Infinite (-1) waits without limit, and
            // other negative values throw.
            TRP.Join(timeout);
            if (TRP.IsAlive)
            {
                // The flag was cleared before the call, so an abort during the call leaves
                // GotResponse false.
                TRP.Abort();
            }
            return GotResponse;
        }

        #endregion

        #region private

        /// <summary>
        /// Thread to run a single Ping 
        /// </summary>
        private void TRPing()
        {
            Log.write(logLevel.Debug, "Thread Start");
            GotResponse = false;
            try
            {
                bool bStatus = false;

                bStatus = IsDestinationReachable(host, null);
                if (bStatus)
                {
                    Log.write(logLevel.Debug, host + " is alive");
                    GotResponse = true;
                }
                else
                {
                    Log.write(logLevel.Debug, host + " is not alive");
                    GotResponse = false;
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception e)
            {
                Log.write(logLevel.Error, host + " IsDestinationReachable - Exception: " + e);
                GotResponse = false;
            }
            finally
            {
                Log.write(logLevel.Debug, "Thread Stop");
            }
        }

		/// <summary>
		/// Dress the ping response in a protected block.
		/// </summary>
		private bool GotResponse
		{
			// The flag is written by the worker thread and read by the caller. RLock is static, so
			// all Host instances share one lock.
			get
			{
				lock(RLock)
				{
					return bGotResponse;
				}
			}
			set
			{
				lock(RLock)
				{
					bGotResponse = value;
				}
			}
		}

		#endregion
	}
}
