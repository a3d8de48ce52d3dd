/*
 * Writes log lines to the console, prefixed with a level tag and the type name given at
 * construction. One static level governs every instance, so setting GlobalLogLevel changes all
 * loggers at once; each method formats and writes its message only when that level admits it.
 */
using System;

namespace Melvolin.ManagedClient
{
    public class ConsoleLogger : IAnyLog
    {
        /// <summary>
        /// Starts at Info, so Debug output stays suppressed until the level is raised.
        /// </summary>
        private static LogLevel _globalLogLevel = LogLevel.Info;
        public static LogLevel GlobalLogLevel { get => _globalLogLevel; set => _globalLogLevel = value; }
        public LogLevel EnabledLogLevel => GlobalLogLevel;

        private readonly string _typeAsText;
        
        public ConsoleLogger(Type type) {
            _typeAsText = type.ToString();
        }

        // Debug

        public bool IsDebugEnabled => EnabledLogLevel == LogLevel.Debug;
        public void DebugFormat(string format, params object[] parameters)
        {
            // A message passes when the configured level is at least its own: with Info (4) set,
            // Debug (5) fails 4 >= 5 and nothing is written.
            if (EnabledLogLevel.IsLogLevelEnabled(LogLevel.Debug))
                Console.WriteLine("DEBUG: " + _typeAsText + " - " + String.Format(format, parameters));
        }

        // Info

        public void InfoFormat(string format, params object[] parameters)
        {
            if (EnabledLogLevel.IsLogLevelEnabled(LogLevel.Info))
                Console.WriteLine("INFO : " + _typeAsText + " - " + String.Format(format, parameters));
        }
        /// <summary>
        /// Skips the level check, so it prints even when the level is Off.
        /// </summary>
        internal void ForcedInfoFormat(string format, params object[] parameters)
        {
                Console.WriteLine("INFO : " + _typeAsText + " - " + String.Format(format, parameters));
        }

        // Warn

        public void WarnFormat(string format, params object[] parameters)
        {
            if (EnabledLogLevel.IsLogLevelEnabled(LogLevel.Warn))
                Console.WriteLine("WARN :  " + _typeAsText + " - " + String.Format(format, parameters));
        }

        // Error

        public void ErrorFormat(string format, params object[] parameters)
        {
            if (EnabledLogLevel.IsLogLevelEnabled(LogLevel.Error))
                Console.WriteLine("ERROR:  " + _typeAsText + " - " + String.Format(format, parameters));
        }

        // Fatal

        public void FatalFormat(string format, params object[] parameters)
        {
            if (EnabledLogLevel.IsLogLevelEnabled(LogLevel.Fatal))
                Console.WriteLine("FATAL:  " + _typeAsText + " - " + String.Format(format, parameters));
        }

    }
}
