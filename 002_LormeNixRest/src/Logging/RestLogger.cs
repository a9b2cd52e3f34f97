/*
 * Routes log messages through static methods to one of two sinks: a log4net ILog or a library
 * ILogger, whichever a Configure overload stored. Every level method checks _log first and falls
 * back to _logger. If both are set, only log4net gets output, and if neither is set, calls do
 * nothing. The log4net path builds pipe name, source and call context into the message text
 * through DecorateMessage. The ILogger path passes the raw message and sends that context, plus
 * any custom properties, as additional info.
 */
using System;
using System.Collections.Generic;
using log4net;
using GarvovexView.Qvx.QvxLibrary;
using GarvovexView.Qvx.QvxLibrary.Logging;

namespace LormeNix.Rest.Logging
{
    public static class RestLogger
    {
        private static ILogger _logger;
        /// <summary>
        /// Takes precedence over _logger in every level method when both are non-null.
        /// </summary>
        private static ILog _log;
        /// <summary>
        /// Used both in the decorated log4net text and in the ILogger additional info.
        /// </summary>
        private static string _pipeName;
        private static bool _decorateMessage;
        /// <summary>
        /// Fixed source tag written into every entry on both paths.
        /// </summary>
        private static string _source = "RST";
        /// <summary>
        /// When false, Configure skips its repeat-call guard entirely.
        /// </summary>
        private static bool _configureCheck = true;

        // -------- FOR TEST ONLY -----------
        public static void TurnOffConfigureCheckForTest()
        {
            // Nothing in this class sets it back to true, so the guard stays off for the rest of
            // the process.
            _configureCheck = false;
        }
        // --------------------------------------

        private static void Configure(string pipeName, bool isTestRun = false, bool decorateMessage = true)
        {
            // Throws only if a sink is already set and this is not a test run. For example,
            // configuring an ILogger and then an ILog with isTestRun true leaves both set, and
            // log4net then receives all output.
            if (_configureCheck)
            {
                if (_logger != null || _log != null)
                {
                    if (!isTestRun)
                    {
                        throw new InvalidOperationException("Configure called more than once!");
                    }
                }
            }

            // Overwritten on every call that passes the guard, before the public overload assigns
            // its sink.
            _pipeName = pipeName;
            _decorateMessage = decorateMessage;
        }

        public static void Configure(ILogger logger, string pipeName, bool isTestRun = false, bool decorateMessage = true)
        {
            Configure(pipeName, isTestRun, decorateMessage);
            // Assigned after the guard, so a repeat call that throws leaves the earlier sink and
            // settings unchanged.
            _logger = logger;
        }

        public static void Configure(ILog log, string pipeName, bool isTestRun = false, bool decorateMessage = true)
        {
            Configure(pipeName, isTestRun, decorateMessage);
            _log = log;
        }

        public static void Info(string message)
        {
            // Overloads without a context log with EngineCallContext.UnavailableEngineCallContext
            // and no custom properties.
            Info(message, EngineCallContext.UnavailableEngineCallContext, null);
        }

        public static void Info(string message, EngineCallContext engineCallContext, IDictionary<string, string> customLogProperties = null)
        {
            // customLogProperties reaches only the ILogger path; the log4net path drops it.
            if (_log != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _log.Info(DecorateMessage(engineCallContext, message));
            }
            else if (_logger != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _logger.Log(typeof(RestLogger), LoggingLevel.Information, message, null, AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext, customLogProperties));
            }
        }

        public static void Fatal(string message, Exception ex = null)
        {
            Fatal(message, EngineCallContext.UnavailableEngineCallContext, ex, null);
        }

        public static void Fatal(string message, EngineCallContext engineCallContext, Exception ex = null, IDictionary<string, string> customLogProperties = null)
        {
            // Unlike Info, Fatal passes the exception to whichever sink is used.
            if (_log != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _log.Fatal(DecorateMessage(engineCallContext, message), ex);
            }
            else if (_logger != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _logger.Log(typeof(RestLogger), LoggingLevel.Fatal, message, ex, AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext, customLogProperties));
            }
        }

        public static void Error(string message, Exception ex = null)
        {
            Error(message, EngineCallContext.UnavailableEngineCallContext, ex, null);
        }

        public static void Error(string message, EngineCallContext engineCallContext, Exception ex = null, IDictionary<string, string> customLogProperties = null)
        {
            // Same sink order as Fatal; the exception goes to log4net alongside the decorated
            // text, or to ILogger as its own argument.
            if (_log != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _log.Error(DecorateMessage(engineCallContext, message), ex);
            }
            else if (_logger != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _logger.Log(typeof(RestLogger), LoggingLevel.Error, message, ex, AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext, customLogProperties));
            }
        }

        public static void Warn(string message)
        {
            Warn(message, EngineCallContext.UnavailableEngineCallContext, null);
        }

        public static void Warn(string message, EngineCallContext engineCallContext, IDictionary<string, string> customLogProperties = null)
        {
            // Like Info, Warn sends a null exception to ILogger and ignores custom properties on
            // the log4net path.
            if (_log != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _log.Warn(DecorateMessage(engineCallContext, message));
            }
            else if (_logger != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _logger.Log(typeof(RestLogger), LoggingLevel.Warning, message, null, AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext, customLogProperties));
            }
        }

        public static void Debug(string message)
        {
            Debug(message, EngineCallContext.UnavailableEngineCallContext, null);
        }

        public static void Debug(string message, EngineCallContext engineCallContext, IDictionary<string, string> customLogProperties = null)
        {
            // Debug follows the same pattern as Info and Warn, only at debug level.
            if (_log != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _log.Debug(DecorateMessage(engineCallContext, message));
            }
            else if (_logger != null)
            {
                // ReSharper disable once PossibleNullReferenceException
                _logger.Log(typeof(RestLogger), LoggingLevel.Debug, message, null, AdditionalInfoHelper.GetAdditionalInfo(_pipeName, _source, engineCallContext, customLogProperties));
            }
        }

        /// <summary>
        /// With decoration on, pipe name p1 and message hi yield "PipeName=p1 Source=RST
        /// &lt;context summary&gt; Message=hi". With decoration off, the message passes through
        /// unchanged.
        /// </summary>
        private static string DecorateMessage(EngineCallContext engineCallContext, string message)
        {
            if (_decorateMessage)
            {
                // A null engineCallContext would throw here; the short overloads avoid that by
                // passing UnavailableEngineCallContext.
                return $"PipeName={_pipeName} Source={_source} {engineCallContext.GetLogInfoSummary()} Message={message}";
            }
            return message;
        }
    }
}
