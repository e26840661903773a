/*
 * Tests CiceApp's step handling on a Unix-like system, using /bin/sh and /bin/sleep as step
 * programs. Each test polls the step the way the installer's timer does. Some tests feed results
 * straight through runStep, because exit codes end at 255. Other tests check how the install
 * folder is set and whether Tormera is alive. Each test gets a fresh CiceApp and log.
 */
using System;
using System.Diagnostics;
using System.IO;
using SoltaTixManaged;
using Xunit;

namespace SoltaTix.Tests
{
	public class CiceAppTests
	{
		readonly TestLog log = TestLog.install();
		readonly CiceApp iceApp = new CiceApp(Path.Combine(TestFolders.create(), "Log_msi.txt"));

		/// <summary>
		/// Polls every 50 ms and fails the test after 20 seconds.
		/// </summary>
		static void waitUntil(Func<bool> ended, string what)
		{
			Stopwatch waited = Stopwatch.StartNew();
			while (!ended())
			{
				Assert.True(waited.Elapsed < TimeSpan.FromSeconds(20), what + " did not end");
				System.Threading.Thread.Sleep(50);
			}
		}

		// polls the step as InstallerSteps does on its timer; its success once it has ended
		bool waitForStep(InstallStep step)
		{
			bool success = false;
			waitUntil(() => iceApp.isProcessThreadStepFinished(step, ref success), "the step");
			return success;
		}

		[Theory]
		[InlineData(0, true)]
		[InlineData(2, false)]
		public void programStepSucceedsOnlyWithExitCodeZero(int exitCode, bool success)
		{
			// The shell exits with the given code, which becomes the step's result.
			Assert.True(iceApp.launchProcess("/bin/sh", "-c \"exit " + exitCode + "\"", false));

			Assert.Equal(success, waitForStep(InstallStep.UnpackSetupArchive));
		}

		// Linux exit codes end at 255: these results come straight from the step's worker
		[Theory]
		[InlineData(InstallStep.MSI, 3010, true)]
		[InlineData(InstallStep.RunVCRedistInstaller_x86, 1638, true)]
		[InlineData(InstallStep.RunNetCoreInstaller, 1638, false)]
		public void restartNeededSucceedsAndNewerVersionOnlyForVCRedist(InstallStep step, int result, bool success)
		{
			iceApp.runStep("step", null, () => result);

			Assert.Equal(success, waitForStep(step));
		}

		[Fact]
		public void stepEndsOnlyWhenItsProgramEndsOrIsStopped()
		{
			bool success = true;
			Assert.True(iceApp.launchProcess("/bin/sleep", "30", false));
			// Gives the program time to start, so the next check sees it still running.
			System.Threading.Thread.Sleep(200);
			Assert.False(iceApp.isProcessThreadStepFinished(InstallStep.RunVCRedistInstaller_x64, ref success));

			iceApp.stopProcessThreadStep(InstallStep.RunVCRedistInstaller_x64);

			// The killed program ends with a non-zero code, so the step fails.
			Assert.False(waitForStep(InstallStep.RunVCRedistInstaller_x64));
		}

		[Fact]
		public void programThatCannotStartFailsTheStepAndIsReported()
		{
			string missingProgram = Path.Combine(TestFolders.create(), "NetCoreRuntime.exe");

			Assert.False(iceApp.launchProcess(missingProgram, "/quiet", false));
			Assert.Contains(log.errors, error => error.StartsWith("Cannot start '" + missingProgram + "'"));
		}

		[Fact]
		public void welcomePageFolderReplacesTheExpandedDefault()
		{
			string programFiles = TestFolders.create();
			// Points ProgramFiles at a test folder, so the expanded default is known.
			Environment.SetEnvironmentVariable("ProgramFiles", programFiles);

			iceApp.setDefaultInstallationFolder(@"%ProgramFiles%\Tormera\Tormera One");
			Assert.Equal(programFiles + @"\Tormera\Tormera One", iceApp.getInstallDir());

			iceApp.setMainPageData("/chosen/Tormera");
			Assert.Equal("/chosen/Tormera", iceApp.getInstallDir());
		}

		[Fact]
		public void tormeraIsAliveWhileItsProcessRuns()
		{
			string installDir = TestFolders.create();
			// The script loops until a file named quit appears in its working folder, which
			// startProgram sets to the install folder.
			TestFolders.writeProgram(installDir, "Tormera.exe", "while [ ! -f quit ]; do sleep 0.1; done");
			iceApp.setMainPageData(installDir);

			Assert.True(iceApp.startTormeraApp());
			Assert.True(iceApp.isTormeraAlive());

			File.WriteAllText(Path.Combine(installDir, "quit"), string.Empty);
			// Creating the quit file ends the script, and with it isTormeraAlive.
			waitUntil(() => !iceApp.isTormeraAlive(), "Tormera");
		}
	}
}
