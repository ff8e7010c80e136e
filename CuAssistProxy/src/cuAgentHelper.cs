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
        /// Casts to ILoggerWrapper because ILog has no Verbose method; the null Type argument
        /// leaves caller location unresolved.
        /// </summary>
        public static void LogVerbose(this log4net.ILog log, string message) {
            ((log4net.Core.ILoggerWrapper) log).Logger.Log((System.Type) null, log4net.Core.Level.Verbose, (object) message, (System.Exception) null);
        }
        /// <summary>
        /// Format runs only when Verbose is enabled, so disabled logging skips string.Format; a
        /// mismatched format string then throws only when Verbose is on.
        /// </summary>
        public static void LogVerboseFormat(this log4net.ILog log, string format, params object[] args) {
            if (((log4net.Core.ILoggerWrapper) log).Logger.IsEnabledFor(log4net.Core.Level.Verbose)) {
                ((log4net.Core.ILoggerWrapper) log).Logger.Log((System.Type) null, log4net.Core.Level.Verbose, (object) string.Format(format, args), (System.Exception) null);
            }
        }
    }
}
