// Stand-in for the framework's System.Management (WMI), a Windows service that these machines lack
// and that Mono does not implement. It answers the one query that IntelSSD2500rFW makes,
// "SELECT OSArchitecture FROM Win32_OperatingSystem", from the running operating system.
using System.Collections.Generic;

namespace System.Management
{
	public class ManagementObjectSearcher : IDisposable
	{
		public ManagementObjectSearcher(string scope, string query) { }

		public List<ManagementObject> Get()
		{
			ManagementObject operatingSystem = new ManagementObject();

			operatingSystem.Properties["OSArchitecture"] = new PropertyData(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");

			return new List<ManagementObject> { operatingSystem };
		}

		public void Dispose() { }
	}

	public class ManagementObject : IDisposable
	{
		public readonly Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();

		public void Dispose() { }
	}

	public class PropertyData
	{
		public PropertyData(object value) { Value = value; }

		public object Value { get; private set; }
	}
}
