/*
 * Wires TLS certificate handling into an HttpWebRequest in two steps: a server-certificate
 * callback chosen by connection mode, then an optional client certificate. In custom mode,
 * base64-encoded root certificates from the connection properties are decoded and used as extra
 * chain material. A chain is accepted only if it ends at one of those roots. Server-side failures
 * are logged and turn into a rejected handshake. Client-certificate failures are logged and
 * rethrown as a plain Exception carrying the localized message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using LormeNix.Common.Exceptions;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Properties;

namespace LormeNix.Rest.Services
{
    public class CertificateValidator
    {
        /// <summary>
        /// Captured once, when the class is initialised, from the process-wide ServicePointManager
        /// callback. If that callback is null, the += in UseTrust mode adds nothing, and the
        /// request keeps its default validation.
        /// </summary>
        private static RemoteCertificateValidationCallback defaultCertificateValidator =
            ServicePointManager.ServerCertificateValidationCallback;

        /// <summary>
        ///     Configures http request with chosen certificate validation mode and adds user client certificate, if such
        ///     was provided at connection creation time.
        /// </summary>
        /// <param name="request">request</param>
        /// <param name="connectionProperties"></param>
        public static void ConfigureCertificateValidation(HttpWebRequest request,
            RestConnectionProperties connectionProperties)
        {
            // Server validation only registers a callback, which runs later during the handshake.
            // Adding the client certificate runs now and may throw.
            ConfigureServerCertificateValidation(request, connectionProperties);
            AddCertificateToRequest(request, connectionProperties);
        }

        private static void ConfigureServerCertificateValidation(HttpWebRequest request,
            RestConnectionProperties connectionProperties)
        {
            switch (connectionProperties.ServerCertificateValidation)
            {
                case CertificateValidationMode.UseTrust:
                    request.ServerCertificateValidationCallback += defaultCertificateValidator;
                    break;

                case CertificateValidationMode.Custom:
                    // The lambda ignores the chain and policy errors supplied by the framework, so
                    // the verdict comes only from ValidateServerCertificate rebuilding the chain
                    // against the configured roots.
                    request.ServerCertificateValidationCallback += (sender, certificate, chain, errors) => ValidateServerCertificate(certificate, connectionProperties);
                    break;

                case CertificateValidationMode.None:
                    // Accepts every server certificate; a mode not matched by any case adds no
                    // callback at all.
                    request.ServerCertificateValidationCallback += CertificateValidationStub;
                    break;
            }
        }

        private static bool ValidateServerCertificate(X509Certificate certificate,
            RestConnectionProperties connectionProperties)
        {
            try
            {
                var chain = new X509Chain();
                IList<X509Certificate2> rootCertificates = new List<X509Certificate2>();
                // Each entry is a name/base64 pair; the name only labels errors. An empty or
                // undecodable value throws, which the catch below turns into a logged false.
                foreach (var rootCertificate in connectionProperties.RootCertificates)
                {
                    var decodedCertificate = DecodeCertificate(rootCertificate.Key,
                        rootCertificate.Value
                    );
                    rootCertificates.Add(decodedCertificate);
                }
                chain.ChainPolicy.ExtraStore.AddRange(rootCertificates.ToArray());
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                // AllowUnknownCertificateAuthority lets Build succeed for roots absent from the
                // machine trust store. Trust is then enforced by CheckRootOfTrust instead.
                // Revocation is not checked.
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

                var certificateForValidation = new X509Certificate2(certificate);
                var isCertificateValid = chain.Build(certificateForValidation);
                // With an empty RootCertificates list, CheckRootOfTrust is always false, so any
                // chain that builds throws here and the method returns false.
                if (isCertificateValid && !CheckRootOfTrust(chain, rootCertificates))
                {
                    throw new Exception(
                        LocalizableResourcesUI.RestClient_PrepareRequest_Root_Of_Trust_Certificate_missing_error__);
                }

                var certificateStatus = 0;
                string outErrorMessage = null;
                // UntrustedRoot is expected for the supplied roots and is skipped. Other statuses
                // are numbered for the log, e.g. "1.NotTimeValid:...;".
                foreach (var x509ChainStatus in chain.ChainStatus)
                {
                    if (x509ChainStatus.Status != X509ChainStatusFlags.UntrustedRoot)
                    {
                        certificateStatus++;
                        outErrorMessage += string.Format("{0}.{1}:{2};", certificateStatus, x509ChainStatus.Status,
                            x509ChainStatus.StatusInformation);
                    }
                }
                if (!string.IsNullOrEmpty(outErrorMessage))
                    RestLogger.Error(outErrorMessage, null);
                // Accepted only when Build succeeded and the statuses are empty or exactly one
                // UntrustedRoot. For example, [UntrustedRoot, NotTimeValid] is rejected.
                return isCertificateValid &&
                       (chain.ChainStatus.Length == 0 ||
                        (chain.ChainStatus.Length == 1 &&
                         chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot));
            }
            catch (Exception ex)
            {
                RestLogger.Error(LocalizableResourcesUI.RestClient_PrepareRequest_Certificate_error__ + ex.Message, ex);
                return false;
            }
        }

        private static bool CertificateValidationStub(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslpolicyerrors)
        {
            return true;
        }

        private static void AddCertificateToRequest(HttpWebRequest request,
            RestConnectionProperties connectionProperties)
        {
            try
            {
                // If we don't need to authenticate a client
                if (connectionProperties.UseCertificate == UseCertificateWay.No)
                    return;
                AddInstalledOrFromFileCertificate(request, connectionProperties);
            }
            catch (Exception e)
            {
                var clientCertificateError = LocalizableResourcesUI.RestClient_PrepareRequest_Certificate_error__ + e.Message;
                RestLogger.Error(clientCertificateError, e);
                // Wrapping in a plain Exception drops the original type, such as
                // InvalidConnectionPropertiesException; only the message and log entry keep the
                // cause.
                throw new Exception(clientCertificateError);
            }
        }

        private static void AddInstalledOrFromFileCertificate(HttpWebRequest request,
            RestConnectionProperties connectionProperties)
        {
            X509Certificate2 certificate;
            // Any mode other than Installed, once No has returned, loads the certificate from a
            // file path instead.
            if (connectionProperties.UseCertificate == UseCertificateWay.Installed)
            {
                certificate = CertificatesResolver.GetInstalledCertificate(connectionProperties.CertificateStoreName,
                    connectionProperties.CertificateStoreLocation, connectionProperties.CertificateThumbprint);
            }
            else
            {
                certificate = CertificatesResolver.GetCertificateFromFile(connectionProperties.CertificateFilePath,
                    connectionProperties.CertificateKey);
            }

            // The store lookup returns null when no certificate has the thumbprint.
            if (certificate == null)
            {
                throw new InvalidConnectionPropertiesException(LocalizableResourcesUI
                    .RestClient_PrepareRequest_Specified_certificate_is_not_found__Please_re_create_connection_with_other_one_);
            }

            request.ClientCertificates.Add(certificate);
        }

        private static X509Certificate2 DecodeCertificate(string certificateName, string encodedStr,
            string password = null)
        {
            if (string.IsNullOrEmpty(encodedStr))
            {
                throw new InvalidConnectionPropertiesException("Certificate '" + certificateName +
                                                               "' cannot be null or empty");
            }
            try
            {
                var rawData = Convert.FromBase64String(encodedStr);
                // Callers in this class never pass a password, so the raw-data constructor is
                // used. Invalid base64 raises FormatException, which is not caught here.
                return string.IsNullOrEmpty(password) ? new X509Certificate2(rawData) : new X509Certificate2(rawData, password);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                throw new InvalidConnectionPropertiesException("Certificate '" + certificateName + "' is invalid: " + ex.Message, ex);
            }
        }

        private static bool CheckRootOfTrust(X509Chain chain, IList<X509Certificate2> rootCertificates)
        {
            // The last chain element is the topmost certificate Build reached. It must match a
            // configured root byte for byte in its raw encoding.
            var rootCert = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            return rootCertificates.Any(certificate => rootCert.RawData.SequenceEqual(certificate.RawData));
        }
    }
}
