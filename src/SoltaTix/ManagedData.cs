using System;
using ManagedInterfaces;

namespace SoltaTix
{
	// the setup's local log, as SoltaTix writes it
	public interface ISetupLogger
	{
		void logError(String text);
		void logInfo(String text);
	}

	// what SoltaTix hands to its core (CiceApp): the local log, the server log and the captions of the MSI's messages
	public static class ManagedData
	{
		public static ISetupLogger g_localLogger;
		public static ILoggingAPI g_serverLogAPI;

		public static String g_MSIMessageCaption_FatalError;
		public static String g_MSIMessageCaption_Error;
		public static String g_MSIMessageCaption_Warning;
	}
}
