/*
 * Covers the static Logging factory and the level filters of ConsoleLogger and Log4NetLogger.
 * Logging's factory, Console.Out and ConsoleLogger.GlobalLogLevel are process-wide, so each test
 * resets or restores them in finally. The log4net theory builds a separate repository for each
 * case, so the levels it sets reach no other logger.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Melvolin.ManagedClient.Test
{
    /// <summary>
    /// The logger factory and the level filtering of the two built-in loggers.
    /// </summary>
    public class LoggingTest
    {
        [Fact]
        public void LoggersComeFromTheClientsFactoryElseFromLog4Net()
        {
            try
            {
                // Reset first so a factory left by another test does not decide the default.
                Logging.ResetLogging();
                Assert.IsType<Log4NetLogger>(Logging.GetLogger(typeof(LoggingTest)));

                Logging.SetLoggerFactoryByClient(type => new ConsoleLogger(type));
                Assert.IsType<ConsoleLogger>(Logging.GetLogger(typeof(LoggingTest)));
                // A null factory is refused instead of replacing the current one.
                Assert.Throws<ArgumentNullException>(() => Logging.SetLoggerFactoryByClient(null));
            }
            finally
            {
                Logging.ResetLogging();
            }
        }

        [Fact]
        public void ConsoleLoggerPrintsOnlyUpToItsLevel()
        {
            var logger = new ConsoleLogger(typeof(LoggingTest));
            var output = new StringWriter();
            var previousOut = Console.Out;
            // Both are process-wide and are restored in finally so other tests see the old values.
            var previousLevel = ConsoleLogger.GlobalLogLevel;
            Console.SetOut(output);
            try
            {
                // At Warn, Error and Warn are written while Info and Debug are dropped.
                ConsoleLogger.GlobalLogLevel = LogLevel.Warn;
                logger.ErrorFormat("error {0}", 1);
                logger.WarnFormat("warn {0}", 2);
                logger.InfoFormat("info {0}", 3);
                logger.DebugFormat("debug {0}", 4);
                Assert.False(logger.IsDebugEnabled);

                // Off suppresses even Fatal.
                ConsoleLogger.GlobalLogLevel = LogLevel.Off;
                logger.FatalFormat("fatal {0}", 5);
            }
            finally
            {
                Console.SetOut(previousOut);
                ConsoleLogger.GlobalLogLevel = previousLevel;
            }

            var text = output.ToString();
            Assert.Contains("error 1", text);
            Assert.Contains("warn 2", text);
            Assert.DoesNotContain("info 3", text);
            Assert.DoesNotContain("debug 4", text);
            Assert.DoesNotContain("fatal 5", text);
        }

        [Theory]
        [InlineData("WARN", LogLevel.Warn)]
        [InlineData("DEBUG", LogLevel.Debug)]
        [InlineData("OFF", LogLevel.None)]
        public void Log4NetLoggerReportsTheMostVerboseEnabledLevel(string log4NetLevel, LogLevel expected)
        {
            // A fresh repository under a unique name keeps each case's level apart from the
            // default repository.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            // BasicConfigurator attaches a console appender to the new repository.
            BasicConfigurator.Configure(repository);
            var log = LogManager.GetLogger(repository.Name, "test");
            ((Logger)log.Logger).Level = repository.LevelMap[log4NetLevel];

            var logger = new Log4NetLogger(log);

            // log4net OFF maps to LogLevel.None.
            Assert.Equal(expected, logger.EnabledLogLevel);
            Assert.Equal(expected == LogLevel.Debug, logger.IsDebugEnabled);
            // The comparison treats higher LogLevel values as more verbose, so Warn and Debug
            // include Error and None does not.
            Assert.Equal(expected >= LogLevel.Error, logger.IsLevelEnabled(LogLevel.Error));
        }
    }
}
