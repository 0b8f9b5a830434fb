/*
 * Covers the program's smaller parts one by one: log levels and console echo, suppression of
 * repeated balloons, string encryption, the progress bar's range and drawing, and the per-user Run
 * entry. Most tests need only Helpers' static setup. The balloon and progress bar tests also run
 * on the tray's thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using SolleTix;
using Xunit;

namespace TunnelRat.Tests
{
	public class LogTests
	{
		/// <summary>
		/// Ready has an empty body, but calling it runs Helpers' static constructor, which points
		/// Log.Logfile at a temporary file.
		/// </summary>
		public LogTests() { Helpers.Ready(); }

		[Fact]
		public void LevelNamesSetTheLevelAndWritesBelowItAreDropped()
		{
			File.Delete(Log.Logfile);
			Log.sLogLevel = "Warnings";
			Assert.Equal(logLevel.Warn, Log.LogLevel);
			Log.write(logLevel.Debug, "dropped debug");
			// At the Warnings level the test expects Info lines to be written. Debug lines are
			// dropped, and nothing is written at None.
			Log.write(logLevel.Info, "kept info");
			Log.write(logLevel.Error, "kept error");
			Log.sLogLevel = "None";
			Log.write(logLevel.Info, "dropped at none");
			string strLog = File.ReadAllText(Log.Logfile);
			Assert.DoesNotContain("dropped", strLog);
			Assert.Contains(" I kept info", strLog);
			Assert.Contains(" E kept error", strLog);
		}

		[Fact]
		public void AnErrorIsEchoedToTheConsoleAndAnUnknownNameKeepsTheLevel()
		{
			// With "Diagnostics" set just before, the unknown name "loud" must leave the level at
			// Debug.
			Log.sLogLevel = "Diagnostics";
			TextWriter twOut = Console.Out;
			StringWriter sw = new StringWriter();
			Console.SetOut(sw);
			try
			{
				Log.sLogLevel = "loud";
				Log.write(logLevel.Error, "bad thing");
			}
			finally
			{
				// Console.Out is restored even if a write throws, so later tests do not write into
				// the StringWriter.
				Console.SetOut(twOut);
			}
			Assert.Equal(logLevel.Debug, Log.LogLevel);
			Assert.Contains(" E Invalid Logging Level Specified", sw.ToString());
			Assert.Contains(" E bad thing", sw.ToString());
		}
	}

	public class TRLogTests
	{
		[Fact]
		public void AnImmediateRepeatOfABalloonIsSuppressed()
		{
			// Reading Tray starts the tray if it is not running, since TRLog shows balloons on its
			// icon.
			Helpers.Tray.ToString();
			Helpers.Settings("Office VPN");
			TRLog.ClearBalloon();
			TRLog.TRLogInstance.ShowBalloon("first");
			Assert.Equal("first", Helpers.Balloon);
			Helpers.OnTray(() => Helpers.Tray.TrayIcon.ShowBalloon("", "other", JCMLib.NotifyIconEx.NotifyInfoFlags.Info, 1));
			// TRLog's last balloon is still "first", so this repeat is suppressed and "other"
			// stays. A different balloon in between lets "first" show again.
			TRLog.TRLogInstance.ShowBalloon("first");
			Assert.Equal("other", Helpers.Balloon);
			TRLog.TRLogInstance.ShowBalloon("second");
			TRLog.TRLogInstance.ShowBalloon("first");
			Assert.Equal("first", Helpers.Balloon);
		}
	}

	public class CryptoLibTests
	{
		private static readonly byte[] Key = new byte[24] {1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24};
		private static readonly byte[] IV = new byte[16] {1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16};

		[Fact]
		public void RoundTripHidesTheTextAndAWrongKeyFails()
		{
			string strSecret = CryptoLib.EncryptString("hunter2", Key, IV);
			Assert.DoesNotContain("hunter2", strSecret);
			// The test expects two encryptions with the same key and IV to give different text.
			Assert.NotEqual(strSecret, CryptoLib.EncryptString("hunter2", Key, IV));
			Assert.Equal("hunter2", CryptoLib.DecryptString(strSecret, Key, IV));

			byte[] abWrong = (byte[])Key.Clone();
			abWrong[0] = 99;
			// A wrong key mostly fails on the padding; now and then the padding passes by chance
			// and the text that comes out is not the password.
			string strWrong = null;
			Exception ex = Record.Exception(() => strWrong = CryptoLib.DecryptString(strSecret, abWrong, IV));
			Assert.True(ex != null || strWrong != "hunter2");
		}
	}

	public class TRProgressBarTests
	{
		[Fact]
		public void MinMaxAndValueKeepTheirOrder()
		{
			// Made on the tray's thread: setting Value pumps the messages of the thread it runs on.
			Helpers.OnTray(() =>
			{
				TRProgressBar pb = new TRProgressBar();
				pb.Min = 150;
				pb.Max = 200;
				// With Min 150 and Max 200, each setter throws when its value would leave Min ≤
				// Value ≤ Max.
				Assert.Throws<ApplicationException>(() => pb.Min = 201);
				Assert.Throws<ApplicationException>(() => pb.Max = 0);
				Assert.Throws<ApplicationException>(() => pb.Value = 201);
				Assert.Throws<ApplicationException>(() => pb.Value = 149);
				pb.Value = 175;
				Assert.Equal(175, pb.Value);
			});
		}

		[Fact]
		public void TheTextIsTheValuesShareOfMax()
		{
			Helpers.OnTray(() =>
			{
				Form f = new Form();
				TRProgressBar pbOf200 = new TRProgressBar();
				TRProgressBar pbOf100 = new TRProgressBar();
				// Top = 30 keeps the two bars from overlapping on the form.
				pbOf100.Top = 30;
				f.Controls.Add(pbOf200);
				f.Controls.Add(pbOf100);
				f.Show();
				pbOf200.Max = 200;
				pbOf200.Value = 100;
				pbOf100.Value = 50;
				// pbOf100 keeps its default Max, so equal pixels mean 50 on it draws like 100 of
				// 200.
				Assert.Equal(Drawn(pbOf100), Drawn(pbOf200));
				pbOf100.Value = 60;
				Assert.NotEqual(Drawn(pbOf100), Drawn(pbOf200));
				f.Close();
			});
		}

		private static string Drawn(Control c)
		{
			// Draws the control into a bitmap and joins each pixel's ARGB value into one string,
			// so two drawings can be compared.
			using (Bitmap bm = new Bitmap(c.Width, c.Height))
			{
				c.DrawToBitmap(bm, new Rectangle(0, 0, c.Width, c.Height));
				StringBuilder sb = new StringBuilder();
				for (int y = 0; y < bm.Height; y++)
					for (int x = 0; x < bm.Width; x++)
						sb.Append(bm.GetPixel(x, y).ToArgb()).Append(',');
				return sb.ToString();
			}
		}
	}

	public class RegTests
	{
		/// <summary>
		/// Calling Ready runs Helpers' static constructor, which creates the Run key's folder in
		/// the Mono registry under HOME. OpenSubKey on RunKey needs that key to exist.
		/// </summary>
		public RegTests() { Helpers.Ready(); }

		private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

		private static object RunValue()
		{
			using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey))
			{
				return rk.GetValue(Naming.AppName);
			}
		}

		[Fact]
		public void SetToRunStoresTheQuotedPathAndAStalePathIsRepaired()
		{
			string strPath = "\"" + System.Windows.Forms.Application.ExecutablePath + "\"";
			Reg.SetNoRun();
			Assert.False(Reg.IsSetToRun());
			Reg.SetToRun();
			Assert.Equal(strPath, RunValue());
			using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RunKey, true))
			{
				rk.SetValue(Naming.AppName, "\"/old/place.exe\"");
			}
			// After the value is overwritten with a stale path, IsSetToRun still reports true. It
			// also rewrites the value to the current quoted path.
			Assert.True(Reg.IsSetToRun());
			Assert.Equal(strPath, RunValue());
			Reg.SetNoRun();
			Assert.Null(RunValue());
		}
	}
}
