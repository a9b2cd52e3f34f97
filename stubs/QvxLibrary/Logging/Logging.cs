// Stand-in for the host SDK: the host's logger interface and its helpers.
using System;
using System.Collections.Generic;

namespace GarvovexView.Qvx.QvxLibrary.Logging
{
    public enum LoggingLevel
    {
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }

    public interface ILogger
    {
        void Log(Type source, LoggingLevel level, string message, Exception exception, IDictionary<string, string> additionalInfo);
    }

    public static class AdditionalInfoHelper
    {
        /// <summary>
        /// The pipe name, the source and the call context, followed by the custom properties.
        /// </summary>
        public static IDictionary<string, string> GetAdditionalInfo(string pipeName, string source, EngineCallContext engineCallContext, IDictionary<string, string> customLogProperties)
        {
            var info = new Dictionary<string, string>
            {
                { "PipeName", pipeName },
                { "Source", source },
                { "EngineCallContext", engineCallContext.GetLogInfoSummary() }
            };
            if (customLogProperties != null)
            {
                foreach (var property in customLogProperties)
                {
                    info[property.Key] = property.Value;
                }
            }
            return info;
        }
    }
}
