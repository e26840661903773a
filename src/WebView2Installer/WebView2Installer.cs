/*
 * Installs the WebView2 runtime silently unless it is already present. Presence is detected from
 * the "pv" value under the EdgeUpdate client key. Before Main runs, the static constructor records
 * the initial version and whether a log value exists under either the Tormera or the BelsaTra key.
 * Main then runs MicrosoftEdgeWebview2Setup.exe with /silent /install, waits for it, and logs the
 * exit code and duration to a single registry value.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace WebView2Installer
{
	/* https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/distribution?tabs=dotnetcsharp#detect-if-a-webview2-runtime-is-already-installed */
	public class WebView2Installer
	{
		public static string InitialWebView2Version {get; private set;} = string.Empty;
		public static bool InstallerAlreadyRun {get; private set;} = false;

		/// <summary>
		/// Runs before the first member is used, so both values describe the state before Main
		/// writes any log entry.
		/// </summary>
		static WebView2Installer()
		{
			InitialWebView2Version = getWebView2Version();
			InstallerAlreadyRun = findLogMessage(newInstallerRegKey) || findLogMessage(oldInstallerRegKey);
		}

		const string oldInstallerRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\BelsaTra";
		const string newInstallerRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Tormera";
		const string installerRegValue = @"WebViewInstallation";

		/// <summary>
		/// Overwrites one value each time, so only the latest message, prefixed with the local
		/// time, is kept; write failures such as missing rights to HKLM are ignored.
		/// </summary>
		private static void logMessage(string message)
		{
			try 
			{
				Microsoft.Win32.Registry.SetValue(newInstallerRegKey, installerRegValue, DateTime.Now.ToString() + "  " + message);
			}
			catch (Exception) {}
		}

		private static bool findLogMessage(string regKey)
		{
			// GetValue returns null when the key or the value is absent, so this is true only if
			// the value exists.
			return Microsoft.Win32.Registry.GetValue(regKey, installerRegValue, null) != null;
		}

		public static string getWebView2Version()
		{
			try 
			{
				// Reads the machine-wide key (WOW6432Node on 64-bit Windows, else the plain one),
				// then the per-user key; a missing value or a read error yields an empty string.
				const string clientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
				return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\" + clientKey, "pv", null) as string
					?? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + clientKey, "pv", null) as string
					?? Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\" + clientKey, "pv", null) as string ?? string.Empty;
			}
			catch (Exception) {}
			return string.Empty;
		}

		public static bool isWebView2Installed()
		{
			return !string.IsNullOrEmpty(getWebView2Version());
		}

		[STAThread]
		public static void Main(string[] args)
		{
			Thread.CurrentThread.Name = "UI";

			if (isWebView2Installed())
			{
				logMessage("WebView2 already installed, pv=" + getWebView2Version());
				return;
			}

			ProcessStartInfo procStartInfo = new ProcessStartInfo();
			procStartInfo.CreateNoWindow = false;
			procStartInfo.UseShellExecute = false;
			procStartInfo.FileName = @"MicrosoftEdgeWebview2Setup.exe";
			procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			procStartInfo.Arguments = @"/silent /install";
			var startTime = DateTime.Now;
			try
			{
				// Create Process
				using (var webview2Installation = Process.Start(procStartInfo))
				{
					// Waits with no timeout; the duration is truncated to whole seconds, so 47.9 s
					// is logged as 47.
					webview2Installation.WaitForExit();
					logMessage(string.Format("Finished with exit code {0} in {1} seconds", webview2Installation.ExitCode, (int)(DateTime.Now - startTime).TotalSeconds));
				}
			}
			catch (Exception ex)
			{
				// Start failures, such as the setup file not being found, are logged with the
				// elapsed time; Main returns normally in every case.
				logMessage(string.Format("ERROR '{0}' in {1} seconds", ex.Message, (int)(DateTime.Now - startTime).TotalSeconds));
			}
		}
	}
}
