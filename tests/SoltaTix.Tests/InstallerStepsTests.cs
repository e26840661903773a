/*
 * Drives the InstallerSteps download. One test serves an archive from a local HTTP listener and
 * checks the file on disk. The other calls the private download step by reflection and reads back
 * how the step ended. Each test instance installs a fresh TestLog, whose errors the assertions
 * search.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RSLogger;
using SoltaTixManaged;
using Xunit;

namespace SoltaTix.Tests
{
	public class InstallerStepsTests
	{
		readonly TestLog log = TestLog.install();

		// SoltaTix starts the log manager before it makes the steps
		static InstallerStepsTests()
		{
			RSLogManager.Initialize<TestLogManager>(SoltaTixLoggerManager.mainLoggerName);
		}

		InstallerSteps createSteps(string archivePath)
		{
			CiceApp iceApp = new CiceApp(Path.Combine(TestFolders.create(), "Log_msi.txt"));
			return new InstallerSteps(iceApp, TestFolders.create(), archivePath, false, log);
		}

		// a server on this machine that answers one request with the archive
		static string serveOnce(byte[] archive)
		{
			// Listening on port 0 lets the system pick a free port, which is read and then
			// released so the HttpListener can take it.
			TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
			freePort.Start();
			int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
			freePort.Stop();

			HttpListener server = new HttpListener();
			server.Prefixes.Add("http://localhost:" + port + "/");
			server.Start();
			// Answers a single request with the bytes and a matching length, then stops the
			// listener.
			Task.Run(() =>
			{
				HttpListenerContext context = server.GetContext();
				context.Response.ContentLength64 = archive.Length;
				context.Response.OutputStream.Write(archive, 0, archive.Length);
				context.Response.Close();
				server.Stop();
			});
			return "http://localhost:" + port + "/SoltaTixArchive.exe";
		}

		[Fact]
		public async Task downloadReplacesAnOlderLongerArchive()
		{
			string archivePath = Path.Combine(TestFolders.create(), "SoltaTixArchive.exe");
			// The old file has 27 characters and the new archive 11 bytes, so any bytes left over
			// from the old file would make the comparison fail.
			File.WriteAllText(archivePath, "an older and longer archive");
			byte[] archive = Encoding.ASCII.GetBytes("new archive");

			await createSteps(archivePath).downloadArchive(serveOnce(archive), archivePath, CancellationToken.None);

			Assert.Equal(archive, File.ReadAllBytes(archivePath));
		}

		// the download step is private and polled by the timer, whose logging needs the WPF application
		[Fact]
		public async Task archiveThatCannotBeWrittenEndsTheDownloadStep()
		{
			string archivePath = Path.Combine(TestFolders.create(), "missing", "SoltaTixArchive.exe");
			InstallerSteps steps = createSteps(archivePath);
			BindingFlags privateMember = BindingFlags.Instance | BindingFlags.NonPublic;

			await (Task)typeof(InstallerSteps).GetMethod("downloadAndCheckArchive", privateMember)
				.Invoke(steps, new object[] { "http://localhost:1/", archivePath, CancellationToken.None });

			// Reflection copies the reason the method writes into its second argument back into
			// this array, which is why stepAndReason[1] is read after the call.
			object[] stepAndReason = { InstallStep.DownloadSetupArchive, ExitReason.Success };
			Assert.True((bool)typeof(InstallerSteps).GetMethod("isStepFinished", privateMember).Invoke(steps, stepAndReason));
			Assert.Equal(ExitReason.CannotDownloadArchive, stepAndReason[1]);
			Assert.Contains(log.errors, error => error.StartsWith("Archive download error"));
		}
	}
}
