/*
 * Supplies IAnyLog loggers to the library, keeping the chosen logger factory in shared static
 * state. A client can install its own factory with SetLoggerFactoryByClient. Otherwise the first
 * GetLogger call looks for log4net through reflection and falls back to ConsoleLogger if it cannot
 * be found, then keeps that factory for later calls. Logger lazily creates one default logger for
 * the Logging type, and ResetLogging clears both fields so the next call chooses again.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Melvolin.ManagedClient.Test")]
[assembly: InternalsVisibleTo("Melvolin.ProtocolProxies")]
namespace Melvolin.ManagedClient
{
    public static class Logging
    {
        /// <summary>
        /// Null until a client sets it or GetLogger picks a default; once set, every later
        /// GetLogger call reuses it.
        /// </summary>
        private static Func<Type, IAnyLog> _loggerFactory = null;
        private static IAnyLog _defaultLogger = null;

        internal static IAnyLog Logger
        {
            get
            {
                if (_defaultLogger == null)
                {
                    _defaultLogger = GetLogger(typeof(Logging));
                }
                return _defaultLogger;
            }
        }

        public static void SetLoggerFactoryByClient(Func<Type, IAnyLog> loggerFactory)
        {
            // Replaces any factory, including a default already chosen, but a _defaultLogger
            // created earlier is kept.
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        internal static void ResetLogging()
        {
            _loggerFactory = null;
            _defaultLogger = null;
        }

        internal static IAnyLog GetLogger(Type type)
        {
            bool isDefaultLogger = false;
            if (_loggerFactory == null)
            {
                isDefaultLogger = true;
                // Type.GetType returns null here when the log4net assembly cannot be found, which
                // leads to the console fallback.
                var log4NetType = Type.GetType("log4net.LogManager, log4net");
                if (log4NetType != null)
                {
                    // Only the GetLogger(Type) overload is used; it is invoked as a static method
                    // with a null target.
                    var getLoggerMethod = log4NetType.GetMethod("GetLogger", new[] { typeof(Type) });
                    if (getLoggerMethod != null)
                    {
                        _loggerFactory = logType =>
                        {
                            var loggerObject = getLoggerMethod.Invoke(null, new object[] { logType });
                            return new Log4NetLogger(loggerObject);
                        };
                    }
                }
                if (_loggerFactory == null)
                    _loggerFactory = logType => new ConsoleLogger(logType);
            }

            var logger = _loggerFactory(type);
            // The notice is written only by the call that chose a default factory, not by later
            // calls that reuse it.
            if (isDefaultLogger)
            {
                logger.InfoFormat("Client has not setup a specific log output factory via Logging.SetLoggerFactoryByClient(), hence a default logger of type {0} is used.", logger.GetType().ToString());
            }

            return logger;
        }
    }

}
