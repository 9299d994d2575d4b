/*
 * Tests Log and LogLevel by opening the log on a fresh temporary file at a chosen level, writing
 * messages, and reading the file back line by line. Each test instance gets its own file, which
 * Dispose deletes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace IntelSSD2500rFW.Tests
{
	public class LogTests : IDisposable
	{
		readonly string logFile = Path.GetTempFileName();

		public void Dispose()
		{
			File.Delete(logFile);
		}

		/// <summary>
		/// Returns no lines when the file is missing, so a log that wrote nothing reads as empty.
		/// </summary>
		string[] Lines()
		{
			return File.Exists(logFile) ? File.ReadAllLines(logFile) : new string[0];
		}

		[Fact]
		public void KeepsMessagesUpToTheLevelInTheLogForm()
		{
			Log.Open(logFile, LogLevel.Error);
			Log.Write("too detailed", "ctx", LogLevel.Informative);
			Log.Write("kept error", "ctx", LogLevel.Error);
			Log.Write("kept required", string.Empty, LogLevel.Required);

			string[] lines = Lines();

			Assert.Equal(2, lines.Length);
			Assert.Matches(new Regex(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\.\d{3} E kept error \[ctx\]$"), lines[0]);
			Assert.Matches(new Regex(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\.\d{3} R kept required$"), lines[1]);
		}

		[Fact]
		public void FormatsOnlyWithParameters()
		{
			Log.Open(logFile, LogLevel.Verbose);
			Log.Write("value {0}", string.Empty, LogLevel.Verbose, 42);
			// An empty parameter array must leave "{0}" literal, so formatting happens only when
			// parameters are given.
			Log.Write("braces {0} stay", string.Empty, LogLevel.Verbose, new object[0]);

			string[] lines = Lines();

			Assert.EndsWith(" V value 42", lines[0]);
			Assert.EndsWith(" V braces {0} stay", lines[1]);
		}

		[Fact]
		public void FromStringIgnoresCaseAndUnknownDropsEverything()
		{
			Assert.True(LogLevel.FromString("wArNiNg") == LogLevel.Warning);
			Assert.True(LogLevel.FromString("no such level") == LogLevel.Unassigned);

			// An unknown name becomes Unassigned, and a log opened at that level drops even
			// Required messages.
			Log.Open(logFile, LogLevel.FromString("no such level"));
			Log.Write("dropped", string.Empty, LogLevel.Required);

			Assert.Empty(Lines());
		}
	}
}
