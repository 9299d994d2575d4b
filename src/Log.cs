/*
 * Writes timestamped, level-tagged lines to one log file through a single shared instance,
 * optionally echoing each line to the console. Open must run first: it stores the path and
 * threshold, deletes any old file and sets the open flag, and until then every write is silently
 * dropped. Each accepted line takes the instance lock, reopens the file for append, writes, and
 * closes it again, and any I/O error is swallowed. LogLevel wraps an integer severity so levels
 * can be compared, parsed from text and shown as a word or a letter.
 */
using System;
using System.IO;
using System.Threading;

namespace IntelSSD2500rFW
{
	#region Log
	/// <summary>Log is a static class that opens and writes to a log file.</summary>
	public sealed class Log
	{
		#region Public

		/// <summary>
		/// Every static member routes through this one object, so all callers write to the same
		/// file and share one lock.
		/// </summary>
		public static Log Instance
		{
			get { return instance; }
		}
		public static void Open(string filePath, LogLevel level)
		{
			Instance.Instance_Open(filePath, level);
		}
		/// <summary>
		/// A message passes when its level value is at or below the threshold from Open, which is
		/// Informative until then. With Verbose (5), an Error (2) message is kept; with Warning
		/// (3), a Verbose (5) one is dropped. A line holds the month-day-year time, a dot,
		/// three-digit milliseconds, the level letter, the message, and the context in brackets.
		/// </summary>
		public static void Write(string message, string context, LogLevel level)
		{
			if (Instance.logLevel >= level)
			{
				DateTime now = DateTime.Now;

				// Only an exactly empty context drops the bracketed suffix; a null context takes
				// the other branch and gives empty brackets.
				if (context == string.Empty)
					Instance.Instance_WriteLine(string.Format("{0}.{1} {2} {3}",
										now.ToString("MM-dd-yyyy HH:mm:ss"), now.Millisecond.ToString("000"), level.ToChar(), message), level);
				else
					Instance.Instance_WriteLine(string.Format("{0}.{1} {2} {3} [{4}]",
										now.ToString("MM-dd-yyyy HH:mm:ss"), now.Millisecond.ToString("000"), level.ToChar(), message, context), level);
			}
		}

		/// <summary>
		/// The message is used as a format string only when arguments are passed, so text
		/// containing braces, such as raw tool output, can be written unchanged by passing no
		/// arguments.
		/// </summary>
		public static void Write(string message, string context, LogLevel level, params object[] msgParams)
		{
			if (msgParams.Length == 0)
			{
				Log.Write(message, context, level);
				return;
			}
			else
			{
				string msg = string.Format(message, msgParams);
				Log.Write(msg, context, level);
			}
			
		}
		/// <summary>
		/// Logs the exception's message and stack trace at Error level; the overload below lets the
		/// caller choose the level.
		/// </summary>
		public static void WriteException(Exception exc, string context)
		{
			Log.Write(string.Format("Msg:\"{0}\" Stack:{1}", exc.Message, exc.StackTrace), context, LogLevel.Error);
		}
		public static void WriteException(Exception exc, string context, LogLevel level)
		{
			Log.Write(string.Format("Msg:\"{0}\" Stack:{1}", exc.Message, exc.StackTrace), context, level);
		}
		/// <summary>
		/// Writes a closing entry at Required (0), which passes every threshold except Unassigned.
		/// </summary>
		public static void Close()
		{
			Log.Write("Log file closed", "Log.Close", LogLevel.Required);
		}
		public static bool WriteToConsole
		{
			set { Instance.Instance_WriteToConsole = value; }
			get { return Instance.Instance_WriteToConsole; }
		}
		#endregion
		#region Instance Properties

		/// <summary>
		/// The setter takes the instance lock, which the write methods hold across the file write
		/// and console echo, so a change waits for the line in progress; the getter reads without
		/// the lock.
		/// </summary>
		private bool Instance_WriteToConsole
		{
			set
			{
				Monitor.Enter(this);
				try { writeToConsole = value; }
				finally { Monitor.Exit(this); }
			}
			get { return writeToConsole; }
		}
		#endregion
		#region Instance Methods
		/// <summary>
		/// The open flag is set last, after the old file has been deleted, so this method's own
		/// deletion is finished before writes start being accepted.
		/// </summary>
		private void Instance_Open(string fileName, LogLevel level)
		{
			filePath = fileName;
			logLevel = level;

			// Writes only ever append, so deleting here makes each run's log start empty.
			if (File.Exists(filePath))
				File.Delete(filePath);

			Monitor.Enter(this);
			try
			{
				open = true;
			}
			finally { Monitor.Exit(this); }
		}
		
		private void Instance_WriteText(string text)
		{
			Monitor.Enter(this);
			FileStream fs = null;
			StreamWriter sw = null;

			try
			{
				if (!open) return;
				if (filePath.Equals(string.Empty)) throw new InvalidOperationException("Open must be called to set filename.");

				// create file stream and streamer writer objects that will open the file and setup the stream in one operation.
				fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
				sw = new StreamWriter(fs);

				sw.WriteLine(text);
				if (writeToConsole) Console.Write(text);				
			}
			catch { ; } //no failures are allowed, this is a best effort function

			finally
			{
				if (sw != null) sw.Close();
				if (fs != null) fs.Close();
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// The lock is taken before the try and released in finally on every path, including the
		/// early return when Open has not run. Closing the writer and stream after each line leaves
		/// the file complete on disk and free for the next call to reopen. FileShare.Read lets
		/// other programs read the log while it is open.
		/// </summary>
		private void Instance_WriteLine(string line, LogLevel logLevel)
		{
			Monitor.Enter(this);
			FileStream fs = null;
			StreamWriter sw = null;

			try
			{
				if (!open) return;
				if (filePath.Equals(string.Empty)) throw new InvalidOperationException("Open must be called to set filename.");

				// create file stream and streamer writer objects that will open the file and setup the stream in one operation.
				fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
				sw = new StreamWriter(fs);

				sw.WriteLine(line);
				if (writeToConsole) Console.WriteLine(line);
			}
			catch { ; } //no failures are allowed, this is a best effort function

			finally
			{
				if (sw != null) sw.Close();
				if (fs != null) fs.Close();
				Monitor.Exit(this);
			}
		}
		#endregion
		#region Private
		/// <summary>
		/// Created once by the static constructor before any static member is used.
		/// </summary>
		static readonly Log instance;

		bool open;
		bool writeToConsole;
		/// <summary>
		/// Threshold in effect until Open replaces it.
		/// </summary>
		LogLevel logLevel = LogLevel.Informative;

		string filePath = string.Empty;
		int pid;

		/// <summary>
		/// Private so the shared instance is the only one; it records the current process id.
		/// </summary>
		private Log() {pid = System.Diagnostics.Process.GetCurrentProcess().Id;}
		#endregion

		static Log() { instance = new Log(); }
	}
	#endregion
	/// <summary>
	/// A class, not an enum: each static property returns a new object, so levels are compared with
	/// the overloaded operators or Equals, which compare the stored integer.
	/// </summary>
	public class LogLevel
	{
		public LogLevel() { } // empty call for serialization
		public LogLevel(int value) { level = value; }

		public static LogLevel Unassigned
		{	get {return new LogLevel(LOG_LEVEL_UNASSIGNED);}}

		public static LogLevel Required
		{	get {return new LogLevel(LOG_LEVEL_REQUIRED);}}

		public static LogLevel Fatal
		{	get {return new LogLevel(LOG_LEVEL_FATAL);}}

		public static LogLevel Error
		{	get {return new LogLevel(LOG_LEVEL_ERROR);}}

		public static LogLevel Warning
		{	get {return new LogLevel(LOG_LEVEL_WARNING);}}

		public static LogLevel Informative
		{	get {return new LogLevel(LOG_LEVEL_INFORMATIVE);}}

		public static LogLevel Verbose
		{	get {return new LogLevel(LOG_LEVEL_VERBOSE);}}

		public static bool operator==(LogLevel a, LogLevel b)
		{
			if (a.level == b.level) return true;
			else return false;
		}

		public static bool operator!=(LogLevel a, LogLevel b)
		{
			if (a.level != b.level) return true;
			else return false;
		}

		public static bool operator>(LogLevel a, LogLevel b)
		{
			if (a.level > b.level) return true;
			else return false;
		}

		public static bool operator>=(LogLevel a, LogLevel b)
		{
			if (a.level >= b.level) return true;
			else return false;
		}

		public static bool operator<(LogLevel a, LogLevel b)
		{
			if (a.level < b.level) return true;
			else return false;
		}

		public static bool operator<=(LogLevel a, LogLevel b)
		{
			if (a.level <= b.level) return true;
			else return false;
		}

		public override string ToString()
		{
			return LevelValueToString(level);
		}

		/// <summary>
		/// Letter used in each log line; an unknown value gives a space.
		/// </summary>
		public char ToChar() 
		{ 
			return (LevelValueToChar(level)); 
		}

		/// <summary>
		/// Names are matched case-insensitively; any unknown text yields Unassigned rather than an
		/// error.
		/// </summary>
		public static LogLevel FromString(string levelString)
		{
			return new LogLevel(LevelValueFromString(levelString));
		}
	  
		/// <summary>
		/// Returns the integer itself, so levels that are Equal also hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return (level);
		}

		public override bool Equals(object obj)
		{
			LogLevel log = (LogLevel)obj;

			if (log.level == level) return true;
			else return false;
		}

		static int LevelValueFromString(string logLevelString)
		{
			if (logLevelString.Equals(LOG_LEVEL_STRING_REQUIRED, StringComparison.InvariantCultureIgnoreCase)) return LOG_LEVEL_REQUIRED;
			if (logLevelString.Equals(LOG_LEVEL_STRING_FATAL, StringComparison.InvariantCultureIgnoreCase)) return LOG_LEVEL_FATAL;
			if (logLevelString.Equals(LOG_LEVEL_STRING_ERROR, StringComparison.InvariantCultureIgnoreCase)) return LOG_LEVEL_ERROR;
			if (logLevelString.Equals(LOG_LEVEL_STRING_WARNING, StringComparison.InvariantCultureIgnoreCase)) return LOG_LEVEL_WARNING;
			if (logLevelString.Equals(LOG_LEVEL_STRING_INFORMATIVE, StringComparison.InvariantCultureIgnoreCase)) return LOG_LEVEL_INFORMATIVE;
			if (logLevelString.Equals(LOG_LEVEL_STRING_VERBOSE, StringComparison.InvariantCultureIgnoreCase)) return LOG_LEVEL_VERBOSE;
			if (logLevelString.Equals(LOG_LEVEL_STRING_UNASSIGNED, StringComparison.InvariantCultureIgnoreCase)) return LOG_LEVEL_UNASSIGNED;
			else return LOG_LEVEL_UNASSIGNED;
		}

		static string LevelValueToString(int logLevelValue)
		{
			switch (logLevelValue)
			{
				case LOG_LEVEL_REQUIRED:		return (LOG_LEVEL_STRING_REQUIRED);
				case LOG_LEVEL_FATAL:			return (LOG_LEVEL_STRING_FATAL);
				case LOG_LEVEL_ERROR:			return (LOG_LEVEL_STRING_ERROR);
				case LOG_LEVEL_WARNING:			return (LOG_LEVEL_STRING_WARNING);
				case LOG_LEVEL_INFORMATIVE:		return (LOG_LEVEL_STRING_INFORMATIVE);
				case LOG_LEVEL_VERBOSE:			return (LOG_LEVEL_STRING_VERBOSE);
				case LOG_LEVEL_UNASSIGNED:		return (LOG_LEVEL_STRING_UNASSIGNED);
				default:						return (LOG_LEVEL_STRING_UNASSIGNED);
			}
		}

		static char LevelValueToChar(int logLevelValue)
		{
			switch (logLevelValue)
			{
				case LOG_LEVEL_REQUIRED:		return (LOG_LEVEL_CHAR_REQUIRED);
				case LOG_LEVEL_FATAL:			return (LOG_LEVEL_CHAR_FATAL);
				case LOG_LEVEL_ERROR:			return (LOG_LEVEL_CHAR_ERROR);

				case LOG_LEVEL_WARNING:			return (LOG_LEVEL_CHAR_WARNING);
				case LOG_LEVEL_INFORMATIVE:		return (LOG_LEVEL_CHAR_INFORMATIVE);
				case LOG_LEVEL_VERBOSE:			return (LOG_LEVEL_CHAR_VERBOSE);
				case LOG_LEVEL_UNASSIGNED:		return (LOG_LEVEL_CHAR_UNASSIGNED);
				default:						return (LOG_LEVEL_CHAR_UNASSIGNED);
			}
		}

		/// <summary>
		/// Severity order: Unassigned (-1) &lt; Required (0) &lt; Fatal (1) &lt; Error (2) &lt;
		/// Warning (3) &lt; Informative (4) &lt; Verbose (5); a higher threshold lets more detail
		/// through.
		/// </summary>
		const int LOG_LEVEL_UNASSIGNED		= -1;
		const int LOG_LEVEL_REQUIRED		= 0;
		const int LOG_LEVEL_FATAL			= 1;
		const int LOG_LEVEL_ERROR			= 2;
		const int LOG_LEVEL_WARNING			= 3;
		const int LOG_LEVEL_INFORMATIVE		= 4;
		const int LOG_LEVEL_VERBOSE			= 5;

		const string LOG_LEVEL_STRING_UNASSIGNED	= "Unassigned";
		const string LOG_LEVEL_STRING_REQUIRED		= "Required";
		const string LOG_LEVEL_STRING_FATAL			= "Fatal";
		const string LOG_LEVEL_STRING_ERROR			= "Error";
		const string LOG_LEVEL_STRING_WARNING		= "Warning";
		const string LOG_LEVEL_STRING_INFORMATIVE	= "Informative";
		const string LOG_LEVEL_STRING_VERBOSE		= "Verbose";

		const char LOG_LEVEL_CHAR_UNASSIGNED	= ' ';
		const char LOG_LEVEL_CHAR_REQUIRED		= 'R';
		const char LOG_LEVEL_CHAR_FATAL		= 'F';
		const char LOG_LEVEL_CHAR_ERROR		= 'E';
		const char LOG_LEVEL_CHAR_WARNING		= 'W';
		const char LOG_LEVEL_CHAR_INFORMATIVE	= 'I';
		const char LOG_LEVEL_CHAR_VERBOSE		= 'V';

		#region Member Data
		/// <summary>
		/// Value kept by the parameterless constructor.
		/// </summary>
		int level = LOG_LEVEL_ERROR;
		#endregion
	}
}
