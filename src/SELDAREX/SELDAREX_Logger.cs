/*
 * Writes timestamped, level-tagged lines to standard error, with Error(Exception) logging the full
 * ToString including the stack trace; ClTrace formats its arguments and sends them to the
 * System.Diagnostics.Trace listeners.
 */
using System;
using System.Diagnostics;

namespace SELDAREX_Logger
{
    public static class CLogger
    {
        public static void Error(Exception ex)
        {
            write("ERROR", ex.ToString());
        }

        public static void Error(string message)
        {
            write("ERROR", message);
        }

        public static void Info(string message)
        {
            write("INFO", message);
        }

        private static void write(string level, string message)
        {
            // The timestamp is UTC in 24-hour form, so an Info("x") call prints "<utc time> [INFO]
            // x".
            Console.Error.WriteLine(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message);
        }
    }

    public static class ClTrace
    {
        public static void WriteLine(string format, params object[] args)
        {
            // string.Format throws FormatException when the format references more arguments than
            // were passed.
            Trace.WriteLine(string.Format(format, args));
        }
    }
}
