/*
 * Adapts a log4net logger object, held as dynamic so this code compiles without a log4net
 * reference, to the IAnyLog interface. Each Format method passes its format string and arguments
 * straight to the log4net method of the same name, while EnabledLogLevel asks the logger's
 * Is*Enabled flags once and caches the answer.
 */
namespace Melvolin.ManagedClient
{
    public class Log4NetLogger : IAnyLog
    {
        readonly dynamic _log4net;
        /// <summary>
        /// Null until EnabledLogLevel is first read, after which the cached level is returned, so a
        /// level change made in log4net later is not picked up.
        /// </summary>
        LogLevel? _logLevel;

        public Log4NetLogger(dynamic log4Net)
        {
            _log4net = log4Net;
        }

        public LogLevel EnabledLogLevel
        {
            get
            {
                if (!_logLevel.HasValue)
                {
                    // Flags are checked from most to least verbose, so a logger with Info enabled
                    // but Debug disabled yields Info.
                    if (_log4net.IsDebugEnabled)
                        _logLevel = LogLevel.Debug;
                    else if (_log4net.IsInfoEnabled)
                        _logLevel = LogLevel.Info;
                    else if (_log4net.IsWarnEnabled)
                        _logLevel = LogLevel.Warn;
                    else if (_log4net.IsErrorEnabled)
                        _logLevel = LogLevel.Error;
                    else if (_log4net.IsFatalEnabled)
                        _logLevel = LogLevel.Fatal;
                    else
                        _logLevel = LogLevel.None;
                }
                return _logLevel.Value;
            }
        }
        /// <summary>
        /// True only when the cached level is exactly Debug.
        /// </summary>
        public bool IsDebugEnabled => EnabledLogLevel == LogLevel.Debug;
        public void DebugFormat(string format, params object[] parameters) =>
            _log4net.DebugFormat(format, parameters);

        public void InfoFormat(string format, params object[] parameters) =>
            _log4net.InfoFormat(format, parameters);

        public void WarnFormat(string format, params object[] parameters) =>
            _log4net.WarnFormat(format, parameters);

        public void ErrorFormat(string format, params object[] parameters) =>
            _log4net.ErrorFormat(format, parameters);

        public void FatalFormat(string format, params object[] parameters) =>
            _log4net.FatalFormat(format, parameters);
    }
}
