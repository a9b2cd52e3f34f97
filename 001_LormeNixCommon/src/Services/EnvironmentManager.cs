/*
 * Reports where the running assembly sits on disk and which installation mode the application
 * configuration selects. The location is worked out once per instance, on the first request, and
 * then reused. The installation mode is read from AppSettings again on every call.
 */
using System;
using System.Configuration;
using System.Reflection;
using LormeNix.Common.Properties;

namespace LormeNix.Common.Services
{
    public class EnvironmentManager
    {
        #region Fields

        /// <summary>
        /// Filled lazily by GetCurrentEnvironmentInfo and never reset, so later calls return the
        /// same object.
        /// </summary>
        private ConnectorEnvironmentInfo _connectorEnvironmentInfo;

        #endregion

        #region Methods

        public ConnectorEnvironmentInfo GetCurrentEnvironmentInfo()
        {
            if (_connectorEnvironmentInfo == null)
            {
                _connectorEnvironmentInfo = GetConnectorEnvironmentInfoInternal();
            }
            return _connectorEnvironmentInfo;
        }

        /// <summary>
        /// An empty virtual hook; derived managers can override it, and the base does nothing.
        /// </summary>
        public virtual void InitEnvironment()
        { }

        private static ConnectorEnvironmentInfo GetConnectorEnvironmentInfoInternal()
        {
            var connectorEnvironmentInfo = new ConnectorEnvironmentInfo();

            var executingLocation = Assembly.GetExecutingAssembly().Location;

            var programFilesLocation = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Program Files is tested before the user profile, each with a case-insensitive prefix
            // match on the path text.
            if (executingLocation.StartsWith(programFilesLocation, StringComparison.OrdinalIgnoreCase))
            {
                connectorEnvironmentInfo.ExecutingLocation = ConnectorExecutingLocation.ProgramFiles;
                return connectorEnvironmentInfo;
            }

            var userProfileLocation = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (executingLocation.StartsWith(userProfileLocation, StringComparison.OrdinalIgnoreCase))
            {
                connectorEnvironmentInfo.ExecutingLocation = ConnectorExecutingLocation.UserProfile;
                return connectorEnvironmentInfo;
            }

            // When neither prefix matches, ExecutingLocation keeps Unknown, as set by the
            // constructor.
            return connectorEnvironmentInfo;
        }

        public InstallationMode GetInstallationMode()
        {
            var mode = ConfigurationManager.AppSettings.Get("InstallationMode");

            // A missing setting falls back to Enterprise rather than failing.
            if (mode == null)
                return InstallationMode.Enterprise;

            // Parsing ignores case, so "enterprise" and "Enterprise" give the same value; text
            // that does not parse throws below.
            var result = Enum.TryParse(mode, true, out InstallationMode installationMode);
            if (result)
                return installationMode;

            throw new Exception(LocalizableResourcesUI.EnviromentManager_Invalid_InstallationMode);
        }
        #endregion
    }

    public class ConnectorEnvironmentInfo
    {
        #region Properties

        public ConnectorExecutingLocation ExecutingLocation { get; set; }

        #endregion

        #region Constructors

        public ConnectorEnvironmentInfo()
        {
            ExecutingLocation = ConnectorExecutingLocation.Unknown;
        }

        #endregion
    }
}
