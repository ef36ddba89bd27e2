using System;

namespace FENVOTRO.Util
{
    /// <summary>
    /// Writes one line a message to standard error, with its level. Reporting goes to the same
    /// line, as there is no report service here.
    /// </summary>
    public static class Logger
    {
        public static void Log(string message, LogLevel level = LogLevel.Info)
        {
            Console.Error.WriteLine("[" + level + "] " + message);
        }

        public static void Log(string message, Exception exception, LogLevel level)
        {
            Log(message + ": " + exception.Message, level);
        }

        public static void LogAndReport(string message, LogLevel level = LogLevel.Info)
        {
            Log(message, level);
        }

        public static void LogAndReport(Exception exception, LogLevel level)
        {
            Log(exception.Message, level);
        }

        public static void LogAndReport(string message, Exception exception, LogLevel level)
        {
            Log(message, exception, level);
        }
    }
}
