using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Windows;
using System.Windows.Forms;


namespace SolleTix 
{
    /// <summary>
    /// Log class.  Provides logging to a file and stdout for debug.  
    /// Default logging level is logLevel.Debug. 
    /// Default Logfile is $applicationdirectory/$applicationname.log.  
    /// </summary>
    public class Log 
    {

	#region Private members
	    
	/// <summary>
	/// Defaults: file logging at Debug, and write(string) uses level None.
	/// </summary>
	private static logLevel llLogLevel = logLevel.Debug;
	private static logLevel msgLevel = logLevel.None;
	/// <summary>
	/// Built once when the type initialises; changing Logfile later redirects only later messages.
	/// </summary>
	private static string sLogfile = Application.StartupPath + "\\" + TunnelRat.Naming.AppName + ".log";
	private static Hashtable smap;
	private static readonly object LogLock = new object();

	#endregion

	#region Public members

	/// <summary>
	/// Write a message to log at the default message level. The default message level is
	/// logLevel.None.
	/// </summary>
	/// <param name="sMessage">A string representing the message</param>
	public static void write(String sMessage)
	    {
		logwriter(MsgLevel, sMessage);
	    }


	/// <summary>
	/// Write a message to log at the specified message level.  
	/// </summary>
	/// <param name="msgLevel">The message level this message is associated with.</param>
	/// <param name="sMessage">A string representing the message.</param>
	public static void write(logLevel msgLevel, String sMessage)
	    {
		logwriter(msgLevel, sMessage);
	    }
		   
	/// <summary>
	/// Logwriter writes a given message to the log.  The message is written only if the
	/// specified level of the message is greater than or equal to the current level
	/// of the Log class.  If a message level of logLevel.Error is specified, the 
	/// message is also written to the Console.
	/// </summary>
	/// <param name="ml">A logLevel value</param>
	/// <param name="sMessage">The message to write.</param>
	private static void logwriter(logLevel ml, String sMessage)
	    {
		string msgLevelName;
		StreamWriter sw;

		// When logging is off, only Error messages go on, and they still reach the console below.
		if (ml != logLevel.Error && LogLevel == logLevel.None)
		    {
			return;
		    }

		msgLevelName = "       ";
		switch (ml)
		    {
		    case logLevel.Debug:
			msgLevelName = " D ";
			break;
		    case logLevel.Error:
			msgLevelName = " E ";
			break;
		    case logLevel.Info:
		    // All shares the Info label.
		    case logLevel.All: 
			msgLevelName = " I ";
			break;

		    case logLevel.Warn:
			msgLevelName = " W ";
			break;

		    // None and any other value get a blank label; the seven-space value above is always
		    // replaced.
		    default:
			msgLevelName = "   ";
			break;
		    }
		    
			
		if (ml == logLevel.Error)   // write all error messages to the console
		    {
			Console.Write(DateTime.Now);
			Console.Write(msgLevelName);
			Console.WriteLine(sMessage);
		    }

		// Compares the numeric values of logLevel, so which levels pass depends on the order in
		// which logLevel declares its members. Errors, like All, are written at every level but
		// None.
		if (ml >= LogLevel || (ml == logLevel.Error && LogLevel != logLevel.None))  
		    {
			// One thread at a time: the file is opened for writing by one writer only.
			lock (LogLock)
			    {
				try
				    {
					// The file is opened and closed for each message, so it is not held between
					// writes. A write failure goes to the console and drops the message.
					sw = File.AppendText(Logfile);
					try
					    {
						sw.Write(DateTime.Now);
						sw.Write(msgLevelName);
						// Thread names are only added at Debug level; an unnamed thread gives just ": ".
						if (LogLevel == logLevel.Debug) 
						    {
							sw.Write(Thread.CurrentThread.Name + ": ");
						    }
						sw.WriteLine(sMessage);
					    }
					finally
					    {
						sw.Close();
					    }
				    }
				catch (Exception e)
				    {
					Console.WriteLine("Logging Error: " + e);
				    }
			    }
		    }
	}
	#endregion

	#region Public properties
	/// <summary>
	/// LogLevel of logLevel type, sets or retrieves the value of logging level for the Log class.
	/// logLevel.All - message always displayed.
	/// logLevel.Error - message always displayed.
	/// logLevel.Debug - messages displayed if specified log level is greater than or equal to logLevel.Debug. 
	/// logLevel.Info - messages displayed if specified log level is greater than or equal to logLevel.Info.
	/// logLevel.Warn - messages displayed if specified log level is greater than or equal to logLevel.Warn.
	/// logLevel.None - message always suppressed.  Used for development.
	/// </summary>
	public static SolleTix.logLevel LogLevel
	    {
		get
		    {
			return llLogLevel;
		    }
		set
		    {
			llLogLevel = value;
		    }
	    }

	/// <summary>
	/// Sets the LogLevel of logLevel type, by specifying a string value.  The
	/// string can be "none", "n", "debug", "d", "error", "e", "warning", "w", "information", 
	/// "info" or "i".  Any other value leaves the logLevel unchanged and logs an error.
	/// logLevel.All - message always displayed.
	/// logLevel.Error - message always displayed.
	/// logLevel.Debug - messages displayed if specified log level is greater than or equal to logLevel.Debug. 
	/// logLevel.Info - messages displayed if specified log level is greater than or equal to logLevel.Info.
	/// logLevel.Warn - messages displayed if specified log level is greater than or equal to logLevel.Warn.
	/// logLevel.None - message always suppressed.  Used for development.
	/// </summary>
	public static string sLogLevel
	    {
		set
		    {
			// The table is built on first use. Each accepted word maps to an index, and index
			// ranges choose the level: 0-1 None, 2-4 Debug, 5-7 Error, 8-11 Warn, 12-15 Info. It
			// also accepts words not listed in the summary, such as "diagnostics" and "errors".
			if (smap == null)
			    {
				Hashtable LookupTable = new Hashtable(17);

				LookupTable.Add("none",0);
				LookupTable.Add("n",1);
				LookupTable.Add("debug",2);
				LookupTable.Add("diagnostics",3);
				LookupTable.Add("d",4);
				LookupTable.Add("errors",5);
				LookupTable.Add("error",6);
				LookupTable.Add("e",7);
				LookupTable.Add("warnings",8);
				LookupTable.Add("warning",9);
				LookupTable.Add("warn",10);
				LookupTable.Add("w",11);
				LookupTable.Add("informational",12);
				LookupTable.Add("information",13);
				LookupTable.Add("info",14);
				LookupTable.Add("i",15);
				smap = LookupTable;
			    }

			// Lower-casing makes "DEBUG" and "Debug" match. A null value throws here.
			String sLLVal = value.ToLower();

			if ( sLLVal != null )  
			    {
				Object oLL = smap[sLLVal];
				if ( oLL != null )   
				    {
					switch((int)oLL)
					    {
                          case 0:
                          case 1:
                            LogLevel = logLevel.None;
                                write(logLevel.All, "Logging Level set to: None");
                                return;
                              case 2:
                              case 3:
                              case 4:
                                  LogLevel = logLevel.Debug;
                                  write(logLevel.All, "Logging Level set to: Debug");
                                  return;
                              case 5:
                              case 6:
                              case 7:
                                  LogLevel = logLevel.Error;
                                  write(logLevel.All, "Logging Level set to: Error");
                                  return;
                              case 8:
                              case 9:
                              case 10:
                              case 11:
                                  LogLevel = logLevel.Warn;
                                  write(logLevel.All, "Logging Level set to: Warn");
                                  return;
                              case 12:
                              case 13:
                              case 14:
                              case 15:
                                  LogLevel = logLevel.Info;
                                  write(logLevel.All, "Logging Level set to: Info");
                                  return;
					    }
				    }
			    }
			// Any unmatched word keeps the current level and logs an error, which is always echoed
			// to the console.
			write(logLevel.Error, "Invalid Logging Level Specified");
		    }
	    }

	/// <summary>
	/// MsgLevel of logLevel type, sets and or retrieves the value of the message level for the Log class.
	/// When the MsgLevel is set using this property syntax, all write statements on which the message
	/// level is not specified take the value of this property.  logLevel.None is the initial default state.
	/// </summary>
	public static SolleTix.logLevel MsgLevel
	    {
		// Only write(string) uses this level; write(logLevel, string) ignores it.
		get
		    {
			return msgLevel;
		    }
		set
		    {
			msgLevel = value;
		    }
	    }

	/// <summary>
	/// Sets or retrieves the value of the OutputFileName.  The initial state is "appname".log, 
	/// where appname is the executable basename for the Application calling Log.dll.
	/// </summary>
	public static String Logfile
	    {
		get
		    {
			return sLogfile;
		    }
		set
		    {
			sLogfile = value;
		    }
	    }

	#endregion
    }
}
