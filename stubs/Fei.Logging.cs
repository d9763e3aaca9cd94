// Stand-in for the vendor logging library (Fei.Logging / Rendario.Logging, not available):
// writes the messages to System.Diagnostics.Trace.
namespace Fei.Logging
{
	public enum LogSeverity
	{
		Verbose,
		Warning,
		Error,
		Fatal
	}

	public static class Log
	{
		public static void Write(string message)
		{
			System.Diagnostics.Trace.WriteLine(message);
		}

		public static void Write(string message, LogSeverity severity)
		{
			System.Diagnostics.Trace.WriteLine(message, severity.ToString());
		}

		public static void Trace(string message, LogSeverity severity)
		{
			Write(message, severity);
		}
	}
}
