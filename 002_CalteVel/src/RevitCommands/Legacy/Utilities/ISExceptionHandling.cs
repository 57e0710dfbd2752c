using System;
using System.IO;

namespace CalteVel.RevitCommands.Legacy.Utilities
{
    /// <summary>
    /// Appends a dated line for each handled error to the add-in's log file.
    /// </summary>
    public static class ISExceptionHandling
    {
        public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "CalteVel_error.log");

        public static void LogException(Exception exception, string message)
        {
            writeLog(string.Format("{0}: {1}", message, exception));
        }

        public static void ManageException(Exception exception, string where, string message)
        {
            writeLog(string.Format("{0}: {1} ({2})", where, message, exception?.GetType().Name));
        }

        private static void writeLog(string message)
        {
            File.AppendAllText(LogFile
                , string.Format("{0} - {1}{2}", DateTime.Now.ToString(), message, Environment.NewLine)
                , System.Text.Encoding.UTF8);
        }
    }
}
