using System;

namespace Melvolin.ManagedClient
{
    /// <summary>
    /// Each level is a single bit, so EnabledLogLevel can combine several, e.g. Error | Fatal = 3.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// This is written in hex, but as 16 it continues the bit sequence 1, 2, 4, 8.
        /// </summary>
        Debug = 0x10,
        Info = 8,
        Warn = 4,
        Error = 2,
        Fatal = 1,
        /// <summary>
        /// None is zero, so testing a flag against it always fails; test against a specific level
        /// instead.
        /// </summary>
        None = 0
    }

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
}
