/*
 * Lists and fetches certificates from the system certificate stores, and loads certificate files
 * whose paths are checked against a configured root folder. The root folder is static state:
 * SetCertificateRootDirectoryPath stores it, and ResolveCertPath reads it on every call. In
 * Desktop installation mode it must be set to an existing absolute directory before any file is
 * loaded, or resolution throws. When running under the Sense server, the CurrentUser store
 * location is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Properties;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Rest.Services
{
    public static class CertificatesSupport
    {
        /// <summary>
        /// Shared across all calls and queried on every path resolution, so the installation mode
        /// is read fresh each time.
        /// </summary>
        private static readonly EnvironmentManager _environmentManager = new EnvironmentManager();
        /// <summary>
        /// Null until the setter runs. It is not validated when set, only later inside
        /// ResolveCertPath.
        /// </summary>
        private static string _certificateRootDirectoryPath;

        public static void SetCertificateRootDirectoryPath(string path)
        {
            _certificateRootDirectoryPath = path;
        }

        /// <summary>
        /// Returns thumbprint and display-text pairs sorted by display text. Under Sense, a
        /// CurrentUser request returns an empty list, whereas GetInstalledCertificate throws in
        /// that case.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetInstalledCertificatesInfo(StoreName storeName, StoreLocation storeLocation)
        {
            List<KeyValuePair<string, string>> certs = new List<KeyValuePair<string, string>>();

            // allow only local machine on Sense.
            if (Platform.RunningUnderSenseServer() && storeLocation == StoreLocation.CurrentUser)
                return certs;

            X509Store store = new X509Store(storeName,
                                            storeLocation);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 cert in store.Certificates)
            {
                string thumbprint = cert.Thumbprint;
                // The display text combines the friendly name with the subject's simple name, for
                // example "Web (server01)". An empty friendly name yields " (server01)".
                string name = String.Format("{0} ({1})", cert.FriendlyName, cert.GetNameInfo(X509NameType.SimpleName, false));
                certs.Add(new KeyValuePair<string, string>(thumbprint, name));
            }
            certs.Sort((v1, v2) => String.Compare(v1.Value, v2.Value, StringComparison.InvariantCultureIgnoreCase));
            store.Close();

            return certs;
        }
        
        /// <summary>
        /// Returns the first certificate whose thumbprint matches, or null when none is found.
        /// </summary>
        public static X509Certificate2 GetInstalledCertificate(StoreName storeName, StoreLocation storeLocation, string thumbprint)
        {
            // allow only local machine on Sense.
            if (Platform.RunningUnderSenseServer() && storeLocation == StoreLocation.CurrentUser)
                throw new InvalidOperationException("CurrentUser certificates location is disabled for account the Sense Server is running.");

            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            // Passing false for validOnly means expired or untrusted certificates are returned as
            // well.
            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            X509Certificate2 cert = null;
            if (certs.Count > 0)
            {
                cert = certs[0];
            }

            store.Close();
            return cert;
        }

        /// <summary>
        /// The key is passed as the file's password. The path goes through ResolveCertPath first,
        /// so the Desktop folder restrictions apply.
        /// </summary>
        public static X509Certificate2 GetCertificateFromFile(string certFilePath, string key)
        {
            return new X509Certificate2(ResolveCertPath(certFilePath), key);
        }

        public static string ResolveCertPath(string certFilePath)
        {
            // allow searching only in preconfigured locations.
            var installationMode = _environmentManager.GetInstallationMode();
            if (installationMode == InstallationMode.Desktop)
            {
                if (!String.IsNullOrEmpty(_certificateRootDirectoryPath))
                {
                    // A configured root must both exist and be absolute. A relative root would
                    // make the containment check below meaningless.
                    if (!Directory.Exists(_certificateRootDirectoryPath) || !Path.IsPathRooted(_certificateRootDirectoryPath))
                    {
                        RestLogger.Warn("CertificateDirectoryPath contains invalid path: " + _certificateRootDirectoryPath);
                        throw new Exception(LocalizableResourcesUI.CertificatesSupport_ResolveCertPath_Certificates_location_is_not_configured_correctly);
                    }
                }


                // check if the given path contains parents traverse.
                if (certFilePath.Contains(".."))
                {
                    throw new Exception(LocalizableResourcesUI.PropertiesValidator_ValidateCertificateFilePath_Path_to_the_file_is_incorrect_);
                }

                if (String.IsNullOrEmpty(_certificateRootDirectoryPath))
                {
                    RestLogger.Warn("Certificates location which is set through CertificateDirectoryPath is not configured." +
                                     "Please update the location by modifying CertificateDirectoryPath or use the default value.");
                    throw new Exception(LocalizableResourcesUI.CertificatesSupport_ResolveCertPath_Certificates_location_is_not_configured_correctly);
                }

                // get the full path of the given cert file and check if it is under the configured cert folder location.
                string certFullFilePath = Path.GetFullPath(Path.Combine(_certificateRootDirectoryPath, certFilePath));
                // The trailing separator stops sibling folders from matching. With a root of
                // C:\certs, the path C:\certs2\x.pfx fails against "C:\certs\".
                string rootWithSeparator = _certificateRootDirectoryPath.EndsWith(Path.DirectorySeparatorChar.ToString())
                    ? _certificateRootDirectoryPath
                    : _certificateRootDirectoryPath + Path.DirectorySeparatorChar;
                // The file must both lie under the root and exist. Either failure ends in the same
                // exception.
                if (certFullFilePath.StartsWith(rootWithSeparator, StringComparison.InvariantCultureIgnoreCase) &&
                    File.Exists(certFullFilePath))
                {
                    return certFullFilePath;
                }

                RestLogger.Warn("Certificate location is set to " + _certificateRootDirectoryPath + 
                                " while the user is attempting to load it from " + certFilePath + ".");
                throw new Exception(LocalizableResourcesUI.CertificatesSupport_ResolveCertPath_The_certificate_folder_not_configured);
            }

            // Outside Desktop mode the path is returned unchanged, with no checks.
            return certFilePath;
        }
    }
}
