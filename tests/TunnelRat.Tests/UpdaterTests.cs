using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.ApplicationBlocks.Updater;
using Microsoft.ApplicationBlocks.Updater.Configuration;
using Xunit;

namespace TunnelRat.Tests
{
	/// <summary>
	/// Checking for updates and applying one, through TRUpdater and the updater it loads.
	/// </summary>
	public class UpdaterTests : IDisposable
	{
		/// <summary>
		/// The folder served as the update source.
		/// </summary>
		private static readonly string Updates = Path.Combine(Helpers.Folder, "updates");

		public UpdaterTests()
		{
			Helpers.Tray.ToString();
			Helpers.Settings("Office VPN");
			Helpers.UpdaterIdle();
		}

		public void Dispose()
		{
			Helpers.UpdaterIdle();
			// A declined update leaves the "No Updates Found" notice attached for the next check,
			// whose box nobody here would answer.
			typeof(TRUpdater.TRUpdater).GetField("noUpdatesFound", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(TRUpdater.TRUpdater.Instance, null);
			Helpers.KillAll("PostApplicationExitActivationProcess.exe");
			Helpers.KillAll();
			foreach (string strPath in new[] { Updates, Path.Combine(Helpers.Folder, "downloads") })
			{
				if (Directory.Exists(strPath)) Directory.Delete(strPath, true);
			}
			File.Delete(Path.Combine(Helpers.Folder, "PostApplicationExitActivationProcess.exe"));
			File.Delete(Path.Combine(Helpers.Folder, "PostApplicationExitActivationProcess.exe.config"));
		}

		/// <summary>
		/// An update server offering this version, with one changed file.
		/// </summary>
		private static void Offer(string strVersion)
		{
			// The offered file sits in a subfolder named after the version, which the manifest's
			// files element points to. The manifest id, TunnelRat- plus the version, becomes the
			// download folder name.
			Directory.CreateDirectory(Path.Combine(Updates, strVersion));
			File.WriteAllText(Path.Combine(Updates, strVersion, "notes.txt"), "notes of " + strVersion);
			File.WriteAllText(Path.Combine(Updates, "manifest.xml"),
				"<manifest id=\"TunnelRat-" + strVersion + "\"><description>" + strVersion + "</description>" +
				"<files folder=\"" + strVersion + "\"><file name=\"notes.txt\" /></files>" +
				"<activation><task type=\"TRStart.TRStart, TRStart\" file=\"/bin/true\" /></activation></manifest>");
		}

		/// <summary>
		/// Waits for an update window, not one closed by an earlier test, to say that it is done.
		/// </summary>
		private static TRUpdater.TRUpdateForm UpdateComplete()
		{
			Assert.True(Helpers.WaitFor(() =>
			{
				// Instance can still be a form disposed by an earlier test. An
				// ApplicationException while reading it counts as not done yet.
				try { return !TRUpdater.TRUpdateForm.Instance.IsDisposed && Helpers.Field<Label>(TRUpdater.TRUpdateForm.Instance, "lblMessage").Text == "Update complete, Press OK to restart TunnelRat"; }
				catch (ApplicationException) { return false; }
			}, 30000));
			return TRUpdater.TRUpdateForm.Instance;
		}

		private static XmlAttribute[] Attributes(string strXml)
		{
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(strXml);
			// The root element's attributes, in the form ActivationProcessorProviderData takes.
			return xd.DocumentElement.Attributes.Cast<XmlAttribute>().ToArray();
		}

		[Fact]
		public void TRStartNeedsAFileAndStartsItWithMinusS()
		{
			TRStart.TRStart trs = new TRStart.TRStart();
			// Init rejects a task that has no file attribute.
			Assert.Throws<ArgumentException>(() => trs.Init(new ActivationProcessorProviderData(Attributes("<task parameters=\"x\" />")), new UpdaterTask()));

			// A new processor for each task, as the post-exit process makes one.
			trs = new TRStart.TRStart();
			trs.Init(new ActivationProcessorProviderData(Attributes("<task file=\"" + Path.Combine(Helpers.Folder, "TunnelRat.exe") + "\" />")), new UpdaterTask());
			// Init, then PrepareExecution, then Execute, in that order.
			trs.PrepareExecution();
			trs.Execute();
			Assert.True(Helpers.WaitFor(() => Helpers.Copies().Values.Any(strCmd => strCmd.EndsWith("TunnelRat.exe -s "))));
		}

		[Fact]
		public void YesDownloadsTheUpdateAndHandsItToTheProcessThatRunsAfterExit()
		{
			Offer("1.0.5.0");
			Helpers.Answer("TunnelRat Update", DialogResult.Yes);
			TRUpdater.TRUpdater.Instance.CheckForUpdates(false);
			UpdateComplete();
			// The files land in downloads under the manifest id.
			Assert.Equal("notes of 1.0.5.0", File.ReadAllText(Path.Combine(Helpers.Folder, "downloads", "TunnelRat-1.0.5.0", "notes.txt")));
			Assert.True(File.Exists(Path.Combine(Helpers.Folder, "PostApplicationExitActivationProcess.exe.config")));
			// Exactly one post-exit process is left running to apply the update.
			Assert.Single(Helpers.Copies("PostApplicationExitActivationProcess.exe"));
			// Closed on the tray thread, which owns the form.
			Helpers.OnTray(() => TRUpdater.TRUpdateForm.Instance.Close());
		}

		[Fact]
		public void OKAfterACheckFromSettingsEndsTheTraysLoop()
		{
			Offer("1.0.5.0");
			Thread tTray = null;
			TROptions opts = null;
			// Captures the tray thread and the TROptions instance created on it.
			Helpers.OnTray(() => { tTray = Thread.CurrentThread; opts = TROptions.Instance; });
			Helpers.Answer("TunnelRat Update", DialogResult.Yes);
			// Queued with BeginInvoke so that the test thread does not wait while the Settings
			// dialog is shown.
			Helpers.Tray.BeginInvoke((MethodInvoker)(() => Helpers.Field<MenuItem>(Helpers.Tray, "menuSettings").PerformClick()));
			Assert.True(Helpers.WaitFor(() => opts.Visible));
			opts.Invoke((MethodInvoker)(() => Helpers.Call(opts, "btnCheckForUpdates_Click")));
			TRUpdater.TRUpdateForm truf = UpdateComplete();
			truf.BeginInvoke((MethodInvoker)(() => Helpers.Call(truf, "btnOK_Click")));
			// OK must end the tray thread's loop, so the thread finishes within 30 s.
			Assert.True(tTray.Join(30000));
		}

		[Fact]
		public void ACheckThatAppliesNothingEnablesTheButtonAgain()
		{
			// The dialog is made on the tray's thread, as the program makes it.
			TROptions opts = null;
			Helpers.OnTray(() => opts = TROptions.Instance);
			Button btn = Helpers.Field<Button>(opts, "btnCheckForUpdates");
			foreach (string strVersion in new[] { null, "1.0.4.99", "1.0.5.0" })
			{
				if (strVersion != null) Offer(strVersion);
				int iAnswered = Helpers.Answered;
				if (strVersion == "1.0.5.0")
				{
					Helpers.Answer("TunnelRat Update", DialogResult.No);
				}
				else
				{
					Helpers.Answer("TunnelRat Updater", DialogResult.OK);
				}
				Helpers.OnTray(() => Helpers.Call(opts, "btnCheckForUpdates_Click"));
				// The button must be enabled again and a new box must have been answered.
				Assert.True(Helpers.WaitFor(() => btn.Enabled && Helpers.Answered > iAnswered));
				Helpers.UpdaterIdle();
			}
			// Declining downloads nothing.
			Assert.False(Directory.Exists(Path.Combine(Helpers.Folder, "downloads")));
		}
	}
}
