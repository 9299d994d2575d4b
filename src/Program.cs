/*
 * Reads the firmware version of the first disk and, if it matches the one older version the code
 * knows, runs a bundled updater, reporting the outcome as the process exit code. Main parses the
 * -h and -l switches and picks a 32- or 64-bit smartctl build from the architecture WMI reports.
 * It extracts that build from the assembly's embedded resources into a subfolder of the
 * application directory, runs it against /dev/sda, and scans the captured output for the "Firmware
 * Version:" line. Depending on that value it stops or extracts and runs the updater with its
 * module file, and the finally block then deletes the extracted folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;

namespace IntelSSD2500rFW
{
	class Program
	{
		// Return codes
		const int ERROR_SUCCESS = 0;
		const int ERROR_FW_UPTODATE = 1;
		const int ERROR_EXCEPTION = 2;
		const int ERROR_TOOL_FAILURE = 3;
		const int ERROR_UNSUPPORTED_MODEL = 4;
		const int ERROR_UNSUPPORTED_FIRMWARE = 5;

		static int Main(string[] args)
		{
			string targetDirectory = string.Empty;

			try
			{
				bool enableLogging = false;
				bool showHelp = false;

				// Switches match case-insensitively in any order, in '-' or '/' form; any other
				// argument is ignored.
				foreach (string arg in args)
				{
					if (arg.Equals("-h", StringComparison.InvariantCultureIgnoreCase) || 
						arg.Equals("/h", StringComparison.InvariantCultureIgnoreCase) ||
						arg.Equals("-?", StringComparison.InvariantCultureIgnoreCase) ||
						arg.Equals("/?", StringComparison.InvariantCultureIgnoreCase))
						showHelp = true;
					else if (arg.Equals("-l", StringComparison.InvariantCultureIgnoreCase) ||
						arg.Equals("/l", StringComparison.InvariantCultureIgnoreCase))
						enableLogging = true;
				}

				// Logging opens before help is handled, so with both -l and -h the help text is
				// also logged; without -l the log is never opened and every Log.Write is dropped.
				if (enableLogging)
				{
					Log.WriteToConsole = true;
					Log.Open("IntelSSD2500rFW.log", LogLevel.Verbose);
				}

				if (showHelp)
				{
					Log.Write(HelpMessage, "", LogLevel.Required);
					Console.WriteLine(HelpMessage);
					Console.WriteLine("Press any key to continue...");
					Console.ReadKey();
					return ERROR_SUCCESS;
				}

				Log.Write("IntelSSD2500rFW: Running smartmontools for disk model and FW version.", "Main", LogLevel.Required);

				// Determine proper smartmon version to use
				string arch = OSArchitecture;
				string smartTool = string.Empty;

				// "64" is tested first, so "64-bit" selects smartctl64.exe and "32-bit" selects
				// smartctl32.exe. The "[not found]" fallback matches neither and ends the run with
				// 2 before targetDirectory is set, so the finally block has nothing to remove.
				if (arch.Contains("64"))
					smartTool = "smartctl64.exe";
				else if (arch.Contains("32"))
					smartTool = "smartctl32.exe";
				else
				{
					Log.Write("Error: OS Architecture could not be found. Found value = {0}. Expected to contain \"32\" or \"64\".", 
						"", LogLevel.Error, arch);
					return ERROR_EXCEPTION;
				}

				Log.Write("OS Architecture is {0}. Extracting smartmontools exe.", "", LogLevel.Informative, arch);

				// Extract needed files
				string appPath = AppDomain.CurrentDomain.BaseDirectory;

				targetDirectory = Path.Combine(appPath, "IntelSSD2500rFW");

				if (!Directory.Exists(targetDirectory))
					Directory.CreateDirectory(targetDirectory);

				if (!Directory.Exists(targetDirectory))
				{
					Log.Write("Failed to create directory {0}.", "", LogLevel.Error, targetDirectory);
					return ERROR_EXCEPTION;
				}

				string toolPath = Path.Combine(targetDirectory, smartTool);

				// A file already present from an earlier run is reused; the second check turns a
				// still-missing file into exit code 2.
				if (!File.Exists(toolPath))
					ExtractEmbeddedResource(string.Format("IntelSSD2500rFW.{0}", smartTool), toolPath);

				if (!File.Exists(toolPath))
				{
					Log.Write("File extract failed to \"{0}\".", "", LogLevel.Error, toolPath);
					return ERROR_EXCEPTION;
				}

				Log.Write("Extract successful to {0}. Getting HDD model and FW version.", "", LogLevel.Informative, toolPath);

				// Run smartctl to get info
				Process process = new Process();

				process.StartInfo.FileName = toolPath;
				process.StartInfo.Arguments = "-x -T verypermissive /dev/sda";
				process.StartInfo.UseShellExecute = false;
				// Standard output is redirected so it can be read line by line below, which
				// requires UseShellExecute to be false.
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

				List<string> outputLines = new List<string>();
				string directOut = string.Empty;

				process.Start();

				// ReadLine returns null at end of stream; that null is logged but not kept, and
				// blank lines are also dropped, so only lines with text are scanned below.
				do
				{
					directOut = process.StandardOutput.ReadLine();

					Log.Write(directOut, "", LogLevel.Required);

					if (directOut != null && !directOut.Trim().Equals(string.Empty))
						outputLines.Add(directOut);
				}
				while (!process.StandardOutput.EndOfStream);

				// Output is already drained, so this normally returns at once; if the tool is
				// still running after 15 seconds, reading ExitCode throws and the outer catch
				// returns 2.
				process.WaitForExit(15 * 1000);

				// Codes 0 and 4 both count as usable output; any other code returns 3 without
				// scanning the lines.
				if (process.ExitCode == 0 || process.ExitCode == 4)
					Log.Write("{0} returned exit code 0 = success", "", LogLevel.Informative, smartTool);
				else
				{
					Log.Write("{0} returned error code {1}.", "", LogLevel.Informative, smartTool, process.ExitCode);
					return ERROR_TOOL_FAILURE;
				}

				string firmware = string.Empty;

				Log.Write("{0} - BEGIN OUTPUT LINES", "", LogLevel.Required, smartTool);

				foreach (string outputLine in outputLines)
				{
					Log.Write(outputLine, "", LogLevel.Required);

					// Splitting on ':' must give exactly two parts: "Firmware Version: LWDi"
					// yields "LWDi" after trimming, while a value containing another colon is
					// skipped and the scan continues.
					if (outputLine.StartsWith("Firmware Version:", StringComparison.InvariantCultureIgnoreCase))
					{
						string[] parts = outputLine.Split(':');

						if (parts.Length == 2)
						{
							firmware = parts[1].Trim();

							// Every branch below returns, so the first well-formed firmware line
							// decides the result.
							if (firmware.Equals("LXDi", StringComparison.InvariantCultureIgnoreCase))
							{
								Log.Write("Existing firmware version LXDi is up-to-date.", "", LogLevel.Error);
								return ERROR_FW_UPTODATE;
							}
							else if (firmware.Equals("LWDi", StringComparison.InvariantCultureIgnoreCase))
							{
								Log.Write("Existing firmware version LWDi is out-to-date. Attempting to upgrade.", "", LogLevel.Error);

								toolPath = Path.Combine(targetDirectory, "irmfuu_7.0.2_win32.exe");

								if (!File.Exists(toolPath))
									ExtractEmbeddedResource("IntelSSD2500rFW.irmfuu_7.0.2_win32.exe", toolPath);

								if (!File.Exists(toolPath))
								{
									Log.Write("File extract failed to \"{0}\".", "", LogLevel.Error, toolPath);
									return ERROR_EXCEPTION;
								}

								string targetFWModulesDirectory = Path.Combine(targetDirectory, "FirmwareModules");

								if (!Directory.Exists(targetFWModulesDirectory))
									Directory.CreateDirectory(targetFWModulesDirectory);

								if (!Directory.Exists(targetFWModulesDirectory))
								{
									Log.Write("Failed to create directory {0}.", "", LogLevel.Error, targetFWModulesDirectory);
									return ERROR_EXCEPTION;
								}

								string fwmodulesFile = Path.Combine(targetFWModulesDirectory, "IRMFUU_LWDi_LXDi.dll");

								if (!File.Exists(fwmodulesFile))
									ExtractEmbeddedResource("IntelSSD2500rFW.FirmwareModules.IRMFUU_LWDi_LXDi.dll", fwmodulesFile);

								if (!File.Exists(fwmodulesFile))
								{
									Log.Write("File extract failed to \"{0}\".", "", LogLevel.Error, fwmodulesFile);
									return ERROR_EXCEPTION;
								}

								// Process exit codes that we care about:
								// 0 = success
								// 64 = already up to date
								// 71 = firmware file not found

								// Run firmware update
								process = new Process();

								process.StartInfo.FileName = toolPath;
								process.StartInfo.CreateNoWindow = true;
								process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

								process.Start();

								// On timeout Main returns 3 while the updater may still be
								// running; Cleanup then skips any file it cannot delete.
								bool exited = process.WaitForExit(30 * 1000);

								if (!exited)
								{
									Log.Write("{0} timed out after 30 seconds.", "", LogLevel.Error, Path.GetFileName(toolPath));
									return ERROR_TOOL_FAILURE;
								}

								// Code 64 maps to the same result as the LXDi case; 71 and any
								// other nonzero code both return 3 and differ only in the logged
								// text.
								if (process.ExitCode == 0)
								{
									Log.Write("Firmware installation successful.", "", LogLevel.Required);
									return ERROR_SUCCESS;
								}
								else if (process.ExitCode == 64)
								{
									Log.Write("Firmware is up-to-date.", "", LogLevel.Required);
									return ERROR_FW_UPTODATE;
								}
								else if (process.ExitCode == 71)
								{
									Log.Write("Firmware module was not found.", "", LogLevel.Required);
									return ERROR_TOOL_FAILURE;
								}
								else
								{
									Log.Write("Firmware installation failed with exit code {0}.", "", LogLevel.Required, process.ExitCode);
									return ERROR_TOOL_FAILURE;
								}
							}
							else
							{
								Log.Write("Existing firmware version {0} is not recognized.", "", LogLevel.Error, firmware);
								return ERROR_UNSUPPORTED_FIRMWARE;
							}
						}
					}
				}

				// Reached only when no line gave a usable firmware version; after the finally
				// block Main returns 3.
				Log.Write("{0} - END OUTPUT LINES", "", LogLevel.Required, smartTool);
			}
			catch (Exception exc)
			{
				Log.Write("Exception - Msg:\"{0}\" Stack: \"{1}\"", "", LogLevel.Error, exc.Message, exc.StackTrace);
				return ERROR_EXCEPTION;
			}
			finally
			{
				// Runs on every exit from the try, including help and early failures; when
				// targetDirectory is still empty, Directory.Exists is false and nothing is
				// removed.
				if (Directory.Exists(targetDirectory))
					Cleanup(targetDirectory);
			}

			return ERROR_TOOL_FAILURE;
		}

		/// <summary>
		/// Queries WMI for OSArchitecture; with several results the last one wins, an empty value
		/// becomes "[not found]", and any exception, including one from a missing property value,
		/// is printed and also yields "[not found]".
		/// </summary>
		static string OSArchitecture
		{
			get
			{
				try
				{
					ManagementObjectSearcher mySearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT OSArchitecture FROM Win32_OperatingSystem");
					string retval = string.Empty;

					foreach (ManagementObject mObj in mySearcher.Get())
					{
						//Note: Workaround for Win2K - OSArchitecture not listed in WMI
						if (mObj.Properties["OSArchitecture"].Value.ToString() != null)
						{
							retval = mObj.Properties["OSArchitecture"].Value.ToString().Trim();
						}

						mObj.Dispose();
					}

					mySearcher.Dispose();

					return retval.Equals(string.Empty) ? "[not found]" : retval;
				}
				catch (Exception exc)
				{
					Console.WriteLine("Exception getting OSArchitecture - Msg:\"{0}\" Stack:\"{1}\"", exc.Message, exc.StackTrace);
					return "[not found]";
				}
			}
		}

		/// <summary>
		/// Replaces the target file with a copy of the named manifest resource, read in 4096-byte
		/// blocks. If the resource name is not found, the stream is null and Read throws; the
		/// exception is printed and rethrown, and Main turns it into exit code 2.
		/// </summary>
		static void ExtractEmbeddedResource(string resourceName, string filename)
		{
			FileStream outputFile = null;
			Stream resourceStream = null;

			try
			{
				if (File.Exists(filename))
					File.Delete(filename);

				outputFile = new FileStream(filename, FileMode.Create);

				resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
				byte[] buffer = new byte[4096];

				int bytesRead;

				while ((bytesRead = resourceStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					outputFile.Write(buffer, 0, bytesRead);
				}
			}
			catch (Exception exc)
			{
				Console.WriteLine(exc.Message);
				throw exc;
			}
			finally
			{
				if (outputFile != null)
					outputFile.Close();

				if (resourceStream != null)
					resourceStream.Close();
			}
		}

		/// <summary>
		/// Deletes every file in the tree, then the tree itself; each failure is swallowed so
		/// nothing can throw out of Main's finally block and replace its return code.
		/// </summary>
		static void Cleanup(string path)
		{
			string[] files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);

			foreach (string file in files)
			{
				try
				{
					File.Delete(file);
				}
				catch { }
			}

			try
			{
				Directory.Delete(path, true);
			}
			catch { }
		}

		/// <summary>
		/// Usage text shown for -h; it is also logged when -l is given.
		/// </summary>
		static string HelpMessage
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				sb.AppendLine("Release Notes - Intel 2500r SSD Firmware Installer - IntelSSD2500rFW.exe");
				sb.AppendLine("------------------------------------------------------------------------");
				sb.AppendLine("");
				sb.AppendLine(" Usage:");
				sb.AppendLine("");
				sb.AppendLine("     IntelSSD2500rFW.exe [option]");
				sb.AppendLine("");
				sb.AppendLine(" Options:");
				sb.AppendLine("");
				sb.AppendLine("     -h or -?           displays this message");
				sb.AppendLine("     -l                 log to IntelSSD2500rFW.log");
				sb.AppendLine("");
				sb.AppendLine(" Return Codes:");
				sb.AppendLine("");
				sb.AppendLine("     0  success");
				sb.AppendLine("     1  up-to-date");
				sb.AppendLine("     2  an application exception occurred (see IntelSSD2500rFW.log)");
				sb.AppendLine("     3  firmware update tool failure");
				sb.AppendLine("     4  device or firmware is not supported");
				sb.AppendLine("");
				sb.AppendLine("     Note: Details for codes 2-4 can be found by re-running with -l and see IntelSSD2500rFW.log for details.");
				sb.AppendLine("");

				return sb.ToString();
			}
		}
	}
}
