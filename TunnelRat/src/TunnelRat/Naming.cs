using System;
using System.Windows.Forms;

namespace TunnelRat
{

    /// <summary>
    /// Variable name generator.  Gets a unique name from class Naming.
    /// </summary>
    public class Naming
    {
        /// <summary>
        /// Shared by the whole process, and the lock gives concurrent callers distinct numbers. For
        /// example, the first GetUniqueName("TRPing") returns "TRPing1". The uint counter wraps to
        /// 0 after 4294967295.
        /// </summary>
        private static uint iseq = 0;
        static readonly object SEQLOCK = new object();

        public Naming() { }

        #region GetUniqueName
        /// <summary>
        /// Create a unique name.
        /// </summary>
        /// <param name="inStrName">Prefix string.</param>
        /// <returns>A unique string.</returns>
        static public string GetUniqueName(string inStrName)
        {
            string strName;

            lock (SEQLOCK)
            {
                ++iseq;
                strName = inStrName + iseq.ToString();
            }

            return strName;
        }


        #endregion

        #region Properties
        static public string AppName 
        { 
            get 
            {
                string execName = Application.ExecutablePath;
                string appName = execName.Substring(Application.StartupPath.Length);
                // Removes the directory and its separator, then cuts at the first lower-case
                // ".exe", so "\Foo.exe" gives "Foo". A name without lower-case ".exe" makes
                // Substring throw.
                return appName.Substring(1, appName.IndexOf(".exe") - 1);
            } 
        }
        #endregion
    }
}
