/*
 * Builds log4net loggers, each in its own repository named "repository_" plus the logger name.
 * CreateAppenderForLogger creates and configures that repository with a single appender, for
 * example a file appender from CreateFileAppender under the config's log path. CreateLogger then
 * fetches the logger from that repository, so the appender setup for a name has to come first.
 */
using System.IO;

using log4net;
using log4net.Core;
using log4net.Config;
using log4net.Layout;
using log4net.Appender;
using log4net.Repository;

namespace LormeNix.Common
{
    internal class LoggerFactory
    {
        private readonly LoggingConfig _config;

        public LoggerFactory(LoggingConfig config)
        {
            _config = config;
        }

        public Logger CreateLogger(string name)
        {
            // The repository name must match the one CreateAppenderForLogger built for the same
            // name.
            var log = LogManager.GetLogger(string.Format("repository_{0}", name), name);
            
            return new Logger(log);
        }
        
        public void CreateLogDirectory()
        {
            if(string.IsNullOrWhiteSpace(_config.LogPath))
            {
                throw new IOException("Cannot create directory LogPath is incorrect");
            }
            
            Directory.CreateDirectory(_config.LogPath);
        }

        public FileAppender CreateFileAppender(string appenderName, PatternLayout layout, Level level)
        {
            // For connector "MyConn" and appender "Trace" this gives "MyConn-Trace.log".
            var logFileName = string.Format("{0}-{1}.log", _config.ConnectorName, appenderName);

            // Options are not activated here; CreateAppenderForLogger does that.
            var fileAppender = new FileAppender
            {
                Name = appenderName,
                File = Path.Combine(_config.LogPath, logFileName),
                AppendToFile = true,
                Layout = layout,
                Threshold = level
            };

            return fileAppender;
        }

        public void CreateAppenderForLogger(AppenderSkeleton appender, string loggerName)
        {
            // The appender's name is replaced by the logger name, and the layout must derive from
            // LayoutSkeleton or the cast fails.
            appender.Name = loggerName;
            var layout = (LayoutSkeleton)appender.Layout;
            layout.ActivateOptions();
            appender.ActivateOptions();

            ILoggerRepository repo = LogManager.CreateRepository(string.Format("repository_{0}", loggerName));
            BasicConfigurator.Configure(repo, appender);
        }
    }

    internal interface ILogProvider
    {
        ILogger DefaultLogger { get; }
        ILogger ActiveSessionLogger { get; }
    }

}
