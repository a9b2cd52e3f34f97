using System;
using System.IO;
using log4net;
using log4net.Layout;

namespace LormeNix.Common
{
    /// <summary>
    /// Hands out the connector's log. Configure sets up the log file once at start; before that,
    /// GetLog returns a log that writes nowhere.
    /// </summary>
    public static class LoggingService
    {
        private static Logger logger;

        /// <summary>
        /// Writes to LogPath\ConnectorName-ProcessId.log from config.LogLevel up. Call it once per
        /// process, before the first GetLog whose result is kept.
        /// </summary>
        public static void Configure(LoggingConfig config)
        {
            var factory = new LoggerFactory(config);
            try
            {
                factory.CreateLogDirectory();
            }
            catch (UnauthorizedAccessException)
            {
                // The default folder is not writable for this user (under Mono it lies in /usr/share): log under the temp folder.
                config.LogPath = Path.Combine(Path.GetTempPath(), config.ConnectorName, "Log");
                factory.CreateLogDirectory();
            }

            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            var appender = factory.CreateFileAppender(config.ProcessId, layout, config.LogLevel);
            factory.CreateAppenderForLogger(appender, config.ConnectorName);

            logger = factory.CreateLogger(config.ConnectorName);
        }

        public static ILog GetLog()
        {
            return logger != null ? logger.Log : LogManager.GetLogger(typeof(LoggingService));
        }
    }

    /// <summary>
    /// A log made by LoggerFactory.
    /// </summary>
    internal class Logger
    {
        public Logger(ILog log)
        {
            Log = log;
        }

        public ILog Log { get; private set; }
    }
}
