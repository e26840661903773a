/*
 * Checks that SoltaTixLogger drops Info, writes Debug text with its braces untouched and fills in
 * ErrorFormat arguments, one line for each entry.
 */
using System.IO;
using RSLogger;
using Xunit;

namespace SoltaTix.Tests
{
	public class SoltaTixLoggerTests
	{
		[Fact]
		public void setupLogWritesOnlyTheLevelsItEnables()
		{
			string logFile = Path.Combine(TestFolders.create(), "Log_setup.txt");
			IRSLogger logger = new SoltaTixLogger(logFile);

			logger.Info("not written");
			logger.Debug("debug {braces}");
			logger.ErrorFormat("error {0}", 42);

			string[] lines = File.ReadAllLines(logFile);
			Assert.Equal(2, lines.Length);
			// In each line the level name stands between spaces before the message.
			Assert.Contains(" Debug debug {braces} ", lines[0]);
			Assert.Contains(" Error error 42 ", lines[1]);
		}
	}
}
