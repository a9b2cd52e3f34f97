using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Properties;

namespace LormeNix.Rest.Services
{
    /// <summary>
    /// Finds client certificates either in a Windows certificate store or in a file under the
    /// configured certificate directory.
    /// </summary>
    public static class CertificatesResolver
    {
        public static void SetCertificateRootDirectoryPath(string path)
        {
            _certificateRootDirectoryPath = path;
        }

        /// <summary>
        /// Get the and return the list of certificates info in the windows cert store
        /// </summary>
        /// <param name="storeName">Specifies the StoreName to get certificates from</param>
        /// <param name="storeLocation">Specifies the StoreLocation to get certificates from</param>
        /// <returns>Returns a list of thumbprint and friendlyname of the certificates</returns>
        public static List<KeyValuePair<string, string>> GetInstalledCertificatesInfo(StoreName storeName,
            StoreLocation storeLocation)
        {
            var lcerts = new List<KeyValuePair<string, string>>();

            // Under Sense Server the CurrentUser store yields an empty list.
            // GetInstalledCertificate throws for the same case instead.
            if (Platform.RunningUnderSenseServer())
            {
                if (storeLocation == StoreLocation.CurrentUser)
                    return lcerts;
            }

            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

            var en = store.Certificates.GetEnumerator();
            while (en.MoveNext())
            {
                {
                    var cert = en.Current;
                    var thumbprint = cert.Thumbprint;
                    var name = string.Format("{0} ({1})", cert.FriendlyName,
                        cert.GetNameInfo(X509NameType.SimpleName, false));
                    lcerts.Add(new KeyValuePair<string, string>(thumbprint, name));
                }
            }
            // Sorted by display name, "FriendlyName (SimpleName)", ignoring case. The thumbprint
            // is the key.
            lcerts.Sort((v1, v2) => string.Compare(v1.Value, v2.Value, StringComparison.InvariantCultureIgnoreCase));
            store.Close();
            return lcerts;
        }

        /// <summary>
        /// Get the certificate with the specified store name, store location and thumbprint if it exists. 
        /// </summary>
        /// <param name="storeName">Specifies the StoreName to get a certificate from</param>
        /// <param name="storeLocation">Specifies the StoreLocation to get a certificate from</param>
        /// <param name="thumbprint">Specifies thumbprint of the certificate</param>
        /// <returns>Returns a certificate with the specified thumbprint and name if it exists. Returns null otherwise.</returns>
        public static X509Certificate2 GetInstalledCertificate(StoreName storeName, StoreLocation storeLocation,
            string thumbprint)
        {
            if (Platform.RunningUnderSenseServer())
            {
                if (storeLocation == StoreLocation.CurrentUser)
                    throw new InvalidOperationException("CurrentUser certificates location is disabled for account the Sense Server is running.");
            }

            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

            // validOnly is false, so expired or untrusted certificates are still returned. When
            // several certificates match, the first one wins.
            var collection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            X509Certificate2 result = null;
            if (collection.Count > 0)
                result = collection[0];

            store.Close();

            return result;
        }

        /// <summary>
        /// Get certificate from file either by relative path (in case it is under subdirectory of Certs folder) or by absolute path (it should be outside default Certs folder)
        /// </summary>
        /// <param name="certFilePath">Relative or absolute path</param>
        /// <param name="key">Certificate password</param>
        /// <returns>X509Certificate2 on success, null otherwise</returns>
        public static X509Certificate2 GetCertificateFromFile(string certFilePath, string key)
        {
            var fullpath = ResolveCertPath(certFilePath);

            return new X509Certificate2(fullpath, key);
        }

        /// <summary>
        /// Only the OnPremise installation mode restricts paths. In any other mode the input is
        /// returned unchanged, whether relative or absolute.
        /// </summary>
        public static string ResolveCertPath(string certFilePath)
        {
            if (_environmentManager.GetInstallationMode() == InstallationMode.OnPremise)
            {
                if (!string.IsNullOrEmpty(_certificateRootDirectoryPath))
                {
                    // A configured root must exist and be absolute; otherwise every lookup fails.
                    if (!Directory.Exists(_certificateRootDirectoryPath) ||
                        !Path.IsPathRooted(_certificateRootDirectoryPath))
                    {
                        RestLogger.Warn("CertificateDirectoryPath contains invalid path: " + _certificateRootDirectoryPath);
                        throw new InvalidConnectionPropertiesException(LocalizableResourcesUI
                            .CertificatesSupport_ResolveCertPath_Certificates_location_is_not_configured_correctly);
                    }
                }
                // Any "..", even inside a file name such as "a..pfx", is rejected before the path
                // is combined.
                if (certFilePath.Contains(".."))
                {
                    throw new InvalidConnectionPropertiesException(
                        LocalizableResourcesUI.PropertiesValidator_ValidateCertificateFilePath_Path_to_the_file_is_incorrect_);
                }
                
                if (string.IsNullOrEmpty(_certificateRootDirectoryPath))
                {
	                RestLogger.Warn("Certificates location which is set through CertificateDirectoryPath is not configured.Please update the location by modifying CertificateDirectoryPath or use the default value.");
	                throw new InvalidConnectionPropertiesException(LocalizableResourcesUI.CertificatesSupport_ResolveCertPath_Certificates_location_is_not_configured_correctly);
                }

                // Path.Combine ignores the root when certFilePath is absolute. The prefix check
                // below then decides whether the file is allowed.
                string fullpath = Path.GetFullPath(Path.Combine(_certificateRootDirectoryPath, certFilePath));
                
                //To block the access to files outsite the certificate path
                if (fullpath.StartsWith(_certificateRootDirectoryPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase) &&  File.Exists(fullpath))
               {
                    // The separator is appended so that a root of "C:\Certs" does not admit
                    // "C:\CertsOld\x.pfx". The file must also exist.
                    return fullpath;
               }
               else
               {
                   RestLogger.Warn("Certificate location is set to " + _certificateRootDirectoryPath + " while the user is attempting to load it from " + certFilePath + ".");
                   throw new InvalidConnectionPropertiesException(LocalizableResourcesUI.CertificatesSupport_ResolveCertPath_The_certificate_folder_not_configured);
               }
            }
            return certFilePath;
        }

        private static string _certificateRootDirectoryPath;
        private static readonly EnvironmentManager _environmentManager = new EnvironmentManager();
    }
}
