using System;
using Microsoft.ApplicationBlocks.Updater;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace TRUpdater
{
    /// <summary>
    /// Summary for TRUpdater
    ///
    /// This class is designed to implement a singleton of the MS Update Block to be used in
    /// conjuction with the TunnelRat.exe application
    /// </summary>
    public class TRUpdater
    {
        /// <summary>
        /// Defines a event handler for when the system detects no version of TR is available
        /// </summary>
        public delegate void NoUpdatesFoundHandler();
        /// <summary>
        /// Event that is fired whenever TR is kicked off to no apply any updates
        /// </summary>
        public event NoUpdatesFoundHandler NoUpdatesFound
        {
            // The synchronized accessors lock on this instance while a handler is added or
            // removed.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { noUpdatesFound += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { noUpdatesFound -= value; }
        }
        /// <summary>
        /// CheckForUpdates and TRUpdater_NoUpdatesFound change this field through the event
        /// accessors, so a change on one thread is not lost to one on another.
        /// </summary>
        NoUpdatesFoundHandler noUpdatesFound;
        private static TRUpdater instance = null;
        Thread launcherThread = null;
        int manifestDownloaded = 0;
        /// <summary>
        /// Held by the thread that is running a check, from its first step to the end of its
        /// finally block.
        /// </summary>
        System.Threading.Mutex mut = new System.Threading.Mutex();
        /// <summary>
        /// Constructor - override to disallow instantiation
        /// </summary>
        TRUpdater()
        {

        }

        /// <summary>
        /// Takes the current version of the product and determines if it falls within the supplied updater version basically
        /// comparing it to see if it is a match for an available update
        /// </summary>
        bool isCurrentVersion(String strDesc)
        {
            String strAvailableVersion = null;
            String strCurrentVersion = null;
            strAvailableVersion = strDesc.Substring(0, (strDesc.LastIndexOf(".")));
            strCurrentVersion = System.Windows.Forms.Application.ProductVersion.Substring(0, (System.Windows.Forms.Application.ProductVersion.LastIndexOf(".")));
            // Ordinal string equality, so "2.1" and "2.01" count as different versions.
            return strAvailableVersion == strCurrentVersion;
        }

        void CheckAndUpdate()
        {
            // The zero timeout returns at once, so a second check started while one runs just logs
            // and exits.
            bool self_status = mut.WaitOne(0, true);
            if(self_status == false)
            {
                SolleTix.Log.write(SolleTix.logLevel.Debug, "Already checking for updates ");
                return;
            }
            ApplicationUpdaterManager updater = null;
            bool bUpdateAvailable = false;
            try
            {
                //The DescriptionURL must match with the Updater.xml file for the update server
                String strVersion = System.Windows.Forms.Application.ProductVersion;
                SolleTix.Log.write(SolleTix.logLevel.Debug, "Checking for updates ");
                String strStartUp = System.Windows.Forms.Application.StartupPath;
                // Relative paths, such as the names in DeleteFiles, resolve against the current
                // directory, so it is pinned to the startup folder.
                Directory.SetCurrentDirectory(strStartUp);
                SolleTix.Log.write(SolleTix.logLevel.Debug, "Working Dir: " + Directory.GetCurrentDirectory());
                updater = ApplicationUpdaterManager.GetUpdater();
                updater.DownloadStarted += new DownloadStartedEventHandler(updater_DownloadStarted);
                updater.DownloadProgress += new DownloadProgressEventHandler(updater_DownloadProgress);
                updater.DownloadCompleted += new DownloadCompletedEventHandler(updater_DownloadCompleted);
                updater.DownloadError += new DownloadErrorEventHandler(updater_DownloadError);
                updater.ActivationInitializing += new ActivationInitializingEventHandler(updater_ActivationInitializing);
                updater.ActivationStarted += new ActivationStartedEventHandler(updater_ActivationStarted);
                updater.ActivationInitializationAborted += new ActivationInitializationAbortedEventHandler(updater_ActivationInitializationAborted);
                updater.ActivationError += new ActivationErrorEventHandler(updater_ActivationError);
                updater.ActivationCompleted += new ActivationCompletedEventHandler(updater_ActivationCompleted);
                //Find out if there is an update for this application
                Microsoft.ApplicationBlocks.Updater.Manifest[] mans = null;
                // A null result makes the Length read below throw, and the general catch logs it.
                mans = updater.CheckForUpdates();

                //If so find out which version we have and apply the update, else just close down
                SolleTix.Log.write(SolleTix.logLevel.Debug, "Manifests = " + mans.Length.ToString());
                if (mans.Length > 0)
                {
                        foreach (Manifest man in mans)
                        {
                            // Only manifests whose version prefix differs from the running one are
                            // marked to apply.
                            if (!isCurrentVersion(man.Description))
                            {
                                man.Apply = true;
                                bUpdateAvailable = true;
                            }
                        }
                    

                        if (bUpdateAvailable)
                        {
                            if (MessageBox.Show("Update for TunnelRat is available, do you want to apply the update?", "TunnelRat Update", MessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                //Show the Form
                                TunnelRat.TrayForm.Instance.ShowUpDateForm();
                                SolleTix.Log.write(SolleTix.logLevel.Debug, "Starting Download");
                                // With no time limit, this call can wait on the download
                                // indefinitely; Kill aborts it.
                                updater.Download(mans, TimeSpan.MaxValue);
                                SolleTix.Log.write(SolleTix.logLevel.Debug, "Starting Activation");
                                updater.Activate(mans);
                                // Resets the count kept by updater_DownloadCompleted for the next
                                // run.
                                manifestDownloaded = 0;
                            }
                            else
                            {
                                // Declining leaves bUpdateAvailable true, so the finally block
                                // does not re-enable the button or raise NoUpdatesFound; that
                                // happens here instead.
                                TunnelRat.TROptions.CFUButtonStatus(true);
                            }

                        }
                        else
                        {
                            SolleTix.Log.write(SolleTix.logLevel.Debug, "No updates are needed");
                        }
                    
                }


            }
            catch (ThreadAbortException)
            {

            }
            catch (Exception e)
            {
                SolleTix.Log.write(SolleTix.logLevel.Error, e.Message);
            }
            finally
            {
                // Runs after success, error, or an abort from Kill. Each handler removed here
                // matches one added above, and delegates compare by target and method.
                if (updater != null)
                {
                    updater.DownloadStarted -= new DownloadStartedEventHandler(updater_DownloadStarted);
                    updater.DownloadProgress -= new DownloadProgressEventHandler(updater_DownloadProgress);
                    updater.DownloadCompleted -= new DownloadCompletedEventHandler(updater_DownloadCompleted);
                    updater.DownloadError -= new DownloadErrorEventHandler(updater_DownloadError);
                    updater.ActivationInitializing -= new ActivationInitializingEventHandler(updater_ActivationInitializing);
                    updater.ActivationStarted -= new ActivationStartedEventHandler(updater_ActivationStarted);
                    updater.ActivationInitializationAborted -= new ActivationInitializationAbortedEventHandler(updater_ActivationInitializationAborted);
                    updater.ActivationError -= new ActivationErrorEventHandler(updater_ActivationError);
                    updater.ActivationCompleted -= new ActivationCompletedEventHandler(updater_ActivationCompleted);
                }
                // Also true when the check throws before any manifest is marked, so an error
                // re-enables the button and raises NoUpdatesFound too.
                if (!bUpdateAvailable)
                {
                    TunnelRat.TROptions.CFUButtonStatus(true);
                    SolleTix.Log.write(SolleTix.logLevel.Debug, "No updates to apply");
                    // Handlers run on this thread, so a message box shown by one holds the mutex
                    // until it is closed.
                    if (noUpdatesFound != null)
                        noUpdatesFound();
                }
                SolleTix.Log.write(SolleTix.logLevel.Debug, "Updater ending");
                // Keeps the mutex held 3 seconds longer, so a new check cannot begin right away.
                System.Threading.Thread.Sleep(3000);
                // Must be released on the same thread that acquired it at the top of this method.
                mut.ReleaseMutex();
            }
        }

        private void updater_DownloadStarted(object sender, Microsoft.ApplicationBlocks.Updater.DownloadStartedEventArgs e)
        {
            SolleTix.Log.write(SolleTix.logLevel.Info, "DownloadStarted for manifest: " + e.Manifest.ManifestId);
        }


        private void updater_DownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            // Whole percent by integer division: 300 of 1200 bytes gives 25.
            TRUpdateForm.Instance.UpdateUI((int)((e.BytesTransferred * 100) / e.BytesTotal), null, false, true);
        }

        private void updater_DownloadCompleted(object sender, ManifestEventArgs e)
        {
            SolleTix.Log.write(SolleTix.logLevel.Info, "DownloadCompleted for manifest: " + e.Manifest.ManifestId);
            
            manifestDownloaded++;
        }

        private void updater_DownloadError(object sender, ManifestErrorEventArgs e)
        {
            SolleTix.Log.write(SolleTix.logLevel.Error, "DownloadError for manifest: " + e.Manifest.ManifestId + "\n" + e.Exception.Message);
        }

        private void updater_ActivationInitializing(object sender, ManifestEventArgs e)
        {
            SolleTix.Log.write(SolleTix.logLevel.Debug, "ActivationInitializing for manifest: " + e.Manifest.ManifestId);
        }

        private void updater_ActivationStarted(object sender, ManifestEventArgs e)
        {
            SolleTix.Log.write(SolleTix.logLevel.Debug, "ActivationStarted for manifest: " + e.Manifest.ManifestId);
        }

        private void updater_ActivationInitializationAborted(object sender, ManifestEventArgs e)
        {
            // An aborted activation start is shown as finished, at 100 percent, with a restart
            // prompt.
            TRUpdateForm.Instance.UpdateUI(100, "Update complete, Press OK to restart TunnelRat", true, false);
        }

        private void updater_ActivationError(object sender, ManifestErrorEventArgs e)
        {
            SolleTix.Log.write(SolleTix.logLevel.Error, "ActivationError for manifest: " + e.Manifest.ManifestId + "\n" + e.Exception.Message);
        }

        private void updater_ActivationCompleted(object sender, ActivationCompleteEventArgs e)
        {
            SolleTix.Log.write(SolleTix.logLevel.Info, "ActivationCompleted for manifest: " + e.Manifest.ManifestId);
        }

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static TRUpdater Instance
        {
            get
            {
                if (instance == null)
                    instance = new TRUpdater();
                return instance;
            }
        }
        /// <summary>
        /// Call to see if TR update is avaiable, invokeing this event will contact the
        /// Web server configured in the Updater.xml and install if ncessary
        /// </summary>
        /// <param name="notifyNoUpdates">Whether the updater form will notify the user if no updates are found</param>
        public void CheckForUpdates(bool notifyNoUpdates)
        {
            // A copy left attached by an earlier call is removed first, so one notice comes
            // however many checks asked for it.
            if (notifyNoUpdates)
            {
                NoUpdatesFound -= new NoUpdatesFoundHandler(TRUpdater_NoUpdatesFound);
                NoUpdatesFound += new NoUpdatesFoundHandler(TRUpdater_NoUpdatesFound);
            }
            ThreadStart ts = new ThreadStart(CheckAndUpdate);
            // Overwrites the previous reference, so Kill can abort only the most recently started
            // check.
            launcherThread = new Thread(ts);
            launcherThread.Name = TunnelRat.Naming.GetUniqueName("Updater");
            launcherThread.Start();
        }

        private void TRUpdater_NoUpdatesFound()
        {
            // Removed before the box is shown, so the notice comes once per subscription.
            NoUpdatesFound -= new NoUpdatesFoundHandler(TRUpdater_NoUpdatesFound);
            MessageBox.Show("No Updates Found", "TunnelRat Updater");
        }
        /// <summary>
        /// Called to kill all updater activity - this is a static function because in the event of not updates the singleton is lost and can not be accessed
        /// </summary>
        public static void Kill()
        {
            if (instance != null && instance.launcherThread != null)
            {
                // Raises ThreadAbortException in CheckAndUpdate; its finally block still runs and
                // releases the mutex.
                instance.launcherThread.Abort();
                // An abort waits while a finally block runs, and that block sleeps 3 seconds, so
                // after 2 seconds this may return with the thread still running.
                instance.launcherThread.Join(2000);
                instance.launcherThread = null;
            }
           
        }

        public static void DeleteFiles()
        {

            String[] strPostExitFiles = new String[2] {"PostApplicationExitActivationProcess.exe.config", "PostApplicationExitActivationProcess.exe"};


            foreach (String strFileName in strPostExitFiles)
            {
                if (File.Exists(strFileName))
                {
                    try
                    {
                        // File.Delete throws on a read-only file, so attributes are cleared first.
                        File.SetAttributes(strFileName, FileAttributes.Normal);
                        File.Delete(strFileName);
                    }
                    catch (System.Exception ex)
                    {
                        // A failure is logged and the loop goes on to the other file.
                        SolleTix.Log.write(SolleTix.logLevel.Debug, "Error deleting: " + strFileName + " -- " + ex.ToString());
                    }
                }
            }   
        }
    }
}
