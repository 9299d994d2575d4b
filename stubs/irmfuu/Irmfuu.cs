// Stand-in for the firmware updater irmfuu_7.0.2_win32.exe, a vendor tool for an SSD that these
// machines lack. The module IRMFUU_<from>_<to>.dll in FirmwareModules beside this exe names the
// update, which is applied to the drive file named by SSD_DEVICE (see stubs/sda).
using System;
using System.IO;

namespace Irmfuu
{
	class Program
	{
		const string FIRMWARE_LINE = "Firmware Version:";

		static int Main()
		{
			string modulesDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmwareModules");
			string[] modules = Directory.Exists(modulesDirectory) ? Directory.GetFiles(modulesDirectory, "IRMFUU_*_*.dll") : new string[0];

			if (modules.Length == 0)
			{
				Console.WriteLine("irmfuu: no firmware module in {0}.", modulesDirectory);
				return 71;
			}

			// IRMFUU_<from>_<to>
			string[] versions = Path.GetFileNameWithoutExtension(modules[0]).Split('_');
			string drive = Environment.GetEnvironmentVariable("SSD_DEVICE");
			string[] lines = File.Exists(drive) ? File.ReadAllLines(drive) : new string[0];

			for (int i = 0; i < lines.Length; i++)
			{
				if (!lines[i].StartsWith(FIRMWARE_LINE))
					continue;

				string firmware = lines[i].Substring(FIRMWARE_LINE.Length).Trim();

				if (firmware.Equals(versions[2]))
				{
					Console.WriteLine("irmfuu: firmware {0} is already up to date.", firmware);
					return 64;
				}

				if (firmware.Equals(versions[1]))
				{
					lines[i] = string.Format("{0} {1}", FIRMWARE_LINE, versions[2]);
					File.WriteAllLines(drive, lines);
					Console.WriteLine("irmfuu: firmware updated from {0} to {1}.", versions[1], versions[2]);
					return 0;
				}
			}

			Console.WriteLine("irmfuu: no drive at firmware {0} found.", versions[1]);
			return 1;
		}
	}
}
