/*
 * Runs the WebView2Installer entry point with a shell script named as the setup and checks the
 * note it leaves in the registry. Depending on the case, the note holds the exit code of a setup
 * it ran, the version of a runtime already present, or an error when no setup can start.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SoltaTix.Tests
{
	public class WebView2InstallerTests
	{
		const string runtimeKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

		// Mono keeps HKLM in files where MONO_REGISTRY_PATH points: a folder of the tests' own,
		// set before the first registry access of the process
		static WebView2InstallerTests()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TestFolders.create());
		}

		static string runInstallerIn(string folder)
		{
			string workingFolder = Environment.CurrentDirectory;
			// The working folder is set to where the script was written. It is restored in finally
			// because the whole process shares it.
			Environment.CurrentDirectory = folder;
			try
			{
				// Main names its thread, which a thread allows once
				Thread installer = new Thread(() => WebView2Installer.WebView2Installer.Main(new string[0]));
				installer.Start();
				installer.Join();
			}
			finally
			{
				Environment.CurrentDirectory = workingFolder;
			}
			return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tormera", "WebViewInstallation", null) as string;
		}

		[Fact]
		public void setupIsRunWhenTheRuntimeIsMissingAndItsExitCodeNoted()
		{
			Registry.LocalMachine.DeleteSubKeyTree(runtimeKey, false);
			string folder = TestFolders.create();
			// The script exits with 7 only when given exactly /silent /install, so a noted 7 shows
			// which arguments the installer passed.
			TestFolders.writeProgram(folder, "MicrosoftEdgeWebview2Setup.exe", "[ \"$*\" = \"/silent /install\" ] && exit 7");

			Assert.Contains("Finished with exit code 7 in ", runInstallerIn(folder));
		}

		[Fact]
		public void installedRuntimeIsNotedWithItsVersion()
		{
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + runtimeKey, "pv", "120.0.1.2");
			string folder = TestFolders.create();
			// Exit code 9 would appear in the note if the setup were run, but only the version is
			// expected.
			TestFolders.writeProgram(folder, "MicrosoftEdgeWebview2Setup.exe", "exit 9");

			Assert.EndsWith("WebView2 already installed, pv=120.0.1.2", runInstallerIn(folder));
		}

		[Fact]
		public void setupThatCannotStartIsNotedAsError()
		{
			Registry.LocalMachine.DeleteSubKeyTree(runtimeKey, false);

			Assert.Contains("ERROR '", runInstallerIn(TestFolders.create()));
		}
	}
}
