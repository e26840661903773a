// Stand-in for the maker's library RSLogger: a logger whose levels the writer enables, and the
// manager that hands out the loggers. Only the members that SoltaTix calls.
using System;

namespace RSLogger
{
	public enum LogLevels
	{
		Fatal,
		Error,
		Warn,
		Info,
		Debug
	}

	public abstract class IRSLogger
	{
		public abstract bool IsFatalEnabled { get; }
		public abstract bool IsErrorEnabled { get; }
		public abstract bool IsWarnEnabled { get; }
		public abstract bool IsInfoEnabled { get; }
		public abstract bool IsDebugEnabled { get; }

		public abstract void WriteFormat(LogLevels level, Exception ex, String format, params object[] args);

		// a plain message is passed as the argument, so braces in it are not read as format items
		public void Info(String message)
		{
			if (IsInfoEnabled)
				WriteFormat(LogLevels.Info, null, "{0}", message);
		}

		public void Error(String message)
		{
			if (IsErrorEnabled)
				WriteFormat(LogLevels.Error, null, "{0}", message);
		}

		public void Debug(String message)
		{
			if (IsDebugEnabled)
				WriteFormat(LogLevels.Debug, null, "{0}", message);
		}

		public void ErrorFormat(String format, params object[] args)
		{
			if (IsErrorEnabled)
				WriteFormat(LogLevels.Error, null, format, args);
		}
	}

	public interface ILogManager
	{
		IRSLogger GetLogger(string name);
		IRSLogger GetLogger(Type type);
		void Initialize(String configName);
		void SetImmediateFlush(bool value);
		void Shutdown();
	}

	public static class RSLogManager
	{
		static ILogManager manager;

		public static void Initialize<T>(String configName) where T : ILogManager, new()
		{
			manager = new T();
			manager.Initialize(configName);
		}

		public static IRSLogger GetLogger(String name)
		{
			return manager.GetLogger(name);
		}
	}
}
