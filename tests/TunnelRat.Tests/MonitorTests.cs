/*
 * Runs the monitor from the tray menu on the tray's thread and checks what the user sees: the tray
 * tip, balloon, icon and menu states, plus counts of lines in the log. The constructor gives each
 * test a phonebook with two entries, settings for Office VPN, a cleared error flag and an empty
 * log. Dispose stops the monitor and hangs up, so the next test starts from a stopped monitor.
 * Server failures are made by rewriting the phonebook between steps, since it is read again on
 * every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TunnelRat.Tests
{
	/// <summary>
	/// The monitor's paths, started from the tray menu as the user does.
	/// </summary>
	public class MonitorTests : IDisposable
	{
		private const string Up = "TunnelRat is monitoring Office VPN\nVPN Status: Up";
		private readonly PersistentStorage UStor;

		public MonitorTests()
		{
			Helpers.Phonebook(Helpers.Office, Helpers.Lab);
			UStor = Helpers.Settings("Office VPN");
			// BError is set on the tray's thread, where the monitor's other state changes are
			// made.
			Helpers.OnTray(() => TRMonitor.Instance.BError = false);
			SolleTix.Log.sLogLevel = "Diagnostics";
			// The log is deleted so that Count sees only the lines this test writes.
			File.Delete(SolleTix.Log.Logfile);
		}

		public void Dispose()
		{
			Helpers.Menu("menuStop");
			Ras.Instance.Disconnect("Office VPN");
		}

		private static string Tip
		{
			get { return Helpers.Tray.TrayIcon.Tip; }
		}

		private static bool Enabled(string strItem)
		{
			return Helpers.Field<MenuItem>(Helpers.Tray, strItem).Enabled;
		}

		private static int Count(string strText)
		{
			// Regex.Escape makes the text match literally. For example, "Reason:678" counts each
			// failed dial in the log.
			return Regex.Matches(File.ReadAllText(SolleTix.Log.Logfile), Regex.Escape(strText)).Count;
		}

		[Fact]
		public void StartMonitorDialsPingsAndShowsUp()
		{
			Helpers.Menu("menuStart");
			Assert.True(Helpers.WaitFor(() => Tip.StartsWith(Up)));
			// The expected text ends in a space.
			Assert.Equal("Office VPN Connected ", Helpers.Balloon);
			Assert.False(Enabled("menuStart"));
			Assert.True(Enabled("menuStop") && Enabled("menuRestart"));
			Assert.Same(Helpers.Field<System.Drawing.Icon>(Helpers.Tray, "iconUp"), Helpers.Tray.TrayIcon.Icon);
			// At least three polls must start within five seconds, which checks that polling goes
			// on after the first success.
			Assert.True(Helpers.WaitFor(() => Count("Poll starting") >= 3, 5000));
		}

		[Fact]
		public void AServerThatStopsAnsweringIsRedialedUntilItAnswers()
		{
			UStor.Attempts = 3;
			Helpers.Menu("menuStart");
			Assert.True(Helpers.WaitFor(() => Tip.StartsWith(Up)));
			// Office goes offline while Lab stays up, so only the monitored entry stops answering.
			Helpers.Phonebook(Helpers.Office.Replace("Online=1", "Online=0"), Helpers.Lab);
			Assert.True(Helpers.WaitFor(() => Helpers.Balloon == "Office VPN Failed to respond - Attempting Recovery"));
			// At least two 678 failures show that the monitor dials again after the first redial
			// fails.
			Assert.True(Helpers.WaitFor(() => Count("Reason:678") >= 2));
			Assert.Contains("VPN Status: Down", Tip);
			// Exactly three ping attempts, matching Attempts = 3, happen before recovery starts.
			Assert.Equal(3, Count("ping attempt"));
			// The dropped connection is no longer listed by Ras.GetVPNList.
			Assert.DoesNotContain("Office VPN", Ras.GetVPNList());
			Helpers.Phonebook(Helpers.Office, Helpers.Lab);
			Assert.True(Helpers.WaitFor(() => Tip.StartsWith(Up)));
		}

		[Fact]
		public void AWrongPasswordStopsDialingUntilSettingsAreSaved()
		{
			UStor.VPNPassword = "wrong";
			Helpers.Menu("menuStart");
			Assert.True(Helpers.WaitFor(() => Tip == "Office VPN: 691 - The user name or password is not valid."));
			Assert.Same(Helpers.Field<System.Drawing.Icon>(Helpers.Tray, "iconDownE"), Helpers.Tray.TrayIcon.Icon);
			// The pause covers more than one poll, so a redial would have logged a second 691.
			Thread.Sleep(1500);
			Assert.Equal(1, Count("Reason:691"));

			// The answering thread starts before the menu click because menuSettings shows a modal
			// dialog. Menu waits on the tray's thread until that dialog closes.
			Helpers.Answer("TunnelRat Settings", DialogResult.OK, f =>
			{
				Helpers.Field<TextBox>(f, "txtVPNPassword").Text = "secret";
				Helpers.Call(f, "btnOK_Click");
			});
			Helpers.Menu("menuSettings");
			Helpers.Menu("menuRestart");
			Assert.True(Helpers.WaitFor(() => Tip.StartsWith(Up)));
		}

		[Fact]
		public void SavedCredentialsAreUsedWhenChosen()
		{
			UStor.VPNPassword = "wrong";
			// The Office entry's saved password is the right one, so the dial succeeds despite the
			// wrong password in the settings.
			UStor.UseSavedCredentials = true;
			Helpers.Menu("menuStart");
			Assert.True(Helpers.WaitFor(() => Tip.StartsWith(Up)));
		}

		[Fact]
		public void StopEndsThePollAndRestartStartsAnother()
		{
			Helpers.Menu("menuStart");
			Assert.True(Helpers.WaitFor(() => Tip.StartsWith(Up)));
			Thread tFirst = Helpers.Field<Thread>(TRMonitor.Instance, "rThread");
			Helpers.Menu("menuRestart");
			Assert.True(Helpers.WaitFor(() => Tip.StartsWith(Up)));
			// Restart ends the first poll thread before it starts a new one.
			Assert.False(tFirst.IsAlive);
			Thread tSecond = Helpers.Field<Thread>(TRMonitor.Instance, "rThread");
			Assert.NotSame(tFirst, tSecond);

			Helpers.Menu("menuStop");
			Assert.True(Helpers.WaitFor(() => !tSecond.IsAlive));
			Assert.Equal("TunnelRat is stopped", Tip);
			Assert.True(Enabled("menuStart"));
			Assert.False(Enabled("menuStop") || Enabled("menuRestart"));
		}

		[Fact]
		public void NoBalloonsWhenTheyAreTurnedOff()
		{
			UStor.ShowBalloons = false;
			// ClearBalloon comes first so that repeat suppression cannot hide a balloon. "before"
			// is then shown straight on the icon, and any balloon from the monitor would replace
			// it.
			Helpers.OnTray(() => TRLog.ClearBalloon());
			Helpers.OnTray(() => Helpers.Tray.TrayIcon.ShowBalloon("", "before", JCMLib.NotifyIconEx.NotifyInfoFlags.Info, 1));
			Helpers.Menu("menuStart");
			Assert.True(Helpers.WaitFor(() => Tip.StartsWith(Up)));
			Assert.Equal("before", Helpers.Balloon);
		}

		[Fact]
		public void ExitStopsTheMonitorAndEndsTheMessageLoop()
		{
			Helpers.Menu("menuStart");
			Assert.True(Helpers.WaitFor(() => Tip.StartsWith(Up)));
			// The disposed tray is read through tf, because Helpers.Tray would start a new tray
			// once this one is gone.
			TrayForm tf = Helpers.Tray;
			Helpers.Menu("menuExit");
			Assert.Equal("TunnelRat is shutting down", Helpers.Field<NotifyIcon>(tf.TrayIcon, "niIcon").BalloonTipText);
			Assert.True(Helpers.WaitFor(() => tf.IsDisposed));
			Assert.False(TRMonitor.Instance.BRun);
			// The aborted poll's last report reaches a tray whose window is gone.
			TRMonitor.Instance.TRPoll();
		}
	}
}
