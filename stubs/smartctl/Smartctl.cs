// Stand-in for smartmontools' smartctl, embedded as smartctl64.exe and smartctl32.exe, whose Windows
// builds do not run here. The drive it reads is a text file of smartctl's identity lines named by the
// environment variable SSD_DEVICE (see stubs/sda), since these machines lack the SSD.
using System;
using System.IO;

namespace Smartctl
{
	class Program
	{
		static int Main(string[] args)
		{
			string device = args.Length > 0 ? args[args.Length - 1] : string.Empty;
			string drive = Environment.GetEnvironmentVariable("SSD_DEVICE");

			if (!File.Exists(drive))
			{
				Console.WriteLine("Smartctl open device: {0} failed: No such device", device);
				return 2;
			}

			Console.WriteLine("smartctl stand-in (IntelSSD2500rFW stubs) reading {0} from {1}", device, drive);
			Console.WriteLine();
			Console.WriteLine("=== START OF INFORMATION SECTION ===");

			foreach (string line in File.ReadAllLines(drive))
				Console.WriteLine(line);

			return 0;
		}
	}
}
