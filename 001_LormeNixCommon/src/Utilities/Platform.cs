/*
 * Decides once per process whether a certificate with a fixed subject name is in the current
 * user's personal store, and caches the answer. FindCert does the store search that
 * RunningUnderSenseServer relies on.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace LormeNix.Common.Utilities
{
    public static class Platform
    {
        private const string QV_CERT_EXTENSION_OID = "1.3.6.1.5.5.7.13.3";

        private static bool? _isSenseServerInstalled;

        public static bool RunningUnderSenseServer()
        {
            // A cached answer, true or false, is returned without searching the store again.
            if (_isSenseServerInstalled.HasValue)
            {
                return _isSenseServerInstalled.Value;
            }
            //Search for the certificate which is unique to installations of Sense.
            //It indicates that senseServer has been installed and has a certificate.
            var certificate =
                FindCert(System.Security.Cryptography.X509Certificates.StoreName.My,
                        System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser,
                        "GarvovexClient");
            _isSenseServerInstalled = certificate != null;
            return _isSenseServerInstalled.Value;
        }

        private static X509Certificate2 FindCert(StoreName storeName, StoreLocation storeLocation, string certName, string thumbprint = "")
        {
            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

            // With no thumbprint, candidates are the certificates carrying the extension
            // QV_CERT_EXTENSION_OID; passing true keeps only certificates that pass validation.
            X509Certificate2Collection allCerts = string.IsNullOrEmpty(thumbprint) ? 
                store.Certificates.Find(X509FindType.FindByExtension, QV_CERT_EXTENSION_OID, true) : 
                store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);

            IList<X509Certificate2> matchingCerts = new List<X509Certificate2>();

            foreach (var cert in allCerts)
            {
                // The subject must equal "CN=" plus the name exactly, ignoring case, so subjects
                // with further fields do not match.
                if (String.Equals(cert.Subject, "CN=" + certName, StringComparison.OrdinalIgnoreCase))
                {
                    matchingCerts.Add(cert);
                }
            }

            if (matchingCerts.Count == 0)
            {
                return null;
            }
            // Several matches only print a warning, and the first one in store order is returned.
            if (matchingCerts.Count > 1)
            {
                Console.WriteLine("Warning: more than one certificate for <{0}> found", certName);
            }

            X509Certificate2 foundCert = matchingCerts[0];
            store.Close();
            return foundCert;
        }
    }
}
