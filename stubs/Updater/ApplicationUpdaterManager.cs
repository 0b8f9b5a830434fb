// Stand-in for the Updater Application Block, which no package registry serves: only the members
// that TRUpdater uses. The update server is a folder: the program's config names the manifest
// (appSettings key UpdaterManifest, relative to the program's folder).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace Microsoft.ApplicationBlocks.Updater
{
	/// <summary>
	/// Checks the manifest, downloads the files of an update and hands its activation to
	/// PostApplicationExitActivationProcess.exe, which runs once the program has exited.
	/// </summary>
	public class ApplicationUpdaterManager
	{
		#region Events
		public event DownloadStartedEventHandler DownloadStarted;
		public event DownloadProgressEventHandler DownloadProgress;
		public event DownloadCompletedEventHandler DownloadCompleted;
		public event DownloadErrorEventHandler DownloadError;
		public event ActivationInitializingEventHandler ActivationInitializing;
		public event ActivationStartedEventHandler ActivationStarted;
		public event ActivationInitializationAbortedEventHandler ActivationInitializationAborted;
		public event ActivationErrorEventHandler ActivationError;
		public event ActivationCompletedEventHandler ActivationCompleted;
		#endregion

		private const string PostProcessName = "PostApplicationExitActivationProcess.exe";
		private static ApplicationUpdaterManager pinstance;
		private static readonly object UpdaterLock = new object();

		private ApplicationUpdaterManager()
		{
		}

		/// <summary>
		/// Singleton access.
		/// </summary>
		public static ApplicationUpdaterManager GetUpdater()
		{
			lock (UpdaterLock)
			{
				if (pinstance == null)
				{
					pinstance = new ApplicationUpdaterManager();
				}
				return pinstance;
			}
		}

		private static string ProgramFolder
		{
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}

		private static string DownloadFolder(Manifest man)
		{
			return Path.Combine(ProgramFolder, "downloads", man.ManifestId);
		}

		/// <summary>
		/// The manifests on the update server: none when no manifest is configured or found.
		/// </summary>
		public Manifest[] CheckForUpdates()
		{
			string strManifest = ConfigurationManager.AppSettings["UpdaterManifest"];
			if (strManifest == null || !File.Exists(strManifest = Path.Combine(ProgramFolder, strManifest)))
			{
				return new Manifest[0];
			}
			return new Manifest[] { Manifest.Load(strManifest) };
		}

		/// <summary>
		/// Copies the files of each manifest marked Apply into its download folder.
		/// </summary>
		public void Download(Manifest[] manifests, TimeSpan timeout)
		{
			DateTime dtStart = DateTime.Now;
			foreach (Manifest man in manifests)
			{
				if (!man.Apply) continue;
				try
				{
					if (DownloadStarted != null) DownloadStarted(this, new DownloadStartedEventArgs(man));
					string strFolder = DownloadFolder(man);
					Directory.CreateDirectory(strFolder);
					long lTotal = 0;
					long lDone = 0;
					foreach (string strFile in man.SourceFiles)
					{
						lTotal += new FileInfo(strFile).Length;
					}
					foreach (string strFile in man.SourceFiles)
					{
						if (DateTime.Now - dtStart > timeout)
						{
							throw new TimeoutException("Download of " + man.ManifestId + " timed out");
						}
						File.Copy(strFile, Path.Combine(strFolder, Path.GetFileName(strFile)), true);
						lDone += new FileInfo(strFile).Length;
						if (DownloadProgress != null && lTotal > 0) DownloadProgress(this, new DownloadProgressEventArgs(man, lDone, lTotal));
					}
					man.SaveTo(strFolder);
					if (DownloadCompleted != null) DownloadCompleted(this, new ManifestEventArgs(man));
				}
				catch (Exception ex)
				{
					if (DownloadError != null) DownloadError(this, new ManifestErrorEventArgs(man, ex));
				}
			}
		}

		/// <summary>
		/// The program's files are not replaced while it runs: this puts the post-exit process
		/// and its config beside the program and starts it, which aborts activation here.
		/// </summary>
		public void Activate(Manifest[] manifests)
		{
			List<string> lstFolders = new List<string>();
			Manifest manLast = null;
			foreach (Manifest man in manifests)
			{
				if (!man.Apply) continue;
				if (ActivationInitializing != null) ActivationInitializing(this, new ManifestEventArgs(man));
				lstFolders.Add(DownloadFolder(man));
				manLast = man;
			}
			if (manLast == null) return;

			try
			{
				string strPostProcess = Path.Combine(ProgramFolder, PostProcessName);
				File.Copy(typeof(ApplicationUpdaterManager).Assembly.Location, strPostProcess, true);
				File.WriteAllText(strPostProcess + ".config",
					"<?xml version=\"1.0\"?>\n<configuration>\n\t<appSettings>\n" +
					"\t\t<add key=\"ProcessId\" value=\"" + Process.GetCurrentProcess().Id + "\" />\n" +
					"\t\t<add key=\"Downloads\" value=\"" + SecurityElement.Escape(string.Join(";", lstFolders.ToArray())) + "\" />\n" +
					"\t</appSettings>\n</configuration>\n");
				// Under Mono it runs on the plain runtime, not under the program's process name,
				// which the restarted program's one-instance check looks for.
				ProcessStartInfo psi = Type.GetType("Mono.Runtime") == null ? new ProcessStartInfo(strPostProcess) : new ProcessStartInfo("mono", "\"" + strPostProcess + "\"");
				psi.UseShellExecute = false;
				psi.WorkingDirectory = ProgramFolder;
				Process.Start(psi);
			}
			catch (Exception ex)
			{
				if (ActivationError != null) ActivationError(this, new ManifestErrorEventArgs(manLast, ex));
				return;
			}
			if (ActivationInitializationAborted != null) ActivationInitializationAborted(this, new ManifestEventArgs(manLast));
		}
	}
}
