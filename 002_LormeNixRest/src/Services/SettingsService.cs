/*
 * Exposes one process-wide settings object, built lazily on first read and replaceable through the
 * setter. The request encodings, redirect flag and certificate directory come from the application
 * config. The blocked IP list, allowed sources and localhost flag come from environment variables.
 */
using System;
using System.Configuration;

namespace LormeNix.Rest.Services
{
    public class SettingsService
    {
        private static ISettings _settings;

        public static ISettings Settings
        {
            // Built only on the first get when nothing was assigned; later config or environment
            // changes are not re-read.
            get { return (_settings ?? (_settings = InitConfigSettings())); }
            set { _settings = value; }
        }

        #region Predefined Settings

        private class ConfigSettings:ISettings
        {
            public string[] AdditionalRequestEncodings { get; set; }
            public bool AllowAutoRedirect { get; set; }
            public string[] BlockedIPs { get; set; }
            public string[] AllowSources { get; set; }
            public bool AllowLocalhostConnection { get; set; }
            public string CertificateDirectoryPath { get; set; }
        }

        private static ISettings InitConfigSettings()
        {
            return new ConfigSettings
            {
                AdditionalRequestEncodings = GetValuesAsArray(GetAppSettingValue("AdditionalRequestEncodings")),
                AllowAutoRedirect = GetValueAsBool(GetAppSettingValue("AllowAutoRedirect")),
                
                BlockedIPs = GetValuesAsArray(GetEnvVariableValue("BLOCKED_CIDRS")),
                AllowSources = GetValuesAsArray(GetEnvVariableValue("ALLOW_SOURCES")),
                AllowLocalhostConnection = GetValueAsBool(GetEnvVariableValue("ALLOW_LOCALHOST_CONNECTION")),
                CertificateDirectoryPath = GetAppSettingValue("CertificateDirectoryPath")
            };
        }

        #region Helpers

        private static bool GetValueAsBool(string stringValue)
        {
            bool boolValue;
            // A missing or unparseable value is false: "true" or "True" gives true, while "1" or
            // "yes" gives false.
            return !string.IsNullOrEmpty(stringValue) && bool.TryParse(stringValue, out boolValue) && boolValue;
        }

        private static string[] GetValuesAsArray(string stringValue)
        {
            // Splits on commas without trimming: "a, b" yields "a" and " b". A null or empty value
            // gives an empty array.
            return !string.IsNullOrEmpty(stringValue) ? stringValue.Split(',') : new string[] {};
        }

        private static string GetAppSettingValue(string settingKey)
        {
            return ConfigurationManager.AppSettings.Get(settingKey);
        }

        private static string GetEnvVariableValue(string varName)
        {
            return Environment.GetEnvironmentVariable(varName);
        }

        #endregion

        #endregion     
    }
}
