/*
 * Holds a connector's logging settings: its name, a log4net level, a process id taken from a
 * command pipe name, and a log directory. The directory defaults to a fixed chain of folders under
 * the common application data folder. It may contain {env:NAME} placeholders that are filled in
 * from environment variables. The log path and connector type live in static fields, so every
 * instance shares them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using log4net.Core;

namespace LormeNix.Common
{
    public class LoggingConfig
    {
        /// <summary>
        /// Usually C:\ProgramData on Windows, giving for example ProgramData\Common
        /// Files\GarvovexTech\Custom Data\MyConn\Log.
        /// </summary>
        private static readonly string ProgramDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private const string CustomData = "Custom Data";
        private const string CommonFiles = "Common Files";
        private const string LogFolder = "Log";
        private static string _connectorType;
        private static string _logPath;

        /// <summary>
        /// Each {env:NAME} is replaced by that variable's value, so "{env:TEMP}\Logs" becomes the
        /// TEMP value followed by \Logs; blank input yields an empty string.
        /// </summary>
        private static string ReplaceEnvVariables(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            if (!Regex.IsMatch(path, "{env:(?<EnvVar>\\w*)}"))
            {
                return path;
            }

            return Regex.Replace(path, "{env:(?<EnvVar>\\w*)}", 
                match =>
                {
                    return Environment.GetEnvironmentVariable(match.Groups["EnvVar"].Value);
                });
        }

        public string LogPath
        {
            get
            {
                // The path is computed once, by whichever instance reads it first; setting a blank
                // value later makes the next read compute the default again.
                if (string.IsNullOrWhiteSpace(_logPath))
                {
                    var path = GetLogDirectory();
                    _logPath = ReplaceEnvVariables(path);
                }

                return _logPath;
            }

            set { _logPath = ReplaceEnvVariables(value); }
        }

        public string ConnectorType
        {
            get
            {
                // Blank or unset falls back to a fixed folder name.
                if (string.IsNullOrWhiteSpace(_connectorType))
                {
                    _connectorType = "GarvovexTech";
                }

                return _connectorType;
            }
            set { _connectorType = value; }
        }

        public string ConnectorName { get; private set; }
        public Level LogLevel { get; private set; }
        public string ProcessId { get; private set; }

        private string GetLogDirectory()
        {
            // For connector "MyConn" this gives <common app data>\Common
            // Files\<ConnectorType>\Custom Data\MyConn\Log; a null ConnectorName makes
            // Path.Combine throw.
            var paths = new[] { ProgramDataFolder, CommonFiles, ConnectorType, CustomData, ConnectorName, LogFolder };
            return Path.Combine(paths);
        }

        public LoggingConfig(string connectorName, string logLevel, string commandPipeName)
        {
            ConnectorName = connectorName;
            LogLevel = GetLevel(logLevel);
            // A blank pipe name gives the process id "$".
            ProcessId = string.IsNullOrWhiteSpace(commandPipeName) ? "$" : ExtractProcessId(commandPipeName);
        }

        private static Level GetLevel(string levelString)
        {
            // Matching ignores case, blank means All, and any name other than the six listed
            // throws.
            if (string.IsNullOrWhiteSpace(levelString))
            {
                return Level.All;
            }

            switch (levelString.ToUpperInvariant())
            {
                case "ALL":
                    return Level.All;
                case "DEBUG":
                    return Level.Debug;
                case "ERROR":
                    return Level.Error;
                case "FATAL":
                    return Level.Fatal;
                case "INFO":
                    return Level.Info;
                case "WARN":
                    return Level.Warn;
                default:
                    throw new Exception(string.Format("Invalid logging level specified in configuration: '{0}'", levelString));
            }
        }

        private static string ExtractProcessId(string value)
        {
            var indexStart = value.LastIndexOf("\\", StringComparison.InvariantCulture);
            var indexEnd = value.LastIndexOf(".pip", StringComparison.InvariantCulture);

            // Keeps only the text between the last backslash and the last ".pip", so
            // \\.\pipe\abc123.pipe gives "abc123"; if either marker is missing or out of order,
            // the whole value is kept.
            if (indexStart >= 0 && indexEnd > indexStart)
            {
                value = value.Substring(indexStart + 1, indexEnd - indexStart - 1);
            }

            var badPathChars = new[] { '\\', '/', ':', '*', '?', '\"', '<', '>', '!' };
            // Each listed character becomes '$', so "a:b" becomes "a$b" and the result holds none
            // of them.
            return badPathChars.Aggregate(value, (current, badChar) => current.Replace(badChar, '$'));
        }
    }

}
