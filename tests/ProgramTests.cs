/*
 * Runs the built exe under mono, as a user would, in a fresh temporary working directory where its
 * log appears. SSD_DEVICE points the stub tools at a text file that stands for the drive. Run
 * answers the key prompt, captures standard output in output and returns the exit code. The tests
 * check exit codes, log text, the drive file, and that the helper directory beside the exe is
 * removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IntelSSD2500rFW.Tests
{
	/// <summary>
	/// Starts the built exe with mono as a user does; the tests of one class never run in parallel,
	/// which the helper directory beside the exe needs.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntelSSD2500rFW.exe");
		readonly string workDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		string output;

		public ProgramTests()
		{
			Directory.CreateDirectory(workDirectory);
		}

		public void Dispose()
		{
			Directory.Delete(workDirectory, true);
		}

		string LogText
		{
			get { return File.ReadAllText(Path.Combine(workDirectory, "IntelSSD2500rFW.log")); }
		}

		bool HelperDirectoryLeft
		{
			get { return Directory.Exists(Path.Combine(Path.GetDirectoryName(Exe), "IntelSSD2500rFW")); }
		}

		string Drive(string lines)
		{
			string drive = Path.Combine(workDirectory, "sda");
			File.WriteAllText(drive, lines);
			return drive;
		}

		int Run(string drive, string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Exe, arguments));
			start.WorkingDirectory = workDirectory;
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			// Drops any inherited SSD_DEVICE, so a null drive means no drive: the smartctl stub
			// then reports "No such device" and returns 2.
			start.EnvironmentVariables.Remove("SSD_DEVICE");
			if (drive != null)
				start.EnvironmentVariables["SSD_DEVICE"] = drive;

			using (Process process = Process.Start(start))
			{
				// Sends a newline for the key prompt and closes input so the run can finish.
				process.StandardInput.WriteLine();
				process.StandardInput.Close();
				// Reads all output before WaitForExit; waiting first can deadlock once the pipe
				// buffer fills.
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		[Fact]
		public void HelpPrintsUsageAndWaitsForAKey()
		{
			Assert.Equal(0, Run(null, "-h"));
			Assert.Contains("IntelSSD2500rFW.exe [option]", output);
			Assert.Contains("Press any key to continue...", output);
		}

		[Fact]
		public void LoggingWritesAFreshLogEachRun()
		{
			Run(null, "-l -h");
			// The second run uses slash-style, uppercase options; "Release Notes" appearing only
			// once shows each run replaces the log rather than appending.
			Run(null, "/L /?");

			string log = LogText;

			Assert.Contains(" R Release Notes", log);
			Assert.Equal(log.IndexOf("Release Notes"), log.LastIndexOf("Release Notes"));
		}

		[Fact]
		public void FirmwareCheckFindsLXDiUpToDate()
		{
			Assert.Equal(1, Run(Drive("Device Model:     INTEL SSD 2500r\nFirmware Version: LXDi\n"), "-l"));
			Assert.Contains("R Device Model:     INTEL SSD 2500r", LogText);
			Assert.Contains("Existing firmware version LXDi is up-to-date.", LogText);
			Assert.False(HelperDirectoryLeft);
		}

		[Fact]
		public void FirmwareCheckErrors()
		{
			Assert.Equal(5, Run(Drive("Firmware Version: LZZi\n"), "-l"));
			// With no drive, smartctl64.exe returns 2, which the exe logs and turns into exit code
			// 3.
			Assert.Equal(3, Run(null, "-l"));
			Assert.Contains("smartctl64.exe returned error code 2.", LogText);
			Assert.Equal(3, Run(Drive("Device Model:     INTEL SSD 2500r\n"), "-l"));
			Assert.False(HelperDirectoryLeft);
		}

		[Fact]
		public void FirmwareUpdateMovesLWDiToLXDi()
		{
			string drive = Drive("Device Model:     INTEL SSD 2500r\nFirmware Version: LWDi\n");

			// The irmfuu stub rewrites the drive file from LWDi to LXDi, so the next run finds it
			// up to date and returns 1.
			Assert.Equal(0, Run(drive, "-l"));
			Assert.Contains("Firmware installation successful.", LogText);
			Assert.Contains("Firmware Version: LXDi", File.ReadAllText(drive));
			Assert.Equal(1, Run(drive, "-l"));
			Assert.False(HelperDirectoryLeft);
		}
	}
}
