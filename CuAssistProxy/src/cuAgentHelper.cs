using System;
namespace CuAssistProxy {
    public class Definitions {
        public Definitions() {}
        /// <summary>
        /// Label used when no window is active.
        /// </summary>
        public static string NoActiveWindowStr = "Desktop";
        public static string HelperExeFilename = "cuAgentHelper.exe";
    }
}
namespace App {
    internal static class LogExtensions {
        /// <summary>
        /// Uses the wrapped ILogger because ILog has no Verbose method; the null Type argument
        /// leaves caller location unresolved.
        /// </summary>
        public static void LogVerbose(this log4net.ILog log, string message) {
            log.Logger.Log(null, log4net.Core.Level.Verbose, message, null);
        }
        /// <summary>
        /// Format runs only when Verbose is enabled, so disabled logging skips string.Format; a
        /// mismatched format string then throws only when Verbose is on.
        /// </summary>
        public static void LogVerboseFormat(this log4net.ILog log, string format, params object[] args) {
            if (log.Logger.IsEnabledFor(log4net.Core.Level.Verbose)) {
                log.Logger.Log(null, log4net.Core.Level.Verbose, string.Format(format, args), null);
            }
        }
    }
}
