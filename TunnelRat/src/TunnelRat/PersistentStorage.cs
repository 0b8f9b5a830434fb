/*
 * Keeps one process-wide set of client options in the user's isolated store. The options are read
 * once, when the object is first created, and the whole file is rewritten on every property
 * change. Instance creates the object lazily under a shared lock. The constructor fills in
 * defaults and then calls GetOptions, which overwrites them from the file if it can be read. Each
 * setter changes one field and calls WriteOptions while still holding that lock. The file is
 * thirteen lines in a fixed order, and only the password line passes through CryptoLib.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace TunnelRat {
	public class PersistentStorage {

		// Singleton Storage Interface for client configuration options
		public static PersistentStorage Instance {
			get { 
				// The same static lock guards creation and every property, so concurrent first
				// callers still get a single instance.
				lock(prop) { if(pinstance == null) 
                      pinstance = new PersistentStorage();
				return pinstance; }
			}
		}
		/// <summary>
		/// Opens the user's isolated store, starts from the Settings dialog's own defaults and
		/// loads whatever was stored over them.
		/// </summary>
		private PersistentStorage() {
			this.OptionFileName = "TunnelRat.options";
			this.userStore = IsolatedStorageFile.GetUserStoreForAssembly();
			// These values remain for any field the file does not supply, including every field
			// when no file exists yet.
			this.userOptions = new UserOptions("", 10, 2000, "", "", "", "None", false, true, true, "", false, 1);
			// Runs after the defaults are in place, so a missing or unreadable file leaves a
			// usable object rather than an exception.
			this.GetOptions();
		}

		#region Properties
		public string VPNname {
			get { lock(prop) {return this.userOptions.strVPNname;}}
			set { lock(prop) 
				  {
					this.userOptions.strVPNname = value; 
					// The field is changed before the write, so if WriteOptions throws, memory and
					// file disagree until the next successful write.
					this.WriteOptions();
				}
			}
		}

		public int PollingInterval {
			get { lock(prop) {return this.userOptions.iPollingInterval;}}
			set { lock(prop) 
				  {
					this.userOptions.iPollingInterval = value; 
					this.WriteOptions();
				  }
		    }
		}

		public int Timeout {
			get { lock(prop) {return this.userOptions.iTimeout;}}
			set { lock(prop) 
				  {
					this.userOptions.iTimeout = value; 
					this.WriteOptions();
				  }
			}
		}

		public string VPNUserName {
			get { lock(prop) {return this.userOptions.strVPNUserName;}}
			set { lock(prop) 
				  {
					  // Null and empty both end up as the empty string, so the getter never
					  // returns null for this field.
					  if(value == String.Empty || value == null)
						value = "";
					 this.userOptions.strVPNUserName = value; 
					 this.WriteOptions();
				  }
			}
		}

		public string VPNPassword {
			get { lock(prop) {return this.userOptions.strVPNPassword;}}
			set { lock(prop) 
				  {
					  if(value == String.Empty || value == null)
						value = "";
					this.userOptions.strVPNPassword = value;
					this.WriteOptions();
				  }
			}
		}

		public string VPNDomain {
			get { lock(prop) {return this.userOptions.strVPNDomain;}}
			set { lock(prop) 
				  {
					if(value == String.Empty || value == null)
					  value = "";
					this.userOptions.strVPNDomain = value;
					this.WriteOptions();
				  }
		    }
		}

		/// <summary>
		/// Any string is accepted and stored as is; no check limits it to the default's set of
		/// values.
		/// </summary>
		public string LoggingLevel {		
			get { lock(prop) {return this.userOptions.strLoggingLevel;}}
			set { lock(prop) 
				  {
					this.userOptions.strLoggingLevel = value; 
					this.WriteOptions();
				  }
			}
		}

		public bool UseSavedCredentials {
			get { lock(prop) {return this.userOptions.bUseSavedCredentials;}}
			set { lock(prop) 
				  { 
					this.userOptions.bUseSavedCredentials = value; 
					this.WriteOptions();
				  }
			}
		}

		public bool ShowBalloons {
			get { lock(prop) {return this.userOptions.bShowBalloons;}}
			set { lock(prop) 
				  {
					this.userOptions.bShowBalloons = value; 
					this.WriteOptions();
				  }
			}
		}

		public bool AutoRun {
			get { lock(prop) {return this.userOptions.bAutoRun;}}
			set { lock(prop) 
				  {
					this.userOptions.bAutoRun = value; 
					this.WriteOptions();
				  }
			}
		}


		public string Hint {
			get { lock(prop) {return this.userOptions.strHint;}}
			set { lock(prop) 
				  {
					this.userOptions.strHint = value; 
					this.WriteOptions();
				  }
			}
		}

		public bool StartMonitor {
			get { lock(prop) {return this.userOptions.bStartMonitor;}}
			set { lock(prop) 
				  {
					this.userOptions.bStartMonitor = value; 
					this.WriteOptions();
				  }
			}
		}

		public int Attempts {
			get { lock(prop) {return this.userOptions.iAttempts;}}
			set { lock(prop) 
				  {
					this.userOptions.iAttempts = value; 
					this.WriteOptions();
				  }
			}
		}

	#endregion

		#region Private Methods

		/// <summary>
		/// FileMode.Create truncates an existing file, so the file always holds exactly the current
		/// thirteen values, in the order GetOptions reads them.
		/// </summary>
		private void WriteOptions()
		{
			StreamWriter sw = null;
			try {
				sw = new StreamWriter(new IsolatedStorageFileStream(this.OptionFileName, System.IO.FileMode.Create, this.userStore));

				sw.WriteLine(this.userOptions.strVPNname);
				sw.WriteLine(this.userOptions.iPollingInterval.ToString());
				sw.WriteLine(this.userOptions.iTimeout.ToString());
				sw.WriteLine(this.userOptions.strVPNUserName);
				// Only the password is encrypted; every other line is plain text.
				sw.WriteLine(this.EncryptPassword(this.userOptions.strVPNPassword));
				sw.WriteLine(this.userOptions.strVPNDomain);
				sw.WriteLine(this.userOptions.strLoggingLevel);
				sw.WriteLine(this.userOptions.bUseSavedCredentials.ToString());
				sw.WriteLine(this.userOptions.bShowBalloons.ToString());
				sw.WriteLine(this.userOptions.bAutoRun.ToString());
				sw.WriteLine(this.userOptions.strHint);
				sw.WriteLine(this.userOptions.bStartMonitor.ToString());
				sw.WriteLine(this.userOptions.iAttempts.ToString());

			}
			finally {
				if (sw != null) {
					// Closing the writer flushes its buffered lines and closes the isolated
					// storage stream it wraps.
					sw.Close();
				}
			}
		}

		/// <summary>
		/// Any exception is swallowed. Fields read before the failure keep file values and later
		/// ones keep defaults. For example, with a twelve-line file the last ReadLine returns null,
		/// Int32.Parse throws, and the attempts count keeps its default.
		/// </summary>
		private void GetOptions()
		{
			StreamReader sr = null;
			try {
				// FileMode.Open throws when the file has never been written, as on first run,
				// which the empty catch absorbs.
				sr = new StreamReader(new IsolatedStorageFileStream(this.OptionFileName, FileMode.Open, this.userStore));
				this.userOptions.strVPNname = sr.ReadLine();
				this.userOptions.iPollingInterval = Int32.Parse(sr.ReadLine());
				this.userOptions.iTimeout = Int32.Parse(sr.ReadLine());
				this.userOptions.strVPNUserName = sr.ReadLine();
				this.userOptions.strVPNPassword = this.DecryptPassword(sr.ReadLine());
				this.userOptions.strVPNDomain = sr.ReadLine();
				this.userOptions.strLoggingLevel = sr.ReadLine();
				// Boolean.Parse accepts the True/False text that bool.ToString wrote.
				this.userOptions.bUseSavedCredentials = Boolean.Parse(sr.ReadLine());
				this.userOptions.bShowBalloons = Boolean.Parse(sr.ReadLine());
				this.userOptions.bAutoRun = Boolean.Parse(sr.ReadLine());
				this.userOptions.strHint = sr.ReadLine();
				this.userOptions.bStartMonitor = Boolean.Parse(sr.ReadLine());
				this.userOptions.iAttempts = Int32.Parse(sr.ReadLine());
				}
			catch{}
			finally {
				if (sr != null) {
					sr.Close();
				}
			}
		}
		#endregion

		#region Cryptographic Facilities

		private string EncryptPassword(string instrPlainTextPassword)
		{
			// Uses the same Key and IV as DecryptPassword, so the stored line can be turned back
			// into the password.
			return CryptoLib.EncryptString(instrPlainTextPassword, Key, IV);
		}

		private string DecryptPassword(string instrEncryptedPassword)
		{
			// If this throws, reading stops here and the domain and all later fields keep their
			// defaults.
			return CryptoLib.DecryptString(instrEncryptedPassword, Key, IV);
		}

		#endregion
		
		#region persistance details

		/// <summary>
		/// Because setters write the file inside this lock, all file writes from properties are
		/// serialized too.
		/// </summary>
		private static readonly object prop = new object();
		private static PersistentStorage pinstance;

		/// <summary>
		/// Set once in the constructor; both read and write use it, so changing it orphans existing
		/// saved options.
		/// </summary>
		private string OptionFileName;
		private IsolatedStorageFile userStore;
		private UserOptions userOptions;

		// cryptography settings -- the initial vector must match the cipher's block size
		// once the data is encrypted and stored to disk don't change these values.  Really, don't.
		// the goal is to disquise the password file so that a cursory inspection is not sufficient to reveal
		// passwords

		private byte[] Key = new byte[24] {1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24};
		private byte[] IV = new byte[16] {1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16};
		#endregion
	};

}
