/*
 * Wraps the Windows Remote Access Service API in rasapi32.dll to dial, check, hang up and inspect
 * VPN connections by phonebook entry name, and to list active connections, devices and phonebook
 * entries. One lazily created instance keeps a single dial-parameter block that Connect fills with
 * the entry name and credentials from persistent storage before a synchronous RasDial. Connect
 * then confirms the link through Status, stores the PPP IP projection in a static field read by
 * IpAddress and ServerIPAddress, and sorts failures into FAILED or ERROR through IsRecoverable,
 * keeping the error text for LastError. Calls that take an entry name first find the live
 * connection handle by enumerating active connections. Disconnect hangs up and then polls Status
 * until the handle stops being accepted.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using SolleTix;


namespace TunnelRat
{
    /// <summary>
    /// Instance members (Connect, Status, Disconnect, GetProjectionInfo) work on the shared dial
    /// block and stored projection, while the enumeration and entry-test helpers are static and
    /// need no instance. Callers normally reach the instance through the Instance property.
    /// </summary>
    public class Ras
    {
        /// <summary>
        /// RASPPPIP is a class marked [In, Out], so the same managed object goes to the native call
        /// and receives the client and server addresses. pppipSize carries the buffer size in and
        /// may be updated on return.
        /// </summary>
        [DllImport("rasapi32.dll", EntryPoint = "RasGetProjectionInfo", CharSet = CharSet.Unicode)]
        private static extern uint RasGetProjectionInfo(IntPtr hRasConn, RASPROJECTION projection, [In, Out]RASPPPIP pppip, ref uint pppipSize);
        
        /// <summary>
        /// With a null notifier, as Connect passes, RasDial runs synchronously and returns only
        /// once the dial has finished or failed. lphRasConn receives the new connection handle, and
        /// Connect sets it to IntPtr.Zero before the call.
        /// </summary>
        [DllImport("rasapi32.dll", CharSet = CharSet.Auto)]
        private static extern int RasDial(IntPtr dummy, String lpszPhonebook, ref RASDIALPARAMS lpRasDialParams, int dwNotifierType, IntPtr lpvNotifier, ref IntPtr lphRasConn);


        [DllImport("RASAPI32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RasGetConnectStatus(IntPtr hrasconn, ref RASCONNSTATUS lprasconnstatus);
        [DllImport("RASAPI32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RasHangUp(IntPtr hrasconn);
        /// <summary>
        /// Each caller passes a 256-character string of NUL characters as the buffer with a size of
        /// 256. Connect trims NULs from the text before storing it in strLastError.
        /// </summary>
        [DllImport("RASAPI32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RasGetErrorString(uint uErrorValue, [Out, In] string lpszErrorString, int cBufSize);
        /// <summary>
        /// The three enumerators share one pattern: the caller gives an array whose first element's
        /// dwSize names the structure size, lpcb holds the byte size of the whole array, and the
        /// count argument returns how many elements were filled.
        /// </summary>
        [DllImport("RASAPI32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RasEnumConnections([Out, In] RASCONN[] lprasconn, ref int lpcb, ref int lpcConnections); 
        [DllImport("RASAPI32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RasEnumDevices([Out, In] RASDEVINFO[] lpRasDevInfo, ref int lpcb, ref int lpcDevices); 
        [DllImport("RASAPI32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RasEnumEntries( String reserved, String lpszPhonebook, [Out, In] RASENTRYNAME[] lpRasEntryName, ref int lpcb, ref int lpcEntries); 
        /// <summary>
        /// The device-info buffer is passed by ref as a single byte with size 0, so only the
        /// RASENTRY itself is requested.
        /// </summary>
        [DllImport("RASAPI32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RasGetEntryProperties(String lpszPhonebook,String lpszEntry,ref RASENTRY lpRasEntry,ref uint lpdwEntryInfoSize,ref byte lpbDeviceInfo,ref uint lpdwDeviceInfoSize); 
        [DllImport("RASAPI32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RasGetCredentials(String lpszPhonebook,String lpszEntry, ref RASCREDENTIALS lpRasCredentials);


        /// <summary>
        /// The one dial-parameter block reused for every dial. LoadCredentials overwrites the entry
        /// name and credential fields each time, and Connect only touches it inside ConnectLock.
        /// </summary>
        private RASDIALPARAMS par;
        /// <summary>
        /// The last PPP IP projection, shared by all callers because it is static. Connect and
        /// GetProjectionInfo(String) write it, and it is null when no projection has been taken or
        /// the last one failed.
        /// </summary>
        private static RASPPPIP pppip = null;

        /// <summary>
        /// Singleton instance created on first access to Instance, under RASLock.
        /// </summary>
        static Ras pinstance;
        TRLog log = TRLog.TRLogInstance;
        PersistentStorage UStor = PersistentStorage.Instance;

        /// <summary>
        /// Text of the most recent failed dial, as "code - message". Only Connect's failure path
        /// sets it, so it keeps the old text after a later successful dial.
        /// </summary>
        static string strLastError;

        TrayForm tf = TrayForm.Instance;
        /// <summary>
        /// ConnectLock serialises Connect so two dials never share par at once. ServerIPLock guards
        /// the read and write of pppip in GetProjectionInfo(String) and ServerIPAddress. RASLock
        /// guards creation of the singleton.
        /// </summary>
        private static readonly object ConnectLock = new object();
        private static readonly object ServerIPLock = new object();
        private static readonly object RASLock = new object();


        private const int INTERNET_RAS_INSTALLED = 0x10;
        


        /// <summary>
        /// Character counts used as SizeConst for the inline string fields of the marshalled
        /// structures. Most fields add 1 for the terminating NUL, for example RAS_MaxEntryName + 1
        /// gives a 257-character slot.
        /// </summary>
        private const int MAX_PATH = 260;
        private const int RAS_MaxDeviceType = 16;
        private const int RAS_MaxPhoneNumber = 128;
        private const int RAS_MaxIpAddress = 15;
        private const int RAS_MaxIpxAddress = 21;
        private const int RAS_MaxEntryName = 256;
        private const int RAS_MaxDeviceName = 128;
        private const int RAS_MaxCallbackNumber = 128;
        private const int RAS_MaxAreaCode = 10;
        private const int RAS_MaxPadType = 32;
        private const int RAS_MaxX25Address = 200;
        private const int RAS_MaxFacilities = 200;
        private const int RAS_MaxUserData = 200;
        private const int RAS_MaxReplyMessage = 1024;
        private const int RAS_MaxDnsSuffix = 256;

        /// <summary>
        /// Bit flags for the RASENTRY dwfOptions field. Each is a single bit, so several can be
        /// combined with a bitwise OR.
        /// </summary>
        private const int RASEO_UseCountryAndAreaCodes = 0x00000001;
        private const int RASEO_SpecificIpAddr = 0x00000002;
        private const int RASEO_SpecificNameServers = 0x00000004;
        private const int RASEO_IpHeaderCompression = 0x00000008;
        private const int RASEO_RemoteDefaultGateway = 0x00000010;
        private const int RASEO_DisableLcpExtensions = 0x00000020;
        private const int RASEO_TerminalBeforeDial = 0x00000040;
        private const int RASEO_TerminalAfterDial = 0x00000080;
        private const int RASEO_ModemLights = 0x00000100;
        private const int RASEO_SwCompression = 0x00000200;
        private const int RASEO_RequireEncryptedPw = 0x00000400;
        private const int RASEO_RequireMsEncryptedPw = 0x00000800;
        private const int RASEO_RequireDataEncryption = 0x00001000;
        private const int RASEO_NetworkLogon = 0x00002000;
        private const int RASEO_UseLogonCredentials = 0x00004000;
        private const int RASEO_PromoteAlternates = 0x00008000;
        private const int RASEO_SecureLocalFiles = 0x00010000;
        private const int RASEO_RequireEAP = 0x00020000;
        private const int RASEO_RequirePAP = 0x00040000;
        private const int RASEO_RequireSPAP = 0x00080000;
        private const int RASEO_Custom = 0x00100000;
        private const int RASEO_PreviewPhoneNumber = 0x00200000;
        private const int RASEO_SharedPhoneNumbers = 0x00800000;
        private const int RASEO_PreviewUserPw = 0x01000000;
        private const int RASEO_PreviewDomain = 0x02000000;
        private const int RASEO_ShowDialingProgress = 0x04000000;
        private const int RASEO_RequireCHAP = 0x08000000;
        private const int RASEO_RequireMsCHAP = 0x10000000;
        private const int RASEO_RequireMsCHAP2 = 0x20000000;
        private const int RASEO_RequireW95MSCHAP = 0x40000000;

        /// <summary>
        /// Bit flags for the RASENTRY dwfOptions2 field, combined the same way as the RASEO set.
        /// </summary>
        private const int RASEO2_SecureFileAndPrint = 0x00000001;
        private const int RASEO2_SecureClientForMSNet = 0x00000002;
        private const int RASEO2_DontNegotiateMultilink = 0x00000004;
        private const int RASEO2_DontUseRasCredentials = 0x00000008;
        private const int RASEO2_UsePreSharedKey = 0x00000010;
        private const int RASEO2_Internet = 0x00000020;
        private const int RASEO2_DisableNbtOverIP = 0x00000040;
        private const int RASEO2_UseGlobalDeviceSettings = 0x00000080;
        private const int RASEO2_ReconnectIfDropped = 0x00000100;
        private const int RASEO2_SharePhoneNumbers = 0x00000200;

        /// <summary>
        /// Values for the RASENTRY dwType field. isVPNEntry compares dwType against RASET_Vpn,
        /// which is 2.
        /// </summary>
        private const int RASET_Phone = 1;
        private const int RASET_Vpn = 2;
        private const int RASET_Direct = 3;
        private const int RASET_Internet = 4;
        private const int RASET_Broadband = 5;

        /// <summary>
        /// Device type strings as they appear in szDeviceType. Comparisons in this class use C#
        /// string equality, so "vpn" matches only in that exact case.
        /// </summary>
        private const String RASDT_Modem = "modem";
        private const String RASDT_Isdn = "isdn";
        private const String RASDT_X25 = "x25";
        private const String RASDT_Vpn = "vpn";
        private const String RASDT_Pad = "pad";
        private const String RASDT_Generic = "GENERIC";
        private const String RASDT_Serial = "SERIAL";
        private const String RASDT_FrameRelay = "FRAMERELAY";
        private const String RASDT_Atm = "ATM";
        private const String RASDT_Sonet = "SONET";
        private const String RASDT_Irda = "IRDA";
        private const String RASDT_Parallel = "PARALLEL";
        private const String RASDT_PPPoE = "PPPoE";

        /// <summary>
        /// Flags for connection and disconnection notifications, kept with the other RAS constants.
        /// </summary>
        private const int RASCN_Connection = 0x00000001;
        private const int RASCN_Disconnection = 0x00000002;
        private const int RASCN_BandwidthAdded = 0x00000004;
        private const int RASCN_BandwidthRemoved = 0x00000008;

        /// <summary>
        /// Single-bit connection state flags that can be tested with a bitwise AND on a combined
        /// value.
        /// </summary>
        private const int INTERNET_CONNECTION_CONFIGURED = 0x40;
        private const int INTERNET_CONNECTION_LAN = 0x02;
        private const int INTERNET_CONNECTION_MODEM = 0x01;
        private const int INTERNET_CONNECTION_MODEM_BUSY = 0x08;
        private const int INTERNET_CONNECTION_OFFLINE = 0x20;
        private const int INTERNET_CONNECTION_PROXY = 0x04;
        /// <summary>
        /// Status treats this code from RasGetConnectStatus as a handle that no longer refers to a
        /// connection. It returns ERROR without logging, which Disconnect reads as "hung up".
        /// </summary>
        internal const int ERROR_INVALID_HANDLE = 6;

        /// <summary>
        /// Values count up from 0 for the dialling steps, restart at 0x1000 for the paused states
        /// and at 0x2000 for the done states. So RASCS_Interactive equals RASCS_PAUSED (0x1000),
        /// RASCS_Connected equals RASCS_DONE (0x2000 = 8192) and RASCS_Disconnected is 8193.
        /// </summary>
        public enum RASCONNSTATE
        {
            RASCS_PAUSED = 0x1000,
            RASCS_DONE = 0x2000,

            RASCS_OpenPort = 0,
            RASCS_PortOpened,
            RASCS_ConnectDevice,
            RASCS_DeviceConnected,
            RASCS_AllDevicesConnected,
            RASCS_Authenticate,
            RASCS_AuthNotify,
            RASCS_AuthRetry,
            RASCS_AuthCallback,
            RASCS_AuthChangePassword,
            RASCS_AuthProject,
            RASCS_AuthLinkSpeed,
            RASCS_AuthAck,
            RASCS_ReAuthenticate,
            RASCS_Authenticated,
            RASCS_PrepareForCallback,
            RASCS_WaitForModemReset,
            RASCS_WaitForCallback,
            RASCS_Projected,
            RASCS_StartAuthentication,
            RASCS_CallbackComplete,
            RASCS_LogonNetwork,
            RASCS_SubEntryConnected,
            RASCS_SubEntryDisconnected,
            RASCS_Interactive = 0x1000,
            RASCS_RetryAuthentication,
            RASCS_CallbackSetByCaller,
            RASCS_PasswordExpired,
            RASCS_InvokeEapUI,
            RASCS_Connected = 0x2000,
            RASCS_Disconnected
        }

        /// <summary>
        /// Single-bit mask values for RASCREDENTIALS.dwMask that say which credential fields are
        /// requested or valid.
        /// </summary>
        public enum RASCM
        {
            UserName = 0x00000001,
            Password = 0x00000002,
            Domain = 0x00000004,
            DefaultCreds = 0x00000008,
            PreSharedKey = 0x00000010,
            ServerPreSharedKey = 0x00000020,
            DDMPreSharedKey = 0x00000040
        }



        /// <summary>
        /// Runs only through Instance. It prepares par once and loads credentials for the entry
        /// configured in storage, so par already holds credentials before the first Connect.
        /// </summary>
        public Ras()
        {
            SolleTix.Log.write(logLevel.Debug, Thread.CurrentThread.Name + " : " + ToString() + " Instantiated");

            // The native API checks dwSize against the structure it expects, so it must equal the
            // marshalled size of RASDIALPARAMS with its Pack = 4 layout.
            par.dwSize = Marshal.SizeOf(typeof(RASDIALPARAMS));
            par.szEntryName = "";
            par.szPhoneNumber = "";
            par.szCallbackNumber = "";

            // Uses the entry name from storage (UStor.VPNname), which may differ from the name
            // later passed to Connect. Connect reloads credentials for its own entry.
            LoadCredentials(UStor.VPNname);
           
        }

        /// <summary>
        /// Returns the structure with dwSize set to 0 when the lookup fails or throws. Callers test
        /// dwSize rather than the strings to tell success from failure.
        /// </summary>
        public RASCREDENTIALS GetSavedCredentials(String strVPN)
        {
            RASCREDENTIALS Creds = new RASCREDENTIALS();
            Creds.dwSize = (UInt32)Marshal.SizeOf(typeof(RASCREDENTIALS));
            // Requests user name, password and domain together: 1 | 2 | 4 gives a mask of 7.
            Creds.dwMask = (uint)RASCM.UserName | (uint)RASCM.Password | (uint)RASCM.Domain;
            Creds.szDomain = "";
            Creds.szPassword = "";
            Creds.szDomain = "";

            try
            {
                SolleTix.Log.write(logLevel.Debug, "Getting saved credentials for " + strVPN);
                // A null phonebook is passed, so the entry is looked up by name only and the
                // system chooses the phonebook.
                int iRC = RasGetCredentials(null, strVPN, ref Creds);
                // A nonzero return code is turned into the dwSize = 0 marker that LoadCredentials
                // checks.
                if (iRC != (int)RASERROR.SUCCESS)
                    Creds.dwSize = 0;
            }
            catch (Exception ex) { SolleTix.Log.write(logLevel.Error, "Unable to get credentials for " + strVPN + " * " + ex); Creds.dwSize = 0; }

            return Creds;

        }

        /// <summary>
        /// Credential fields are reset to null first, so a value from an earlier call never leaks
        /// into this dial. Saved credentials, those of the entry strVPN, replace all three fields
        /// together; configured ones fill only the fields that are non-empty.
        /// </summary>
        void LoadCredentials(String strVPN)
        {
            par.szEntryName = strVPN;
            par.szUserName = null;
            par.szPassword = null;
            par.szDomain = null;

            // When saved credentials cannot be read, the three fields stay null from the reset
            // above and the dial goes ahead without credentials; only an error is logged.
            if (UStor.UseSavedCredentials)
            {
                RASCREDENTIALS Creds = GetSavedCredentials(strVPN);
                if (Creds.dwSize != 0)
                {
                    par.szUserName = Creds.szUserName;
                    par.szPassword = Creds.szPassword;
                    par.szDomain = Creds.szDomain;
                }
                else
                {
                    SolleTix.Log.write(logLevel.Error, "Unable to get credentials for " + strVPN);
                }
            }
            else
            {
                // Configured values are copied only when non-empty. An empty user name, password
                // or domain leaves that field null.
                if (UStor.VPNUserName != String.Empty) 
                    par.szUserName  = UStor.VPNUserName;
                if (UStor.VPNPassword != String.Empty)
                    par.szPassword = UStor.VPNPassword;
                if (UStor.VPNDomain != String.Empty) 
                    par.szDomain = UStor.VPNDomain;
            }
        }

        /// <summary>
        /// Returns CONNECTED only after RasDial succeeds and Status confirms the RASCS_Connected
        /// state. Otherwise the handle is hung up and FAILED or ERROR is returned. Callers can read
        /// LastError after a failed dial but not after a FAILED status check, since that path does
        /// not set it.
        /// </summary>
        public state Connect(String strVPN)
        {
            // Everything below mutates par, which all callers share, so concurrent Connect calls
            // wait for each other here.
            lock (ConnectLock)
            {
                int iRC;
                state ras_state;
                SolleTix.Log.write(logLevel.Info, "Connecting " + strVPN);

                // LoadCredentials sets the same entry name again, so the name passed to Connect is
                // the one dialled.
                par.szEntryName = strVPN;
                IntPtr RasHandle = IntPtr.Zero;
                IntPtr notifier = IntPtr.Zero;

                // Credentials are reloaded on every dial so that changes in storage take effect.
                LoadCredentials(strVPN);

                // Null phonebook, notifier type -1 and a zero notifier make this a blocking dial.
                // RasHandle starts at IntPtr.Zero and receives the connection handle even when the
                // dial then fails.
                iRC = RasDial(IntPtr.Zero, null, ref par, -1, notifier, ref RasHandle);
                if (iRC != (int)RASERROR.SUCCESS)
                {
                    // A fixed 256-character NUL buffer receives the message text. The NULs are
                    // trimmed before the text is stored, but the untrimmed string goes into the
                    // log and balloon.
                    string strRC = new string('\0', 256);
                    RasGetErrorString((uint)iRC, strRC, 256);


                    SolleTix.Log.write(logLevel.Error,
                        "Failed to connect: " + strVPN +
                        " - Reason:" + iRC +
                        " * " + strRC
                    );

                    log.ShowBalloon(strVPN + " Failed to connect: " + iRC + " - " + strRC);
                    // The handle RasDial returned is hung up before returning. Disconnect can wait
                    // up to 10 seconds for the handle to go away, so a failed Connect may take
                    // that long to return.
                    Disconnect(RasHandle);

                    char[] charToTrim = { '\0' };
                    // Sorts the failure. For example, ERROR_LINE_BUSY is 600 + 76 = 676 and is
                    // listed in IsRecoverable, giving FAILED. ERROR_AUTHENTICATION_FAILURE is 600
                    // + 91 = 691, which is not listed, so it falls to ERROR.
                    if (IsRecoverable(iRC))
                    {
                        strLastError = iRC.ToString() + " - " + strRC.Trim(charToTrim);
                        return state.FAILED;
                    }

                    strLastError = iRC.ToString() + " - " + strRC.Trim(charToTrim);
                    return state.ERROR;
                }

                // Status returns CONNECTED only when RAS reports RASCS_Connected. Any other result
                // means the dial returned success but the link is not up, so the handle is
                // released.
                ras_state = Status(RasHandle);
                if (ras_state != state.CONNECTED)
                {
                    Disconnect(RasHandle);
                    return ras_state;
                }

                SolleTix.Log.write(logLevel.Info, "VPN connected: " + strVPN + " Handle: " + RasHandle);

                log.ShowBalloon(strVPN + " Connected ");

                // Stored in the static pppip so IpAddress and ServerIPAddress return the new
                // addresses. It is null if the projection query returns a nonzero code.
                pppip = GetProjectionInfo(RasHandle);
                return ras_state;
            }
        }

        /// <summary>
        /// Looks up the live handle for strVPN and replaces the stored pppip with a fresh
        /// projection. When no connection has that name, the handle is IntPtr.Zero and the result
        /// depends on what the native call returns for it: a nonzero code gives null.
        /// </summary>
        public RASPPPIP GetProjectionInfo(String strVPN)
        {
            lock (ServerIPLock)
            {
                pppip = GetProjectionInfo(GetRasHandle(strVPN));

                return (pppip);
            }
        }

        /// <summary>
        /// Static and unlocked. It returns null until a projection has been stored, or after a
        /// failed one has replaced it with null.
        /// </summary>
        public static String IpAddress
        {
            get
            {
                if (pppip == null) return null;
                else return pppip.szIpAddress;
            }
        }

        /// <summary>
        /// Reads under the same lock that GetProjectionInfo(String) holds while replacing pppip, so
        /// it sees either the old or the new object.
        /// </summary>
        public String ServerIPAddress
        {
            get
            {
                lock (ServerIPLock)
                {
                    if (pppip == null) return null;
                    else return pppip.szServerIpAddress;
                }
            }
        }

        /// <summary>
        /// Maps one RasGetConnectStatus result to the three-way state. Success with RASCS_Connected
        /// gives CONNECTED, success with any other state gives FAILED, and any failure of the call
        /// itself gives ERROR.
        /// </summary>
        private state Status(IntPtr RasHandle)
        {
            RASCONNSTATUS ConnectionStatus = new RASCONNSTATUS();
            // dwSize must match the marshalled structure before the call, and the strings start
            // empty so the inline buffers marshal at their fixed sizes.
            ConnectionStatus.dwSize = Marshal.SizeOf(typeof (RASCONNSTATUS));
            ConnectionStatus.dwError = 0;
            ConnectionStatus.rasconnstate = 0;
            ConnectionStatus.szDeviceName = "";
            ConnectionStatus.szDeviceType = "";
            ConnectionStatus.szPhoneNumber = "";

            int iRC = RasGetConnectStatus(RasHandle, ref ConnectionStatus);
            switch (iRC)
            {
                case (int)RASERROR.SUCCESS:
                    // valid - return current state

                    switch (ConnectionStatus.rasconnstate)
                    {
                        // RASCS_Connected is 0x2000 (8192). This is the only state that counts as
                        // up.
                        case (int)RASCONNSTATE.RASCS_Connected:
                            SolleTix.Log.write(logLevel.Debug, "Connected to: " + ConnectionStatus.szDeviceName);
                            return state.CONNECTED;

                        // Any other state, including RASCS_Disconnected (8193) or a dial step such
                        // as RASCS_Authenticate (5), means the handle is still known but not
                        // connected.
                        default:
                            SolleTix.Log.write(logLevel.Warn, "Connection Failed - Device name: " + ConnectionStatus.szDeviceName + "RasConState: " + ConnectionStatus.rasconnstate);
                            return state.FAILED;
                        }

                // Handled apart from the default case so that a handle already gone is not logged
                // as a warning. Both cases still reach the ERROR return below.
                case ERROR_INVALID_HANDLE:
                    break;
                default:
                    string strRC = new string('\0', 256);
                    RasGetErrorString((uint)iRC, strRC, 256);
                    SolleTix.Log.write(logLevel.Warn, "RasGetConnectStatus failed for handle: " + RasHandle + " - Reason: " + iRC + " " + strRC);
                    break;

            }
            return state.ERROR;

        }

        /// <summary>
        /// A name with no active connection gives FAILED, not ERROR, because no handle could be
        /// found to query.
        /// </summary>
        public state Status(String strVPNname)
        {
            IntPtr RasHandle = GetRasHandle(strVPNname);
            if (RasHandle == IntPtr.Zero)
                return state.FAILED;
            return Status(RasHandle);
           
        }
  
        /// <summary>
        /// Hangs up, then polls Status every 50 ms for up to 200 tries, about 10 seconds, until the
        /// handle is no longer accepted. Hang-up errors and exceptions are logged but never stop
        /// the polling.
        /// </summary>
        private void Disconnect(IntPtr RasHandle)
        {
            SolleTix.Log.write(logLevel.Info, "Disconnecting " + RasHandle);
            int iRC;

            try
            {
                iRC = RasHangUp(RasHandle);
                if (iRC != (int)RASERROR.SUCCESS)
                {
                    string strRC = new string('\0', 256);
                    RasGetErrorString((uint)iRC, strRC, 256);
                    SolleTix.Log.write(logLevel.Warn, "RasHangUp Failed - Reason: " + strRC);

                }
            }
            catch (Exception ex) { SolleTix.Log.write(logLevel.Error, "RasHangUp Exception: " + ex); }

            int i;
            // Only ERROR ends the wait early. A handle still reporting a non-connected state gives
            // FAILED and keeps the loop running. After 200 tries a warning is logged and the
            // method returns anyway.
            for (i = 0; i < 200; i++)
            {
                if (Status(RasHandle) == state.ERROR)
                {
                    SolleTix.Log.write(logLevel.Info, "Disconnect successful: " + i);
                    return;
                }
                Thread.Sleep(50);
            }

            SolleTix.Log.write(logLevel.Warn, "Disconnect failed: " + (i));
        }

        /// <summary>
        /// Does nothing when no active connection has the name strVPN.
        /// </summary>
        public void Disconnect(String strVPN)
        {
            IntPtr RasHandle = GetRasHandle(strVPN);
            if (RasHandle == IntPtr.Zero)
                return;
            Disconnect(RasHandle);
        }

        /// <summary>
        /// Returns the handle of the first active connection whose entry name equals strVPN
        /// exactly, or IntPtr.Zero when none does. The return code of the enumeration is not
        /// checked; when nConnections stays 0, the loop is skipped and IntPtr.Zero is returned.
        /// </summary>
        private IntPtr GetRasHandle(String strVPN)
        {
            // Room for 256 connections. Only the first element's dwSize is set, because the native
            // call reads the structure size from there. lpCb is that size times 256, the byte
            // length of the whole array.
            RASCONN[] RasCon = new RASCONN[256];    // mac ras allows 256 connections
            RasCon.Initialize();
            RasCon[0].dwSize = Marshal.SizeOf(typeof(RASCONN));
            int lpCb = RasCon[0].dwSize * RasCon.Length;


            int nConnections = 0;
            RasEnumConnections(RasCon, ref lpCb, ref nConnections);
            for (int i = 0; i < nConnections; i++)
            {
                RASCONN RasConnect = RasCon[i];
                // Slots with a zero handle are skipped so they can never match an empty name.
                if (RasConnect.hrasconn == IntPtr.Zero)
                    continue;
                // C# string comparison, so the match is case-sensitive and exact.
                if (RasConnect.szEntryName != strVPN)
                    continue;

                SolleTix.Log.write(logLevel.Debug, "Ras connection located: " + RasConnect.szEntryName + " Handle: " + RasConnect.hrasconn);
                
                return RasConnect.hrasconn;
            }
            SolleTix.Log.write(logLevel.Info, "Ras connection not found: " + strVPN);
            return IntPtr.Zero; // invalid handle 
        }

        
        /// <summary>
        /// Gets all active VPN connections
        /// </summary>
        public static String[] GetVPNList()
        {
            // Uses the same 256-slot buffer and sizing as GetRasHandle. The result has exactly
            // nConnections names, and it is an empty array when nothing is connected or the
            // enumeration fills nothing.
            RASCONN[] RasCon = new RASCONN[256];    // mac ras allows 256 connections
            RasCon.Initialize();
            RasCon[0].dwSize = Marshal.SizeOf(typeof(RASCONN));
            int lpCb = RasCon[0].dwSize * RasCon.Length;


            int nConnections = 0;
            RasEnumConnections(RasCon, ref lpCb, ref nConnections);

            String[] strConnections = new String[nConnections];

            for (int i = 0; i < nConnections; i++)
            {
                RASCONN RasConnect = RasCon[i];
                strConnections[i] = RasConnect.szEntryName;
            }
            return strConnections;
        }

        /// <summary>
        /// Returns the device type of each RAS device, not its name. Two devices of the same type
        /// therefore give the same string twice, and no devices give an empty array.
        /// </summary>
        public static String[] GetVPNDevices()
        {

            int nDevices = 0;
            int lpCb;
            RASDEVINFO[] RasDevInfo = new RASDEVINFO[256];
            RasDevInfo.Initialize();
            // As with connections, only element 0 carries dwSize, and lpCb is the byte length of
            // all 256 slots.
            RasDevInfo[0].dwSize = Marshal.SizeOf(typeof(RASDEVINFO));
            lpCb = RasDevInfo[0].dwSize * RasDevInfo.Length;
            RasEnumDevices(RasDevInfo, ref lpCb, ref nDevices);

            String[] strDevices = new String[nDevices];
            for (int i = 0; i < nDevices; i++)
            {
                RASDEVINFO RasDev = RasDevInfo[i];
                strDevices[i] = RasDev.szDeviceType;
            }

            return strDevices;
        }

        /// <summary>
        /// Both the reserved argument and the phonebook are null. The result holds the entry names
        /// in the order returned, sized by nEntries.
        /// </summary>
        public static String[] GetRasEntries()
        {
            int nEntries = 0;
            int lpCb;

            RASENTRYNAME[] RasEntry = new RASENTRYNAME[256];
            RasEntry.Initialize();
            RasEntry[0].dwSize = Marshal.SizeOf(typeof(RASENTRYNAME));
            lpCb = RasEntry[0].dwSize * RasEntry.Length;

            RasEnumEntries(null, null, RasEntry, ref lpCb, ref nEntries);

            String[] strEntries = new String[nEntries];

            for (int i = 0; i < nEntries; i++)
            {
                RASENTRYNAME entry = RasEntry[i];
                strEntries[i] = entry.szEntryName;
            }
           
            return strEntries;
        }

        /// <summary>
        /// checks specifed entry to determine if it is a VPN entry
        /// </summary>
        public static bool isVPNEntry(String strEntry)
        {
            // lpCb starts as the marshalled RASENTRY size and is passed as the entry buffer size.
            // dwSize also carries it, so both describe the same layout.
            RASENTRY RasEntry = new RASENTRY();
            UInt32 lpCb = (UInt32)Marshal.SizeOf(typeof(RASENTRY));
            RasEntry.dwSize = lpCb;
            // A zero device-info size with a one-byte placeholder asks for no device-specific
            // data.
            UInt32 lpcbDeviceInfo = 0;
            byte lpbDeviceInfo = 0;
            int iRC = -1;


            // Any exception from the native call goes straight to the caller. Only a nonzero
            // return code is turned into false.
            try
            {
                    iRC = RasGetEntryProperties(null,
                    strEntry,
                    ref RasEntry,
                    ref lpCb,
                    ref lpbDeviceInfo,
                    ref lpcbDeviceInfo
                    );
            }
            catch { throw; }

            // An entry counts as VPN when its type is RASET_Vpn (2) or its device type string is
            // exactly "vpn". Either test alone is enough.
            if (iRC == (int)RASERROR.SUCCESS)
                if (RasEntry.dwType == RASET_Vpn || RasEntry.szDeviceType == RASDT_Vpn)
                    return true;
                else
                    return false;
            else
                return false;
        }

        /// <summary>
        /// Reads the entry's properties the same way isVPNEntry does and returns true only when
        /// szLocalPhoneNumber equals strTarget exactly, case included. A failed read returns false.
        /// </summary>
        public static bool isThisVPN(String strEntry, String strTarget)
        {
            RASENTRY RasEntry = new RASENTRY();
            UInt32 lpCb = (UInt32)Marshal.SizeOf(typeof(RASENTRY));
            RasEntry.dwSize = lpCb;
            UInt32 lpcbDeviceInfo = 0;
            byte lpbDeviceInfo = 0;
            int iRC = -1;


            try
            {
                iRC = RasGetEntryProperties(null,
                strEntry,
                ref RasEntry,
                ref lpCb,
                ref lpbDeviceInfo,
                ref lpcbDeviceInfo
                );
            }
            catch { throw; }

            if (iRC == (int)RASERROR.SUCCESS)
                if (RasEntry.szLocalPhoneNumber == strTarget)
                    return true;
                else
                    return false;
            else
                return false;
        }

        /// <summary>
        /// Returns a filled RASPPPIP when the call returns 0 and null for any other code. If the
        /// call throws, iRC keeps its starting 0, so the object is returned with the empty
        /// addresses set below rather than null.
        /// </summary>
        public RASPPPIP GetProjectionInfo(IntPtr RasHandle)
        {

            RASPPPIP ppp = new RASPPPIP();
            ppp.dwError = 0;
            // dwSize and strSize both start at the marshalled size of RASPPPIP; the size is passed
            // by ref and may be changed by the call.
            ppp.dwSize = (uint)Marshal.SizeOf(typeof(RASPPPIP));
            ppp.szIpAddress = "";
            ppp.szServerIpAddress = "";
            uint strSize = ppp.dwSize;

            uint iRC = 0;

            try
            {
                // RASP_PppIp (0x8021) selects the PPP IP projection, which fills the client and
                // server address strings.
                iRC = RasGetProjectionInfo(RasHandle, RASPROJECTION.RASP_PppIp, ppp, ref strSize);
            }
            catch (Exception ex) { SolleTix.Log.write(logLevel.Error, "RasGetProjectInfo Exception: " + ex);
            
            }

            // The addresses are logged before the return code is checked, so after a failure the
            // log can show empty or unchanged values.
            SolleTix.Log.write(logLevel.Debug, "Projection Status for handle: " + RasHandle + " = " + iRC);
            SolleTix.Log.write(logLevel.Info, "Client IP = " + ppp.szIpAddress);
            SolleTix.Log.write(logLevel.Info, "Server IP = " + ppp.szServerIpAddress);

            if (iRC == 0)
                return ppp;
            else
                return null; 

        }




        /// <summary>
        /// A class rather than a struct, so null can stand for "no projection" in pppip and the
        /// native call writes into the instance passed to it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class RASPPPIP
        {
            // Structure size
            public uint dwSize;

            /// <summary>
            /// Error code reported with the projection. It is set to 0 before the call and not
            /// inspected afterwards.
            /// </summary>
            public uint dwError;

            // Client IP address
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxIpAddress + 1)]
            public String szIpAddress;

            // Server IP address
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxIpAddress + 1)]
            public String szServerIpAddress;
        }

        /// <summary>
        /// Returns true for the codes listed and false for every other code. Connect turns true
        /// into FAILED and false into ERROR, so adding a code here changes what callers see for
        /// that dial failure.
        /// </summary>
        private static bool IsRecoverable(int iRC)
        {
            switch (iRC)
            {

            // SUCCESS and PENDING (600) are also listed. Connect only reaches this check after
            // RasDial returned a nonzero code, so SUCCESS never arrives here from Connect.
            case (int)RASERROR.SUCCESS:
            case (int)RASERROR.PENDING:
            case (int)RASERROR.ERROR_PORT_ALREADY_OPEN:
            case (int)RASERROR.ERROR_ROUTE_NOT_AVAILABLE:
            case (int)RASERROR.ERROR_OUT_OF_BUFFERS:
            case (int)RASERROR.ERROR_ASYNC_REQUEST_PENDING:
            case (int)RASERROR.ERROR_ALREADY_DISCONNECTING:
            case (int)RASERROR.ERROR_PORT_DISCONNECTED:
            case (int)RASERROR.ERROR_NO_ENDPOINTS:

            case (int)RASERROR.ERROR_NO_CARRIER:
            case (int)RASERROR.ERROR_NO_ANSWER:
            case (int)RASERROR.ERROR_NO_DIALTONE:

            //
            // Generic network code failure - *usually* 
            // recoverable
            //
            case (int)RASERROR.ERROR_DISCONNECTION:
            case (int)RASERROR.ERROR_REMOTE_DISCONNECTION:
            case (int)RASERROR.ERROR_USER_DISCONNECTION:
            case (int)RASERROR.ERROR_PORT_NOT_AVAILABLE:
            case (int)RASERROR.ERROR_CANNOT_PROJECT_CLIENT:
            case (int)RASERROR.ERROR_UNKNOWN:
            case (int)RASERROR.ERROR_CONNECTION_REJECT:
            case (int)RASERROR.ERROR_CONGESTION:

            //
            // Network protocol code failures that might
            // be temporary
            //
            case (int)RASERROR.ERROR_REQUEST_TIMEOUT:
            case (int)RASERROR.ERROR_SERVER_OUT_OF_RESOURCES:
            case (int)RASERROR.ERROR_NAME_EXISTS_ON_NET:
            case (int)RASERROR.ERROR_SERVER_GENERAL_NET_FAILURE:
            case (int)RASERROR.ERROR_RESTRICTED_LOGON_HOURS:
            case (int)RASERROR.ERROR_SERVER_NOT_RESPONDING:
            case (int)RASERROR.ERROR_FROM_DEVICE:
            case (int)RASERROR.ERROR_UNRECOGNIZED_RESPONSE:
            case (int)RASERROR.ERROR_ALLOCATING_MEMORY:

            //
            // No dial tone and busy are likely to be temporary
            // conditions
            //
            case (int)RASERROR.ERROR_NO_CONNECTION:
            case (int)RASERROR.ERROR_LINE_BUSY:
            case (int)RASERROR.ERROR_VOICE_ANSWER:

            //
            // Then again, our callback number is 
            // likely to be valid.
            //
            case (int)RASERROR.ERROR_TOO_MANY_LINE_ERRORS:

            //
            // We can't get an IP address most
            // likely because we're dialed into
            // a software PBX on a single line.
            //
            case (int)RASERROR.ERROR_NO_IP_ADDRESSES:
            case (int)RASERROR.ERROR_PPP_TIMEOUT:
            case (int)RASERROR.ERROR_PPP_REMOTE_TERMINATED:
            case (int)RASERROR.ERROR_PPP_NO_RESPONSE:
            case (int)RASERROR.ERROR_PPP_INVALID_PACKET:
            case (int)RASERROR.ERROR_PPP_NO_ADDRESS_ASSIGNED:
            case (int)RASERROR.ERROR_INTERACTIVE_MODE:
            case (int)RASERROR.ERROR_DIAL_ALREADY_IN_PROGRESS:

            case (int)RASERROR.ERROR_TEMPFAILURE:
            case (int)RASERROR.ERROR_DONOTDISTURB:
            case (int)RASERROR.ERROR_OAKLEY_TIMED_OUT:
            case (int)RASERROR.ERROR_AUTOMATIC_VPN_FAILED:
                return true;

            //
            // Indicates a non-recoverable error.  Likely to
            // be disconnected if any of these are returned or
            // the wrong password
            //
            default:
                return false;
            }
        }

        /// <summary>
        /// Static, so it reports the last failed dial made through any caller. It stays null until
        /// the first failure.
        /// </summary>
        public static string LastError
        {
            get 
            {
                return strLastError; 
            }
        }

        /// <summary>
        /// Values for the projection argument of RasGetProjectionInfo. Only RASP_PppIp is used
        /// here, and the enum is uint to match that parameter.
        /// </summary>
        public enum RASPROJECTION : uint
        {
            // Return AMB information
            RASP_Amb = 0x00010000,

            // Return PPP NBF information
            RASP_PppNbf = 0x803F,

            // Return PPP IPX information
            RASP_PppIpx = 0x802B,

            // Return PPP IP information
            RASP_PppIp = 0x8021,

            // Return PPP CCP information
            RASP_PppCcp = 0x80FD,

            // Return PPP LCP information
            RASP_PppLcp = 0xC021,

            // Return SLIP information
            RASP_Slip = 0x00020000,
        }

        /// <summary>
        /// Marshalled layout for one active connection. Field order and SizeConst values must match
        /// the native structure, since the dwSize set from Marshal.SizeOf tells the API which
        /// layout the array holds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct RASCONN
        {
            public int dwSize;                          // Size, in bytes, of the RASCONN structure.

            public IntPtr hrasconn;                     // Handle to the RAS connection.

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public String szEntryName;                  // Null-terminated string that specifies the phone-book entry name associated with the RAS connection.

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
            public String szDeviceType;                 // Null-terminated string that specifies the type of RAS-capable device.

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
            public String szDeviceName;                 // Null-terminated string that specifies the name of the RAS-capable device.

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Ras.MAX_PATH)]
            public String szPhonebook;                  // Null-terminated string that specifies the full path and file name of the phonebook file used for the RAS connection.

            public int dwSubEntry;                       // Identifies the multilink subentry.
        }

        /// <summary>
        /// Filled by RasGetConnectStatus. Status reads rasconnstate and the device name;
        /// rasconnstate is a plain int compared with RASCONNSTATE values cast to int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct RASCONNSTATUS
        {
            public int dwSize;                          // Size, in bytes, of this structure.
            public int rasconnstate;                    // State of RAS connection. If the RAS API functions used with this structure fail, the rasconnstate member will be set to RASCS_Disconnected. 
            public int dwError;                         // Error code.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
            public String szDeviceType;                 // Null-terminated string that specifies the type of RAS-capable device.

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
            public String szDeviceName;                 // Null-terminated string that specifies the name of the RAS-capable device.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
            public String szPhoneNumber;                // Null-terminated string that specifies the phone number used for the call. This phone number includes country and area codes if they were specified.
        }

        /// <summary>
        /// Public because GetSavedCredentials returns it. dwSize is also used here as the success
        /// marker: 0 means the lookup failed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct RASCREDENTIALS
        {
            public uint dwSize;
            public uint dwMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public String szUserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public String szPassword;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public String szDomain;

        }

        /// <summary>
        /// Marshalled layout for one RAS device as filled by RasEnumDevices. GetVPNDevices reads
        /// only szDeviceType.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct RASDEVINFO // rasapi.h
        {
            public int dwSize;                          // specifies the size of the structure
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
            public String szDeviceType;                 // specifies the type of a device
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
            public String szDeviceName;                 // specifies the name of device available through RAS
        }

        /// <summary>
        /// Pack = 4 fixes the alignment of the fields. Marshal.SizeOf of this layout goes into
        /// dwSize, so changing Pack or any SizeConst changes the size RasDial receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 4)]
        private struct RASDIALPARAMS
        {
            public int dwSize;                          // specifies size of the structure
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public String szEntryName;                  // specifies an entry name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
            public String szPhoneNumber;                // specifies a phone number   
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxCallbackNumber + 1)]
            public String szCallbackNumber;             // specifies a callback number
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public String szUserName;                   // specifies a username                
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public String szPassword;                   // specifies a password
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public String szDomain;                     // specifies a domain
        }

        /// <summary>
        /// Public so callers can read entry properties. The fields run in native order through to
        /// dwRedialPause; dwSize is set from Marshal.SizeOf of this whole layout, so adding or
        /// removing a field changes the size sent to RasGetEntryProperties.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct RASENTRY
        {
            public UInt32 dwSize;
            public UInt32 dwfOptions;
            public UInt32 dwCountryID;
            public UInt32 dwCountryCode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxAreaCode + 1)]
            public String szAreaCode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
            public String szLocalPhoneNumber;
            public UInt32 dwAlternateOffset;
            /// <summary>
            /// Five private four-byte address fields keep their slots in the layout but are not
            /// exposed.
            /// </summary>
            private RASIPADDR ipaddr;
            private RASIPADDR ipaddrDns;
            private RASIPADDR ipaddrDnsAlt;
            private RASIPADDR ipaddrWins;
            private RASIPADDR ipaddrWinsAlt;
            public UInt32 dwFrameSize;
            public UInt32 dwfNetProtocols;
            public UInt32 dwFramingProtocol;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Ras.MAX_PATH)]
            public String szScript;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Ras.MAX_PATH)]
            public String szAutodialDll;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Ras.MAX_PATH)]
            public String szAutodialFunc;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
            public String szDeviceType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
            public String szDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPadType + 1)]
            public String szX25PadType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxX25Address + 1)]
            public String szX25Address;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxFacilities + 1)]
            public String szX25Facilities;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxUserData + 1)]
            public String szX25UserData;
            public UInt32 dwChannels;
            public UInt32 dwReserved1;
            public UInt32 dwReserved2;
            public UInt32 dwSubEntries;
            public UInt32 dwDialMode;
            public UInt32 dwDialExtraPercent;
            public UInt32 dwDialExtraSampleSeconds;
            public UInt32 dwHangUpExtraPercent;
            public UInt32 dwHangUpExtraSampleSeconds;
            public UInt32 dwIdleDisconnectSeconds;
            public UInt32 dwType;
            public UInt32 dwEncryptionType;
            public UInt32 dwCustomAuthKey;
            public Guid guidId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Ras.MAX_PATH)]
            public String szCustomDialDll;
            public UInt32 dwVpnStrategy;
            public UInt32 dwfOptions2;
            public UInt32 dwfOptions3;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDnsSuffix)]
            public String szDnsSuffix;
            public UInt32 dwTcpWindowSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Ras.MAX_PATH)]
            public String szPrerequisitePbk;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public String szPrerequisiteEntry;
            public UInt32 dwRedialCount;
            public UInt32 dwRedialPause;
        };

        /// <summary>
        /// Marshalled layout for one phonebook entry name. dwFlags and szPhonebookPath sit after
        /// the name, so their presence changes the size the enumeration expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct RASENTRYNAME
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
            public String szEntryName;
            public int dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public String szPhonebookPath;
        }

        /// <summary>
        /// RAS error codes count up from RASBASE (600), so each name equals 600 plus its offset:
        /// ERROR_LINE_BUSY is 676 and ERROR_NO_CARRIER is 679. PENDING shares the value 600 with
        /// RASBASE.
        /// </summary>
        public enum RASERROR : int
        {
            RASBASE = 600,
            SUCCESS = 0,
            PENDING = RASBASE + 0,
            ERROR_INVALID_PORT_HANDLE = RASBASE + 1,
            ERROR_PORT_ALREADY_OPEN = RASBASE + 2,
            ERROR_BUFFER_TOO_SMALL = RASBASE + 3,
            ERROR_WRONG_INFO_SPECIFIED = RASBASE + 4,
            ERROR_CANNOT_SET_PORT_INFO = RASBASE + 5,
            ERROR_PORT_NOT_CONNECTED = RASBASE + 6,
            ERROR_EVENT_INVALID = RASBASE + 7,
            ERROR_DEVICE_DOES_NOT_EXIST = RASBASE + 8,
            ERROR_DEVICETYPE_DOES_NOT_EXIST = RASBASE + 9,
            ERROR_BUFFER_INVALID = RASBASE + 10,
            ERROR_ROUTE_NOT_AVAILABLE = RASBASE + 11,
            ERROR_ROUTE_NOT_ALLOCATED = RASBASE + 12,
            ERROR_INVALID_COMPRESSION_SPECIFIED = RASBASE + 13,
            ERROR_OUT_OF_BUFFERS = RASBASE + 14,
            ERROR_PORT_NOT_FOUND = RASBASE + 15,
            ERROR_ASYNC_REQUEST_PENDING = RASBASE + 16,
            ERROR_ALREADY_DISCONNECTING = RASBASE + 17,
            ERROR_PORT_NOT_OPEN = RASBASE + 18,
            ERROR_PORT_DISCONNECTED = RASBASE + 19,
            ERROR_NO_ENDPOINTS = RASBASE + 20,
            ERROR_CANNOT_OPEN_PHONEBOOK = RASBASE + 21,
            ERROR_CANNOT_LOAD_PHONEBOOK = RASBASE + 22,
            ERROR_CANNOT_FIND_PHONEBOOK_ENTRY = RASBASE + 23,
            ERROR_CANNOT_WRITE_PHONEBOOK = RASBASE + 24,
            ERROR_CORRUPT_PHONEBOOK = RASBASE + 25,
            ERROR_CANNOT_LOAD_STRING = RASBASE + 26,
            ERROR_KEY_NOT_FOUND = RASBASE + 27,
            ERROR_DISCONNECTION = RASBASE + 28,
            ERROR_REMOTE_DISCONNECTION = RASBASE + 29,
            ERROR_HARDWARE_FAILURE = RASBASE + 30,
            ERROR_USER_DISCONNECTION = RASBASE + 31,
            ERROR_INVALID_SIZE = RASBASE + 32,
            ERROR_PORT_NOT_AVAILABLE = RASBASE + 33,
            ERROR_CANNOT_PROJECT_CLIENT = RASBASE + 34,
            ERROR_UNKNOWN = RASBASE + 35,
            ERROR_WRONG_DEVICE_ATTACHED = RASBASE + 36,
            ERROR_BAD_STRING = RASBASE + 37,
            ERROR_REQUEST_TIMEOUT = RASBASE + 38,
            ERROR_CANNOT_GET_LANA = RASBASE + 39,
            ERROR_NETBIOS_ERROR = RASBASE + 40,
            ERROR_SERVER_OUT_OF_RESOURCES = RASBASE + 41,
            ERROR_NAME_EXISTS_ON_NET = RASBASE + 42,
            ERROR_SERVER_GENERAL_NET_FAILURE = RASBASE + 43,
            WARNING_MSG_ALIAS_NOT_ADDED = RASBASE + 44,
            ERROR_AUTH_INTERNAL = RASBASE + 45,
            ERROR_RESTRICTED_LOGON_HOURS = RASBASE + 46,
            ERROR_ACCT_DISABLED = RASBASE + 47,
            ERROR_PASSWD_EXPIRED = RASBASE + 48,
            ERROR_NO_DIALIN_PERMISSION = RASBASE + 49,
            ERROR_SERVER_NOT_RESPONDING = RASBASE + 50,
            ERROR_FROM_DEVICE = RASBASE + 51,
            ERROR_UNRECOGNIZED_RESPONSE = RASBASE + 52,
            ERROR_MACRO_NOT_FOUND = RASBASE + 53,
            ERROR_MACRO_NOT_DEFINED = RASBASE + 54,
            ERROR_MESSAGE_MACRO_NOT_FOUND = RASBASE + 55,
            ERROR_DEFAULTOFF_MACRO_NOT_FOUND = RASBASE + 56,
            ERROR_FILE_COULD_NOT_BE_OPENED = RASBASE + 57,
            ERROR_DEVICENAME_TOO_LONG = RASBASE + 58,
            ERROR_DEVICENAME_NOT_FOUND = RASBASE + 59,
            ERROR_NO_RESPONSES = RASBASE + 60,
            ERROR_NO_COMMAND_FOUND = RASBASE + 61,
            ERROR_WRONG_KEY_SPECIFIED = RASBASE + 62,
            ERROR_UNKNOWN_DEVICE_TYPE = RASBASE + 63,
            ERROR_ALLOCATING_MEMORY = RASBASE + 64,
            ERROR_PORT_NOT_CONFIGURED = RASBASE + 65,
            ERROR_DEVICE_NOT_READY = RASBASE + 66,
            ERROR_READING_INI_FILE = RASBASE + 67,
            ERROR_NO_CONNECTION = RASBASE + 68,
            ERROR_BAD_USAGE_IN_INI_FILE = RASBASE + 69,
            ERROR_READING_SECTIONNAME = RASBASE + 70,
            ERROR_READING_DEVICETYPE = RASBASE + 71,
            ERROR_READING_DEVICENAME = RASBASE + 72,
            ERROR_READING_USAGE = RASBASE + 73,
            ERROR_READING_MAXCONNECTBPS = RASBASE + 74,
            ERROR_READING_MAXCARRIERBPS = RASBASE + 75,
            ERROR_LINE_BUSY = RASBASE + 76,
            ERROR_VOICE_ANSWER = RASBASE + 77,
            ERROR_NO_ANSWER = RASBASE + 78,
            ERROR_NO_CARRIER = RASBASE + 79,
            ERROR_NO_DIALTONE = RASBASE + 80,
            ERROR_IN_COMMAND = RASBASE + 81,
            ERROR_WRITING_SECTIONNAME = RASBASE + 82,
            ERROR_WRITING_DEVICETYPE = RASBASE + 83,
            ERROR_WRITING_DEVICENAME = RASBASE + 84,
            ERROR_WRITING_MAXCONNECTBPS = RASBASE + 85,
            ERROR_WRITING_MAXCARRIERBPS = RASBASE + 86,
            ERROR_WRITING_USAGE = RASBASE + 87,
            ERROR_WRITING_DEFAULTOFF = RASBASE + 88,
            ERROR_READING_DEFAULTOFF = RASBASE + 89,
            ERROR_EMPTY_INI_FILE = RASBASE + 90,
            ERROR_AUTHENTICATION_FAILURE = RASBASE + 91,
            ERROR_PORT_OR_DEVICE = RASBASE + 92,
            ERROR_NOT_BINARY_MACRO = RASBASE + 93,
            ERROR_DCB_NOT_FOUND = RASBASE + 94,
            ERROR_STATE_MACHINES_NOT_STARTED = RASBASE + 95,
            ERROR_STATE_MACHINES_ALREADY_STARTED = RASBASE + 96,
            ERROR_PARTIAL_RESPONSE_LOOPING = RASBASE + 97,
            ERROR_UNKNOWN_RESPONSE_KEY = RASBASE + 98,
            ERROR_RECV_BUF_FULL = RASBASE + 99,
            ERROR_CMD_TOO_LONG = RASBASE + 100,
            ERROR_UNSUPPORTED_BPS = RASBASE + 101,
            ERROR_UNEXPECTED_RESPONSE = RASBASE + 102,
            ERROR_INTERACTIVE_MODE = RASBASE + 103,
            ERROR_BAD_CALLBACK_NUMBER = RASBASE + 104,
            ERROR_INVALID_AUTH_STATE = RASBASE + 105,
            ERROR_WRITING_INITBPS = RASBASE + 106,
            ERROR_X25_DIAGNOSTIC = RASBASE + 107,
            ERROR_ACCT_EXPIRED = RASBASE + 108,
            ERROR_CHANGING_PASSWORD = RASBASE + 109,
            ERROR_OVERRUN = RASBASE + 110,
            ERROR_RASMAN_CANNOT_INITIALIZE = RASBASE + 111,
            ERROR_BIPLEX_PORT_NOT_AVAILABLE = RASBASE + 112,
            ERROR_NO_ACTIVE_ISDN_LINES = RASBASE + 113,
            ERROR_NO_ISDN_CHANNELS_AVAILABLE = RASBASE + 114,
            ERROR_TOO_MANY_LINE_ERRORS = RASBASE + 115,
            ERROR_IP_CONFIGURATION = RASBASE + 116,
            ERROR_NO_IP_ADDRESSES = RASBASE + 117,
            ERROR_PPP_TIMEOUT = RASBASE + 118,
            ERROR_PPP_REMOTE_TERMINATED = RASBASE + 119,
            ERROR_PPP_NO_PROTOCOLS_CONFIGURED = RASBASE + 120,
            ERROR_PPP_NO_RESPONSE = RASBASE + 121,
            ERROR_PPP_INVALID_PACKET = RASBASE + 122,
            ERROR_PHONE_NUMBER_TOO_LONG = RASBASE + 123,
            ERROR_IPXCP_NO_DIALOUT_CONFIGURED = RASBASE + 124,
            ERROR_IPXCP_NO_DIALIN_CONFIGURED = RASBASE + 125,
            ERROR_IPXCP_DIALOUT_ALREADY_ACTIVE = RASBASE + 126,
            ERROR_ACCESSING_TCPCFGDLL = RASBASE + 127,
            ERROR_NO_IP_RAS_ADAPTER = RASBASE + 128,
            ERROR_SLIP_REQUIRES_IP = RASBASE + 129,
            ERROR_PROJECTION_NOT_COMPLETE = RASBASE + 130,
            ERROR_PROTOCOL_NOT_CONFIGURED = RASBASE + 131,
            ERROR_PPP_NOT_CONVERGING = RASBASE + 132,
            ERROR_PPP_CP_REJECTED = RASBASE + 133,
            ERROR_PPP_LCP_TERMINATED = RASBASE + 134,
            ERROR_PPP_REQUIRED_ADDRESS_REJECTED = RASBASE + 135,
            ERROR_PPP_NCP_TERMINATED = RASBASE + 136,
            ERROR_PPP_LOOPBACK_DETECTED = RASBASE + 137,
            ERROR_PPP_NO_ADDRESS_ASSIGNED = RASBASE + 138,
            ERROR_CANNOT_USE_LOGON_CREDENTIALS = RASBASE + 139,
            ERROR_TAPI_CONFIGURATION = RASBASE + 140,
            ERROR_NO_LOCAL_ENCRYPTION = RASBASE + 141,
            ERROR_NO_REMOTE_ENCRYPTION = RASBASE + 142,
            ERROR_REMOTE_REQUIRES_ENCRYPTION = RASBASE + 143,
            ERROR_IPXCP_NET_NUMBER_CONFLICT = RASBASE + 144,
            ERROR_INVALID_SMM = RASBASE + 145,
            ERROR_SMM_UNINITIALIZED = RASBASE + 146,
            ERROR_NO_MAC_FOR_PORT = RASBASE + 147,
            ERROR_SMM_TIMEOUT = RASBASE + 148,
            ERROR_BAD_PHONE_NUMBER = RASBASE + 149,
            ERROR_WRONG_MODULE = RASBASE + 150,
            ERROR_INVALID_CALLBACK_NUMBER = RASBASE + 151,
            ERROR_SCRIPT_SYNTAX = RASBASE + 152,
            ERROR_HANGUP_FAILED = RASBASE + 153,
            ERROR_BUNDLE_NOT_FOUND = RASBASE + 154,
            ERROR_CANNOT_DO_CUSTOMDIAL = RASBASE + 155,
            ERROR_DIAL_ALREADY_IN_PROGRESS = RASBASE + 156,
            ERROR_RASAUTO_CANNOT_INITIALIZE = RASBASE + 157,
            ERROR_CONNECTION_ALREADY_SHARED = RASBASE + 158,
            ERROR_SHARING_CHANGE_FAILED = RASBASE + 159,
            ERROR_SHARING_ROUTER_INSTALL = RASBASE + 160,
            ERROR_SHARE_CONNECTION_FAILED = RASBASE + 161,
            ERROR_SHARING_PRIVATE_INSTALL = RASBASE + 162,
            ERROR_CANNOT_SHARE_CONNECTION = RASBASE + 163,
            ERROR_NO_SMART_CARD_READER = RASBASE + 164,
            ERROR_SHARING_ADDRESS_EXISTS = RASBASE + 165,
            ERROR_NO_CERTIFICATE = RASBASE + 166,
            ERROR_SHARING_MULTIPLE_ADDRESSES = RASBASE + 167,
            ERROR_FAILED_TO_ENCRYPT = RASBASE + 168,
            ERROR_BAD_ADDRESS_SPECIFIED = RASBASE + 169,
            ERROR_CONNECTION_REJECT = RASBASE + 170,
            ERROR_CONGESTION = RASBASE + 171,
            ERROR_INCOMPATIBLE = RASBASE + 172,
            ERROR_NUMBERCHANGED = RASBASE + 173,
            ERROR_TEMPFAILURE = RASBASE + 174,
            ERROR_BLOCKED = RASBASE + 175,
            ERROR_DONOTDISTURB = RASBASE + 176,
            ERROR_OUTOFORDER = RASBASE + 177,
            ERROR_UNABLE_TO_AUTHENTICATE_SERVER = RASBASE + 178,
            ERROR_SMART_CARD_REQUIRED = RASBASE + 179,
            ERROR_INVALID_FUNCTION_FOR_ENTRY = RASBASE + 180,
            ERROR_CERT_FOR_ENCRYPTION_NOT_FOUND = RASBASE + 181,
            ERROR_SHARING_RRAS_CONFLICT = RASBASE + 182,
            ERROR_SHARING_NO_PRIVATE_LAN = RASBASE + 183,
            ERROR_NO_DIFF_USER_AT_LOGON = RASBASE + 184,
            ERROR_NO_REG_CERT_AT_LOGON = RASBASE + 185,
            ERROR_OAKLEY_NO_CERT = RASBASE + 186,
            ERROR_OAKLEY_AUTH_FAIL = RASBASE + 187,
            ERROR_OAKLEY_ATTRIB_FAIL = RASBASE + 188,
            ERROR_OAKLEY_GENERAL_PROCESSING = RASBASE + 189,
            ERROR_OAKLEY_NO_PEER_CERT = RASBASE + 190,
            ERROR_OAKLEY_NO_POLICY = RASBASE + 191,
            ERROR_OAKLEY_TIMED_OUT = RASBASE + 192,
            ERROR_OAKLEY_ERROR = RASBASE + 193,
            ERROR_UNKNOWN_FRAMED_PROTOCOL = RASBASE + 194,
            ERROR_WRONG_TUNNEL_TYPE = RASBASE + 195,
            ERROR_UNKNOWN_SERVICE_TYPE = RASBASE + 196,
            ERROR_CONNECTING_DEVICE_NOT_FOUND = RASBASE + 197,
            ERROR_NO_EAPTLS_CERTIFICATE = RASBASE + 198,
            ERROR_SHARING_HOST_ADDRESS_CONFLICT = RASBASE + 199,
            ERROR_AUTOMATIC_VPN_FAILED = RASBASE + 200,
            ERROR_VALIDATING_SERVER_CERT = RASBASE + 201,
            ERROR_READING_SCARD = RASBASE + 202,
            ERROR_INVALID_PEAP_COOKIE_CONFIG = RASBASE + 203,
            ERROR_INVALID_PEAP_COOKIE_USER = RASBASE + 204,
            ERROR_INVALID_MSCHAPV2_CONFIG = RASBASE + 205,
            /// <summary>
            /// Equals the last code, 805, so it is an alias of ERROR_INVALID_MSCHAPV2_CONFIG rather
            /// than a new value.
            /// </summary>
            RASBASEEND = RASBASE + 205
        }

        /// <summary>
        /// Four single-byte fields in sequence, giving a four-byte structure used for the address
        /// slots inside RASENTRY.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RASIPADDR
        {
            public byte a;
            public byte b;
            public byte c;
            public byte d;
        }

        /// <summary>
        /// Lazily creates the single instance under RASLock, so concurrent first calls still build
        /// only one. The constructor's credential loading runs inside this lock on first access.
        /// </summary>
        public static Ras Instance
        {
            get
            {
                lock (RASLock)
                {
                    if (pinstance == null)
                        pinstance = new Ras();

                    return pinstance;
                }
            }
        }
        /// <summary>
        /// Result of Connect and Status. CONNECTED means the link is up. FAILED covers a
        /// recoverable dial error, a handle that is known but not connected, or no connection with
        /// the given name. ERROR covers a non-recoverable dial error or a status query that failed,
        /// including a handle that no longer exists.
        /// </summary>
        public enum state
        {
            CONNECTED = 0,
            FAILED = 1,
            ERROR = 2
        }

    }
}
