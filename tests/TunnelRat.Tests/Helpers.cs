using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TunnelRat;
using Xunit;

// The program's singletons allow one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TunnelRat.Tests
{
	/// <summary>
	/// Phonebooks, waits and access to the forms' controls, shared by the tests.
	/// </summary>
	public static class Helpers
	{
		public const string Office = "[Office VPN]\nType=vpn\nHost=vpn.office.test\nServerIP=127.0.0.1\nClientIP=127.0.0.2\nUser=alice\nPassword=secret\nSavedUser=alice\nSavedPassword=secret\nOnline=1\n";
		public const string Lab = "[Lab VPN]\nType=vpn\nHost=vpn.lab.test\nServerIP=127.0.1.1\nClientIP=127.0.1.2\nUser=bob\nPassword=hunter2\nDomain=LAB\nSavedUser=bob\nSavedPassword=hunter2\nSavedDomain=LAB\nOnline=1\n";
		public const string Modem = "[Dial-up]\nType=modem\nHost=5550100\nServerIP=127.0.2.1\nClientIP=127.0.2.2\nOnline=1\n";

		public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
		private static readonly string strPhonebook = Path.Combine(Path.GetTempPath(), "tr-phonebook-" + Process.GetCurrentProcess().Id + ".txt");

		static Helpers()
		{
			Environment.SetEnvironmentVariable("RASPHONE", strPhonebook);
			Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
			// The per-user Run key that Windows always has.
			Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"));
			Phonebook(Office, Lab, Modem);
			SolleTix.Log.Logfile = Path.Combine(Path.GetTempPath(), "tr-test-" + Process.GetCurrentProcess().Id + ".log");
		}

		/// <summary>
		/// Sets up the test environment above before a test runs.
		/// </summary>
		public static void Ready()
		{
		}

		/// <summary>
		/// Writes the phonebook that the RAS stand-in reads.
		/// </summary>
		public static void Phonebook(params string[] astrEntries)
		{
			// Replaced in one step: the RAS stand-in reads it again on every call.
			File.WriteAllText(strPhonebook + ".new", string.Join("\n", astrEntries));
			if (File.Exists(strPhonebook))
			{
				File.Replace(strPhonebook + ".new", strPhonebook, null);
			}
			else
			{
				File.Move(strPhonebook + ".new", strPhonebook);
			}
		}

		/// <summary>
		/// Stored settings for a test: the VPN name set so that no dialog opens.
		/// </summary>
		public static PersistentStorage Settings(string strVPN)
		{
			PersistentStorage UStor = PersistentStorage.Instance;
			UStor.VPNname = strVPN;
			UStor.UseSavedCredentials = false;
			UStor.VPNUserName = "alice";
			UStor.VPNPassword = "secret";
			UStor.VPNDomain = "";
			UStor.PollingInterval = 1;
			UStor.Timeout = 500;
			UStor.Attempts = 1;
			UStor.ShowBalloons = true;
			UStor.StartMonitor = false;
			UStor.AutoRun = false;
			UStor.Hint = "";
			// The Settings dialog reads the stored settings when it is made, so a new one is made.
			typeof(TROptions).GetField("pinstance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
			return UStor;
		}

		private static TrayForm tfTray;

		/// <summary>
		/// The tray form that the program's singletons report to, running its message loop on a
		/// thread of its own as Main runs it; a tray that was exited is started again.
		/// </summary>
		public static TrayForm Tray
		{
			get
			{
				if (tfTray != null && !tfTray.IsDisposed) return tfTray;
				if (PersistentStorage.Instance.VPNname == "") Settings("Office VPN");
				typeof(TrayForm).GetField("pinstance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
				ManualResetEvent mreReady = new ManualResetEvent(false);
				Thread t = new Thread(() =>
				{
					tfTray = TrayForm.Instance;
					tfTray.Load += (o, e) => mreReady.Set();
					Application.Run(tfTray);
				});
				t.Name = "UI";
				t.IsBackground = true;
				t.SetApartmentState(ApartmentState.STA);
				t.Start();
				mreReady.WaitOne(20000);
				return tfTray;
			}
		}

		/// <summary>
		/// Runs the action on the tray's thread, as a click there would.
		/// </summary>
		public static void OnTray(Action a)
		{
			TrayForm tf = Tray;
			IAsyncResult ar = tf.BeginInvoke((MethodInvoker)(() => a()));
			if (!ar.AsyncWaitHandle.WaitOne(60000)) throw new TimeoutException("The tray's thread is still busy");
			tf.EndInvoke(ar);
		}

		/// <summary>
		/// Clicks the tray menu's item, on the tray's thread.
		/// </summary>
		public static void Menu(string strItem)
		{
			OnTray(() => Field<MenuItem>(Tray, strItem).PerformClick());
		}

		/// <summary>
		/// Calls a private handler, as the click on its control does.
		/// </summary>
		public static void Call(object o, string strMethod)
		{
			o.GetType().GetMethod(strMethod, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, new object[] { null, EventArgs.Empty });
		}

		/// <summary>
		/// The text of the last balloon that the tray icon showed.
		/// </summary>
		public static string Balloon
		{
			get { return Field<NotifyIcon>(Tray.TrayIcon, "niIcon").BalloonTipText; }
		}

		/// <summary>
		/// Waits until the condition holds; false after the timeout. The forms run on the tray's
		/// thread, so this thread pumps no messages.
		/// </summary>
		public static bool WaitFor(Func<bool> fCondition, int iMilliseconds = 15000)
		{
			DateTime dtEnd = DateTime.Now.AddMilliseconds(iMilliseconds);
			while (!fCondition())
			{
				if (DateTime.Now > dtEnd) return false;
				Thread.Sleep(20);
			}
			return true;
		}

		public static T Field<T>(object o, string strName)
		{
			return (T)o.GetType().GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
		}

		/// <summary>
		/// How many forms Answer has answered.
		/// </summary>
		public static int Answered = 0;

		/// <summary>
		/// Answers the modal form with this caption if it opens within the wait, from another thread.
		/// </summary>
		public static Thread Answer(string strCaption, DialogResult dr, Action<Form> aBefore = null, int iWait = 20000)
		{
			Thread t = new Thread(() =>
			{
				Form f = null;
				for (DateTime dtEnd = DateTime.Now.AddMilliseconds(iWait); f == null && DateTime.Now < dtEnd; )
				{
					Thread.Sleep(20);
					foreach (Form o in new System.Collections.ArrayList(Application.OpenForms))
					{
						if (o.Text == strCaption && o.Visible) f = o;
					}
				}
				if (f == null) return;
				Thread.Sleep(200);
				f.Invoke((MethodInvoker)(() =>
				{
					if (aBefore != null) aBefore(f);
					f.DialogResult = dr;
				}));
				Interlocked.Increment(ref Answered);
			});
			t.IsBackground = true;
			t.Start();
			return t;
		}

		/// <summary>
		/// Starts TunnelRat.exe as its user does, under Mono.
		/// </summary>
		public static Process Start(string strArgs)
		{
			ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Folder, "TunnelRat"), "TunnelRat.exe " + strArgs);
			psi.WorkingDirectory = Folder;
			psi.UseShellExecute = false;
			return Process.Start(psi);
		}

		/// <summary>
		/// Waits until no update check is running.
		/// </summary>
		public static void UpdaterIdle()
		{
			Assert.True(WaitFor(() =>
			{
				Thread t = Field<Thread>(TRUpdater.TRUpdater.Instance, "launcherThread");
				return t == null || !t.IsAlive;
			}, 30000));
			// A check that Kill gave up on after two seconds holds its mutex until its last pause ends.
			Mutex mut = Field<Mutex>(TRUpdater.TRUpdater.Instance, "mut");
			Assert.True(mut.WaitOne(30000));
			mut.ReleaseMutex();
		}

		/// <summary>
		/// The command lines of the running copies of the program, however they were started.
		/// </summary>
		public static System.Collections.Generic.Dictionary<int, string> Copies(string strExe = "TunnelRat.exe")
		{
			System.Collections.Generic.Dictionary<int, string> dCopies = new System.Collections.Generic.Dictionary<int, string>();
			foreach (string strProc in Directory.GetDirectories("/proc"))
			{
				int iPid;
				if (!int.TryParse(Path.GetFileName(strProc), out iPid)) continue;
				try
				{
					string strCmd = File.ReadAllText(strProc + "/cmdline").Replace('\0', ' ');
					if (strCmd.Contains(strExe)) dCopies[iPid] = strCmd;
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
			return dCopies;
		}

		public static void KillAll(string strExe = "TunnelRat.exe")
		{
			foreach (int iPid in Copies(strExe).Keys)
			{
				try { Process.GetProcessById(iPid).Kill(); } catch { }
			}
			WaitFor(() => Copies(strExe).Count == 0, 5000);
		}
	}
}
