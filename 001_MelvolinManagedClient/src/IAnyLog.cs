namespace Melvolin.ManagedClient
{
    /// <summary>
    /// Defines what log output we produce on which release level
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Higher values mean more verbose output; Off at zero shows nothing because every message
        /// level is at least one.
        /// </summary>
        Off=0,
        /// <summary>
        /// None is zero, the same as Off: no level is enabled.
        /// </summary>
        None = 0,
        Fatal=1,
        Error=2,
        Warn=3,
        Info=4,
        Debug=5
    }

    /// <summary>
    /// Defines the supported logging functions that a logger used by the Melvolin Client must provide
    /// </summary>
    public interface IAnyLog
    {
        /// <summary>
        /// The EnabledLogLevel property indicates which log levels are enabled.
        /// All other levels will be ignored by operations to transfer logging to
        /// the client application.
        /// So regardless of the choice of log levels for the internal logging output,
        /// the client application can choose freely which of those log messages it wants
        /// to receive.
        /// </summary>
        LogLevel EnabledLogLevel { get; }
        /// <summary>
        /// Check this before building costly DebugFormat arguments, so they are skipped when debug
        /// output is off.
        /// </summary>
        bool IsDebugEnabled { get; }

        void DebugFormat(string format, params object[] parameters);
        void InfoFormat(string format, params object[] parameters);
        void WarnFormat(string format, params object[] parameters);
        void ErrorFormat(string format, params object[] parameters);
        void FatalFormat(string format, params object[] parameters);
    }

    /// <summary>
    /// Defines LogLevel related extension methods
    /// </summary>
    public static class AnyLogHelper
    {
        /// <summary>
        /// True when configured is at or above messageLevel; for example Warn (3) lets Error (2)
        /// through but not Info (4).
        /// </summary>
        public static bool IsLogLevelEnabled(this LogLevel configured, LogLevel messageLevel)
        {
            return configured >= messageLevel; // enum values increase with message priority
        }

        public static bool IsLevelEnabled(this IAnyLog logger, LogLevel messageLevel)
        {
            return logger.EnabledLogLevel.IsLogLevelEnabled(messageLevel);
        }
    }
}
