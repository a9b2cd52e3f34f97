using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using LormeNix.Common.DataContracts;

namespace LormeNix.Rest.DataContracts
{
    /// <summary>
    /// Typed view over the connection values. Each property reads and writes one named key and
    /// applies a default when the key is absent.
    /// </summary>
    [DataContract]
    public class RestConnectionProperties : ConnectionProperties
    {
        /// <summary>
        /// Prefix of the Base Url (without the hostname), including the protocol (http:// or https://). By default, the prefix is added from the front of the Url property.
        /// </summary>
        public string Url
        {
            get
            {
                return GetConnectionValue("url");
            }
            set
            {
                SetConnectionValue("url", value);
            }
        }

        /// <summary>
        /// Timeout for Http request in seconds (default 30)
        /// </summary>
        public int Timeout
        {
            // int.Parse uses the current culture and throws when a stored value is not an integer.
            get => int.Parse(GetStringValue("timeout", "30"));
            set
            {
                // Written as "timeout", the same key the getter reads, in invariant culture so
                // that reading it back parses.
                SetConnectionValue(nameof(Timeout).ToLowerInvariant(), value.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Read/Write Timeout for Http request in seconds (default 300)
        /// </summary>
        public int ReadWriteTimeout
        {
            get => int.Parse(GetStringValue("readwritetimeout", "300"));
            set
            {
                // The lowercased name gives "readwritetimeout", which matches the getter key.
                SetConnectionValue(nameof(ReadWriteTimeout).ToLowerInvariant(), value.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Key generation strategy value (default 0)
        /// </summary>
        public int KeyGenerationStrategy
        {
            get => int.Parse(GetStringValue("keyGenerationStrategy", "0"));
            set
            {
                SetConnectionValue("keyGenerationStrategy", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// A value that indicates if XML DTD is allowed in XML responses (default 0)
        /// </summary>
        public int XMLDTD
        {
            get => int.Parse(GetStringValue("XMLDTD", "0"));
            set
            {
                // Stored under "XMLDTD" with the same casing the getter uses.
                SetConnectionValue(nameof(XMLDTD), value.ToString(CultureInfo.InvariantCulture));

            }
        }

        /// <summary>
        /// Http Method to use (default GET)
        /// </summary>
        public string Method
        {
            get => GetStringValue(nameof(Method).ToLowerInvariant(), "GET");
            // The lowercased name gives "method", which matches the getter key.
            set => SetConnectionValue(nameof(Method).ToLowerInvariant(), value);
        }

        /// <summary>
        /// Optional request body
        /// </summary>
        public string RequestBody
        {
            get => GetConnectionValue("requestBody");
            set => SetConnectionValue("requestBody", value);
        }

        /// <summary>
        /// Indicates which http version to use in request (1.0 or 1.1). By default for .NET is 1.1, for .NET Core is 2.0
        /// </summary>
        public string HttpProtocol
        {
            // No default here; an empty value leaves the protocol version to the HTTP stack.
            get => GetConnectionValue("httpProtocol");
            set => SetConnectionValue("httpProtocol", value);
        }

        /// <summary>
        /// Value that indicates if a HTTP connection can be closed after completion of a request. By default - false
        /// </summary>
        public bool IsKeepAlive
        {
            get => GetBoolValue("isKeepAlive", false);
            set => SetValue("isKeepAlive", value);
        }

        /// <summary>
        /// Encoding/code page with which the Request Body is encoded. By default, the POST Request Body string is encoded as utf-8.
        /// </summary>
        public string BodyEncodingName
        {
            get => GetStringValue("bodyEncoding");
            set => SetValue("bodyEncoding", value);
        }

        /// <summary>
        /// A boolean that indicates if server should respond immediately or the connector
        /// should wait, provided that it will send request body within 1000 ms.
        /// </summary>
        public bool SendExpect100Continue => GetBoolValue("sendExpect100Continue", true);

        /// <summary>
        /// Indicates if with the aid of ContentType header or by content the response type (CSV or JSON) will be determined. Check CheckResponseTypeOnTestConnection property.
        /// </summary>
        public bool AutoDetectResponseType
        {
            get => GetBoolValue("autoDetectResponseType", false);
            set => SetValue("autoDetectResponseType", value);
        }

        /// <summary>
        /// Indicates if in test connection there will be test if URL enpoint returns JSON or CSV
        /// </summary>
        public bool CheckResponseTypeOnTestConnection => GetBoolValue("checkResponseTypeOnTestConnection", false);

        /// <summary>
        /// A boolean that indicates if queryParameters (Query Parameters section) are added 
        /// in the request if they are missing in the final request 
        /// (if they are not already addied with queryFields, limitFieldValue, offsetFieldValue).
        /// By default - false
        /// </summary>
        public bool AddMissingQueryParametersToFinalRequest
        {
            get => GetBoolValue("addMissingQueryParametersToFinalRequest", false);
            set => SetValue("addMissingQueryParametersToFinalRequest", value);
        }
        
        /// <summary>
        /// USERID connection parameter (required for Basic Authentication)
        /// </summary>
        public string UserName
        {
            // Read and written under "UserId", not under the property name.
            get => GetConnectionValue("UserId");
            set => SetConnectionValue("UserId", value);
        }

        /// <summary>
        /// PASSWORD connection parameter (required for Basic Authentication)
        /// </summary>
        public string Password
        {
            // The getter key "Password" and nameof(Password) are the same string.
            get => GetConnectionValue("Password");
            set => SetConnectionValue(nameof(Password), value);
        }

        /// <summary>
        /// The value (for example Bearer) of the authorization header (Authorization: {AuthSchema} {apikey}). 
        /// This field is not settable from front-end.
        /// </summary>
        public string AuthSchema
        {
            get => GetStringValue("authSchema");
            set => SetValue("authSchema", value);
        }

        /// <summary>
        /// Choice of Basic Authentication or not. This field is not settable from front-end
        /// This attribute should be deprecated and AuthenticationType should be used, 
        /// however for backward compatibility it is not possible.
        /// </summary>
        public bool ForceBasicAuthentication
        {
            // Backed by the "forceAuthenticationType" key, whose name differs from the property's.
            get => GetBoolValue("forceAuthenticationType", false);
            set => SetValue("forceAuthenticationType", value);
        }

        /// <summary>
        /// Value that indicates from where to take client certificate
        /// </summary>
        public UseCertificateWay UseCertificate
        {
            get => GetEnumValue("useCertificate", UseCertificateWay.No);
            set => SetValue("useCertificate", value);
        }

        /// <summary>
        /// SErver Certificate Validation mode.
        /// UseTrust - Check server certificate whether it is valid, whether the certificate is signed by known CA authority.
        /// If the said check fails, the https connection cannot be established. By default, UseTrust is true.
        /// None - No validation of the server certificate.
        /// </summary>
        public CertificateValidationMode ServerCertificateValidation
        {
            // In order to support backward compatibility, when property
            // skipServerCertificateValidation(legacy) is available:
            get
            {
                var unknownProperty = this.GetUnknownPropertyValue("skipServerCertificateValidation");
                if (unknownProperty == null)
                {
                    return GetEnumValue("serverCertificateValidation", CertificateValidationMode.UseTrust);
                }

                // Only the exact lowercase "true" turns validation off; any other legacy value
                // means UseTrust.
                return unknownProperty.Equals("true") ? CertificateValidationMode.None : CertificateValidationMode.UseTrust;
            }

            // The setter writes only the new key, so a stored legacy value still decides what the
            // getter returns.
            set => SetValue("serverCertificateValidation", value);
        }


        /// <summary>
        /// A boolean that indicates if mutual SSL certificate validation should be performed.
        /// </summary>
        public bool EnableMutualSslCertificateValidation
        {
            get => GetBoolValue("enableMutualSSL", false);
            set => SetValue("enableMutualSSL", value);
        }

        /// <summary>
        /// Certificate Store Location
        /// </summary>
        public StoreLocation CertificateStoreLocation
        {
            get => GetEnumValue("certificateStoreLocation", StoreLocation.CurrentUser);
            set => SetValue("certificateStoreLocation", value);
        }

        /// <summary>
        /// Certificate Store Name
        /// </summary>
        public StoreName CertificateStoreName
        {
            get => GetEnumValue("certificateStoreName", StoreName.My);
            set => SetValue("certificateStoreName", value);
        }

        /// <summary>
        /// Certificate Thumbprint
        /// </summary>
        public string CertificateThumbprint
        {
            get => GetConnectionValue("certificateThumbprint");
            set => SetConnectionValue("certificateThumbprint", value);
        }

        /// <summary>
        /// Dictionary of root certificates file paths that define the certificate authority chain and their corresponding imported names
        /// </summary>
        public IDictionary<string, string> RootCertificates
        {
            // When the key is absent, a new empty dictionary is returned, so changing it does not
            // change the stored value.
            get => GetKeyValuePairsValue("rootCertificates", new Dictionary<string, string>());
            set => SetValue("rootCertificates", value);
        }

        /// <summary>
        /// Path to the *.crt or *.pfx file that contains only the certificate (the key if it is a pfx file).
        /// </summary>
        public string CertificateFilePath
        {
            get => GetConnectionValue("certificateFilePath");
            set => SetConnectionValue("certificateFilePath", value);
        }

        /// <summary>
        /// The key of the certificate. It is applicable only for crt certificates.
        /// </summary>
        public string CertificateKey
        {
            get => GetConnectionValue("certificateKey");
            set => SetConnectionValue("certificateKey", value);
        }

        /// <summary>
        /// Dictionary of mutual ssl certificates file paths and their corresponding imported names
        /// </summary>
        public IDictionary<string, string> MutualPfxCertificateFiles
        {
            get => GetKeyValuePairsValue("mutualPfxCertificateFiles", new Dictionary<string, string>());
            set => SetValue("mutualPfxCertificateFiles", value);
        }

        /// <summary>
        /// Key of the mutual ssl certificate.
        /// </summary>
        public string MutualPfxCertificateKey
        {
            get => GetConnectionValue("mutualPfxCertificateKey");
            set => SetConnectionValue("mutualPfxCertificateKey", value);
        }

        /// <summary>
        /// A dictionary with additional headers to be added to the http request. A content type header is automatically added if the request body exists.
        /// </summary>
        public IDictionary<string, string> QueryHeaders
        {
            // The dictionary returned is read from the store; assign it back through the setter to
            // persist changes.
            get => GetKeyValuePairsValue("queryHeaders", new Dictionary<string, string>());
            set => SetValue("queryHeaders", value);
        }

        /// <summary>
        /// A list of Urls (absolute paths - baseUrl included) to which trustedLocationsFilePath per base url (all baseUrlFilePaths) should correspond.
        /// </summary>
        public IDictionary<string, string> TrustedLocations
        {
            get => GetKeyValuePairsValue("trustedLocations", new Dictionary<string, string>());
            set => SetValue("trustedLocations", value);
        }

        /// <summary>
        /// A dictionary of query parameters whose keys(names) are added to the final http request as a query parameter with value the corresponding Fields value.
        /// </summary>
        public IDictionary<string, string> QueryParameters
        {
            get => GetKeyValuePairsValue("queryParameters", new Dictionary<string, string>());
            set => SetValue("queryParameters", value);
        }

        /// <summary>
        /// Indicates if the connector shoud refuse to work with other, except https, protocol.
        /// https protocol is recommended but it cannot be imposed, because of backward compatibility.
        /// </summary>
        public bool AllowHttpsOnly
        {
            get => GetBoolValue("allowHttpsOnly", false);
            set => SetValue("allowHttpsOnly", value);
        }
        
        /// <summary>
        /// Off by default; backed by the "allowResponseHeaders" key.
        /// </summary>
        public bool AllowResponseHeaders
        {
            get => GetBoolValue("allowResponseHeaders", false);
            set => SetValue("allowResponseHeaders", value);
        }

        /// <summary>
        /// Empty when not configured.
        /// </summary>
        public IDictionary<string, string> RedirectUrlWhitelist
        {
            get => GetKeyValuePairsValue("redirectUrlWhitelist", new Dictionary<string, string>());
            set => SetValue("redirectUrlWhitelist", value);
        }

        /// <summary>
        /// A boolean that indicates if proxy description should be used in the web request or not.
        /// </summary>
        public bool UseProxy
        {
            get => GetBoolValue("useProxy", false);
            set => SetValue("useProxy", value);
        }

        /// <summary>
        /// Address of the usable Proxy description.
        /// </summary>
        public string ProxyAddress
        {
            get => GetStringValue("proxyAddress");
            set => SetValue("proxyAddress", value);
        }

        /// <summary>
        /// Port of the Proxy description. By default port is 80.
        /// </summary>
        public int ProxyPort
        {
            // int.Parse throws if a stored port is not an integer; port 80 is used when none is
            // set.
            get => int.Parse(GetStringValue("proxyPort", "80"));
            set => SetConnectionValue("proxyPort", value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A boolean which indicates if the ProxyIgnoreLocalAddresses should be taken into account.
        /// </summary>
        public bool ProxyBypassOnLocal
        {
            get => GetBoolValue("proxyBypassOnLocal", false);
            set => SetValue("proxyBypassOnLocal", value);
        }

        /// <summary>
        /// A list of IP Networks (whitelist) for which a server should not be contacted through proxy.
        /// </summary>
        public string ProxyBypass
        {
            // Defaults to an empty string rather than null.
            get => GetStringValue("proxyBypass", string.Empty);
            set => SetValue("proxyBypass", value);
        }

        /// <summary>
        /// A boolean which indicates if the proxy should work under the credentials given by ProxyUserName and ProxyPassword, or default system proxy credentials.
        /// </summary>
        public bool ProxyUseDefaultCredentials
        {
            get => GetBoolValue("proxyUseDefaultCredentials", false);
            set => SetValue("proxyUseDefaultCredentials", value);
        }

        /// <summary>
        /// A username under which the proxy should work.
        /// </summary>
        public string ProxyUserName
        {
            get => GetStringValue("proxyUserName");
            set => SetValue("proxyUserName", value);
        }

        /// <summary>
        /// A password under which the proxy should work.
        /// </summary>
        public string ProxyPassword
        {
            get => GetStringValue("proxyPassword");
            set => SetValue("proxyPassword", value);
        }

        /// <summary>
        /// Off by default; backed by the "isCookieContainerEnabled" key.
        /// </summary>
        public bool IsCookieContainerEnabled
        {
            get => GetBoolValue("isCookieContainerEnabled", false);
            set => SetValue("isCookieContainerEnabled", value);
        }

        #region Unknown Properties

        private ICollection<Property> unknownPropertiesList;

        /// <summary>
        /// The collection is created on first access, so callers never get null.
        /// </summary>
        public ICollection<Property> UnknownPropertiesList => unknownPropertiesList ?? (unknownPropertiesList = new ObservableCollection<Property>());

        private string GetUnknownPropertyValue(string propertyName)
        {
            // Names are matched exactly and case-sensitively; null is returned when the property
            // is absent.
            var unknownProperty = this.UnknownPropertiesList.FirstOrDefault(prop => prop.Name.Equals(propertyName));
            return unknownProperty?.Value;
        }

        #endregion
    }
}
