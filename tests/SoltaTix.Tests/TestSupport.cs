using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ManagedInterfaces;
using RSLogger;
using SoltaTix;
using Xunit;

// the tests share the process's globals (ManagedData, the working folder, the registry folder)
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoltaTix.Tests
{
	static class TestFolders
	{
		public static string create()
		{
			string folder = Path.Combine(Path.GetTempPath(), "SoltaTix.Tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		// a shell script with its run bit, which Mono starts like a program
		public static string writeProgram(string folder, string fileName, string script)
		{
			string path = Path.Combine(folder, fileName);
			File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
			Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
			return path;
		}
	}

	// takes the local and the server log, as SoltaTix does in run()
	class TestLog : ISetupLogger, ILoggingAPI
	{
		public readonly List<string> errors = new List<string>();

		public static TestLog install()
		{
			TestLog log = new TestLog();
			ManagedData.g_localLogger = log;
			ManagedData.g_serverLogAPI = log;
			return log;
		}

		public void logError(String text) { errors.Add(text); }
		public void logInfo(String text) { }
		public void reportError(String message) { errors.Add(message); }
		public void reportInfo(String message) { }
	}

	// hands out one setup log in a folder of the tests', as SoltaTixLoggerManager does in the setup logs folder
	class TestLogManager : ILogManager
	{
		IRSLogger logger;

		public IRSLogger GetLogger(string name) { return logger; }
		public IRSLogger GetLogger(Type type) { return logger; }
		public void Initialize(String configName) { logger = new SoltaTixLogger(Path.Combine(TestFolders.create(), "Log_setup.txt")); }
		public void SetImmediateFlush(bool value) { }
		public void Shutdown() { }
	}
}
