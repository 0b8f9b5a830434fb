using Microsoft.Win32;
using SolleTix;
using System.Windows.Forms;

namespace TunnelRat
{
	/// <summary>
	/// Reg contains static functions to access registry key data containing application specific information.
	/// </summary>
	public class Reg
	{
		/// <summary>
		/// The per-user Run key; a value here starts the program at logon, so startup is per user.
		/// </summary>
		private const string RegPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

		/// <summary>
		/// Creates an instance of Reg.
		/// </summary>
		public Reg()
		{
			Log.write(logLevel.Debug, System.Threading.Thread.CurrentThread.Name + " : " + this.ToString() + " Instantiated");
		}

		/// <summary>
		/// Sets the regisrty key to the executable file path.
		/// </summary>
		public static void SetToRun()
		{
			// Opened writable; returns without error when the key cannot be opened.
			RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(RegPath, true);
			if (masterKey == null) return;
				try
				{
					masterKey.SetValue(Naming.AppName, AppExePath);
				}
				finally
				{
					masterKey.Close();
				}
		}

		/// <summary>
		/// Sets the registry key to nothing.
		/// </summary>
		public static void SetNoRun()
		{
			RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(RegPath, true);
			if (masterKey == null) return;
			try
			{
				try
				{
					// A missing value throws here; swallowing it makes clearing startup a no-op
					// when it was never set.
					masterKey.DeleteValue(Naming.AppName);
				}
				catch
				{}
			}
			finally
			{
				masterKey.Close();
			}
		}

		/// <summary>
		/// Checks the registry key to see if it is equal to the executable path.
		/// </summary>
		/// <returns>True if the registry key is the executable path, false otherwise.</returns>
		public static bool IsSetToRun()
		{
			RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(RegPath);
			if (masterKey == null) return false;
			try
			{
				string strInRegistry = (string)masterKey.GetValue(Naming.AppName);
				masterKey.Close();
				if (strInRegistry == null) return false;
				// A stale entry, for example after the exe moved, is rewritten to the current
				// path, so this check also repairs it.
				if (strInRegistry != AppExePath) 
				{
					SetToRun();
				}
				return true;
			}
			finally
			{
				masterKey.Close();
			}
		}

		/// <summary>
		/// Property that returns path to the currently running executable file image (.exe).
		/// </summary>
		private static string AppExePath 
		{
			get
			{
				string exePath = Application.ExecutablePath;
				// Quoted so a path containing spaces still launches as one command from the Run
				// key.
				return "\"" + exePath + "\"";
			}
		}
	}
}
