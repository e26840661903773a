// Stand-in for Microsoft's WebView2 bootstrapper (MicrosoftEdgeWebview2Setup.exe), which can't be had here.
// On "/silent /install" it does what the real setup does for the code that reads it: it registers a
// runtime version as the "pv" value of the WebView2 runtime's EdgeUpdate client key and exits 0.
using System;
using System.Linq;

namespace MicrosoftEdgeWebview2Setup
{
	public class MicrosoftEdgeWebview2Setup
	{
		const string runtimeClientKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
		const string runtimeVersion = "131.0.2903.70";

		public static int Main(string[] args)
		{
			if (!args.Contains("/install", StringComparer.OrdinalIgnoreCase))
			{
				Console.Error.WriteLine("usage: MicrosoftEdgeWebview2Setup.exe [/silent] /install");
				return 1;
			}

			Microsoft.Win32.Registry.SetValue(runtimeClientKey, "pv", runtimeVersion);
			if (!args.Contains("/silent", StringComparer.OrdinalIgnoreCase))
				Console.WriteLine("WebView2 runtime " + runtimeVersion + " installed");
			return 0;
		}
	}
}
