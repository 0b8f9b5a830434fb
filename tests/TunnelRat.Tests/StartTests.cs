/*
 * Drives the tray program's start-up: building TrayForm on the tray thread, calling its private
 * Main with switches through reflection, the Settings dialog and its buttons, the logon Run
 * registry value, the log file, and separate processes started by Helpers.Start. Helpers.Answer is
 * given a window title, a dialog result and an optional callback that works on the form, and
 * Helpers.Answered counts the dialogs answered. Each test starts with settings naming Office VPN
 * and a three-entry phonebook. Dispose disposes the test's tray on the tray thread and kills
 * leftover processes. Stored() reads the settings afresh, so assertions see what was persisted
 * rather than the live instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TunnelRat.Tests
{
	/// <summary>
	/// The start of the tray program, its switches and its Settings dialog.
	/// </summary>
	public class StartTests : IDisposable
	{
		/// <summary>
		/// The settings returned by Helpers.Settings. Tests change them before a tray starts.
		/// </summary>
		private readonly PersistentStorage UStor;
		/// <summary>
		/// The tray built by the current test. Dispose releases it.
		/// </summary>
		private TrayForm tfNew;

		public StartTests()
		{
			Helpers.Tray.ToString();
			UStor = Helpers.Settings("Office VPN");
			Helpers.Phonebook(Helpers.Office, Helpers.Lab, Helpers.Modem);
		}

		public void Dispose()
		{
			// Disposed on the tray thread, where the form was created.
			if (tfNew != null) Helpers.OnTray(() => tfNew.Dispose());
			Helpers.KillAll();
		}

		/// <summary>
		/// Starts a tray as Main does, on the tray's thread; counts the dialogs that had to be closed.
		/// </summary>
		private int NewTray(string strArgs = null)
		{
			// Main runs first so that its switches take effect before the form reads the settings.
			if (strArgs != null) Main(strArgs);
			int iAnswered = Helpers.Answered;
			// The guard cancels the Settings dialog if it appears within 3000 ms. Joining it makes
			// the count final: 0 means no dialog opened and 1 means one did.
			Thread tGuard = Helpers.Answer("TunnelRat Settings", DialogResult.Cancel, null, 3000);
			Helpers.OnTray(() => tfNew = new TrayForm());
			tGuard.Join();
			return Helpers.Answered - iAnswered;
		}

		private static void Main(string strArgs)
		{
			// Main is private and static and takes string[]. Splitting on spaces turns "-d" into a
			// one-element array.
			typeof(TrayForm).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { strArgs.Split(' ') });
		}

		private static PersistentStorage Stored()
		{
			// Passing true allows the non-public constructor. The new instance reads whatever was
			// stored, not the values held by UStor.
			return (PersistentStorage)Activator.CreateInstance(typeof(PersistentStorage), true);
		}

		private static object RunValue()
		{
			using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
			{
				// Null when the program has no Run value.
				return rk.GetValue(Naming.AppName);
			}
		}

		private static Process Running(string strArgs)
		{
			Process p = Helpers.Start(strArgs);
			// After 4 s the copy must still be running, so a copy that exits at start fails here.
			Thread.Sleep(4000);
			Assert.False(p.HasExited);
			return p;
		}

		[Fact]
		public void AStoredVPNStartsStoppedWithoutTheDialog()
		{
			// A stored VPN name means no dialog is answered, and the tray starts in the stopped
			// state.
			Assert.Equal(0, NewTray());
			Assert.Equal("TunnelRat is stopped", tfNew.TrayIcon.Tip);
			Assert.True(tfNew.TrayIcon.Visible);
		}

		[Fact]
		public void WithNothingStoredTheDialogOpensAndOKStoresItsValues()
		{
			// Blanking the name and password makes the TrayForm constructor open the dialog.
			UStor.VPNname = "";
			UStor.VPNPassword = "";
			object[] aoItems = null;
			bool bBoxesEnabled = true;
			Helpers.Answer("TunnelRat Settings", DialogResult.OK, f =>
			{
				ComboBox cmb = Helpers.Field<ComboBox>(f, "cmbVPNname");
				aoItems = new object[cmb.Items.Count];
				cmb.Items.CopyTo(aoItems, 0);
				cmb.SelectedItem = "Lab VPN";
				Helpers.Field<CheckBox>(f, "chkUseSavedCredentials").Checked = true;
				// Read after ticking saved credentials; the expected false means ticking the box
				// disables the password box.
				bBoxesEnabled = Helpers.Field<TextBox>(f, "txtVPNPassword").Enabled;
				Helpers.Field<NumericUpDown>(f, "nudAttempts").Value = 5;
				Helpers.Call(f, "btnOK_Click");
			});
			Helpers.OnTray(() => tfNew = new TrayForm());

			// The combo box lists only VPN entries, leaving out the dial-up entry.
			Assert.Equal(new object[] { "Office VPN", "Lab VPN" }, aoItems);
			Assert.False(bBoxesEnabled);
			PersistentStorage psRead = Stored();
			Assert.Equal("Lab VPN", psRead.VPNname);
			// OK stored the lab entry's saved user, password and domain, not values typed by hand.
			Assert.Equal("bob", psRead.VPNUserName);
			Assert.Equal("hunter2", psRead.VPNPassword);
			Assert.Equal("LAB", psRead.VPNDomain);
			Assert.True(psRead.UseSavedCredentials);
			Assert.Equal(5, psRead.Attempts);
			// Reads the private isolated-storage file and checks that the password does not appear
			// in it as plain text.
			IsolatedStorageFile isf = Helpers.Field<IsolatedStorageFile>(psRead, "userStore");
			using (StreamReader sr = new StreamReader(new IsolatedStorageFileStream("TunnelRat.options", FileMode.Open, isf)))
			{
				Assert.DoesNotContain("hunter2", sr.ReadToEnd());
			}
		}

		[Fact]
		public void CancelStoresNothing()
		{
			string strShown = null;
			Helpers.Answer("TunnelRat Settings", DialogResult.Cancel, f =>
			{
				Helpers.Field<NumericUpDown>(f, "nudPollingInterval").Value = 77;
				Helpers.Field<ComboBox>(f, "cmbVPNname").SelectedItem = "Lab VPN";
				strShown = Helpers.Field<TextBox>(f, "txtVPNUserName").Text;
				Helpers.Call(f, "btnCancel_Click");
			});
			Helpers.Menu("menuSettings");
			// Picking the lab entry shows its saved user name, yet Cancel keeps every stored
			// value.
			Assert.Equal("bob", strShown);
			PersistentStorage psRead = Stored();
			Assert.Equal(1, psRead.PollingInterval);
			Assert.Equal("alice", psRead.VPNUserName);
			Assert.Equal("secret", psRead.VPNPassword);
			Assert.Equal("", psRead.VPNDomain);
		}

		[Fact]
		public void AHintPicksItsEntryAndASingleEntryIsPickedWithoutOne()
		{
			UStor.VPNname = "";
			// The hint matches the lab entry's host, which is then chosen with its saved password,
			// and no dialog opens.
			Assert.Equal(0, NewTray("-hint=vpn.lab.test"));
			Assert.Equal("Lab VPN", UStor.VPNname);
			Assert.Equal("hunter2", UStor.VPNPassword);
			Helpers.OnTray(() => tfNew.Dispose());

			UStor.VPNname = "";
			UStor.Hint = "";
			// With a single VPN entry and no hint, that entry is chosen on its own.
			Helpers.Phonebook(Helpers.Office, Helpers.Modem);
			Assert.Equal(0, NewTray());
			Assert.Equal("Office VPN", UStor.VPNname);
		}

		[Fact]
		public void ApplySetsTheLogonRunEntryAndMinusDRemovesIt()
		{
			// The Run value is the executable path in quotes.
			string strPath = "\"" + Application.ExecutablePath + "\"";
			Helpers.Answer("TunnelRat Settings", DialogResult.OK, f =>
			{
				CheckBox chk = Helpers.Field<CheckBox>(f, "chkAutoRun");
				chk.Checked = false;
				Helpers.Call(f, "btnApply_Click");
				// Apply writes the Run value at once, before OK is pressed.
				Assert.Null(RunValue());
				chk.Checked = true;
				Helpers.Call(f, "btnApply_Click");
			});
			Helpers.Menu("menuSettings");
			Assert.Equal(strPath, RunValue());
			Main("-d");
			Assert.Null(RunValue());
		}

		[Fact]
		public void TheLoggingLevelTakesEffectAtOnceAndDeleteLogRemovesTheFile()
		{
			Helpers.Answer("TunnelRat Settings", DialogResult.OK, f =>
			{
				ComboBox cmb = Helpers.Field<ComboBox>(f, "cmbLoggingLevel");
				cmb.Text = "Diagnostics";
				Helpers.Call(f, "btnApply_Click");
				Helpers.Call(f, "btnClearLog_Click");
				// Clear log deletes the file, and a Debug write at Diagnostics level creates it
				// again.
				Assert.False(File.Exists(SolleTix.Log.Logfile));
				SolleTix.Log.write(SolleTix.logLevel.Debug, "at diagnostics");
				Assert.True(File.Exists(SolleTix.Log.Logfile));
				cmb.Text = "None";
				Helpers.Call(f, "btnApply_Click");
				Helpers.Call(f, "btnClearLog_Click");
				SolleTix.Log.write(SolleTix.logLevel.Info, "at none");
				// At level None the write produces no file.
				Assert.False(File.Exists(SolleTix.Log.Logfile));
			});
			Helpers.Menu("menuSettings");
			Assert.Equal("None", Stored().LoggingLevel);
		}

		[Fact]
		public void ASecondStartExitsAndTheFirstDeletesTheUpdatersLeftovers()
		{
			// Updater leftovers in the program folder that the first copy to start must delete.
			string strLeftover = Path.Combine(Helpers.Folder, "PostApplicationExitActivationProcess.exe");
			File.WriteAllText(strLeftover, "");
			File.WriteAllText(strLeftover + ".config", "");
			Process pFirst = Running("");
			Assert.False(File.Exists(strLeftover) || File.Exists(strLeftover + ".config"));
			// A second copy started with -s exits within 10 s, and the first keeps running.
			Process pSecond = Helpers.Start("-s");
			Assert.True(pSecond.WaitForExit(10000));
			Assert.False(pFirst.HasExited);
		}

		[Fact]
		public void MinusKEndsTheOtherCopy()
		{
			Process pFirst = Running("-s");
			Assert.True(Helpers.Start("-k").WaitForExit(15000));
			Assert.True(pFirst.HasExited);
		}

		[Fact]
		public void MinusPStartsADetachedCopyWithMinusS()
		{
			Assert.True(Helpers.Start("-p").WaitForExit(10000));
			// -p exits itself and leaves exactly one copy, whose command line ends in
			// "TunnelRat.exe -s " with a trailing space.
			Assert.True(Helpers.WaitFor(() => Helpers.Copies().Count == 1));
			Assert.EndsWith("TunnelRat.exe -s ", Helpers.Copies().Values.First());
		}

		[Fact]
		public void MinusIRunsTheTrayOnTheTRMainThread()
		{
			UStor.LoggingLevel = "Diagnostics";
			string strLog = Path.Combine(Helpers.Folder, "TunnelRat.log");
			File.Delete(strLog);
			Running("-i");
			// The log line holds the thread name TRMain followed by the form's type name.
			Assert.True(Helpers.WaitFor(() => File.Exists(strLog) && File.ReadAllText(strLog).Contains("TRMain : TunnelRat.TrayForm")));
		}
	}
}
