/*
 * Holds thirteen option values as public fields of a struct, so assigning or passing a UserOptions
 * copies every field, and a change made to one copy leaves the others as they were.
 */
namespace TunnelRat
{
    /// <summary>
    ///  Structure to hold User Options
    ///  
    ///  User options for TunnelRat.  This structure holds state for a session only.  It is used
    ///  in the Register/Options screen.  
    /// </summary>
    public struct UserOptions
    {
        public string strVPNname;
        /// <summary>
        /// Neither the interval nor the timeout is checked here, so any int is stored as given,
        /// zero or negative included.
        /// </summary>
        public int iPollingInterval;
        public int iTimeout;
        public string strVPNUserName;
        public string strVPNPassword;
        public string strVPNDomain;
        public string strLoggingLevel;
        public bool bUseSavedCredentials;
        public bool bShowBalloons;
        public bool bAutoRun;
        public  string strHint;
        public bool bStartMonitor;
        public int iAttempts;

        /// <summary>
        /// Assigns each parameter to the field in the same position. A struct constructor has to
        /// set every field before it returns, so a new field also needs a parameter and an
        /// assignment here.
        /// </summary>
        public UserOptions( string instrVPNname, int iniPollingInterval, int iniTimeout,
                            string instrVPNUserName, string instrVPNPassword, string instrVPNDomain,
                            string instrLoggingLevel, bool inbUseSavedCredentials, bool inbShowBalloons,
                            bool inbAutoRun, string instrHint, bool inbStartMonitor, int iniAttempts )
        {
            this.strVPNname = instrVPNname;
            this.iPollingInterval = iniPollingInterval;
            this.iTimeout = iniTimeout;
            this.strVPNUserName = instrVPNUserName;
            this.strVPNPassword = instrVPNPassword;
            this.strVPNDomain = instrVPNDomain;
            this.strLoggingLevel = instrLoggingLevel;
            this.bUseSavedCredentials = inbUseSavedCredentials;
            this.bShowBalloons = inbShowBalloons;
            this.bAutoRun = inbAutoRun;
            this.strHint = instrHint;
            this.bStartMonitor = inbStartMonitor;
            this.iAttempts = iniAttempts;
        }
    }
}
