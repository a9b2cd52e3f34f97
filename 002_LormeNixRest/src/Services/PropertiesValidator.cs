/*
 * Checks a REST connection's properties and reports problems as pairs of a property's display name
 * and a message. Validate filters a lazily produced sequence down to the entries whose message is
 * not empty. Which checks run depends on other property values. PaginationType picks one set of
 * paging checks, authSchema sets the credentials flag, useCertificate controls the certificate
 * checks and useProxy gates the proxy checks. The GetValidationResult overloads look up each
 * property, run a validator on it and choose the name to report.
 */
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Properties;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;

namespace LormeNix.Rest.Services
{
    internal class PropertiesValidator
    {
        /// <summary>
        /// The property source; every check reads it again when the sequence is enumerated, so
        /// later changes to it show up in later enumerations.
        /// </summary>
        private readonly IConnectionProperties _properties;
        public static PropertiesValidator Create(RestConnectionProperties properties)
        {
            return new PropertiesValidator(properties);
        }

        public PropertiesValidator(IConnectionProperties properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// A property that is not present reads as an empty string, so callers such as
        /// GetPropertyAsBool and the Enum.TryParse calls see "" instead of null.
        /// </summary>
        [Localizable(false)]
        private string GetPropertyValue(string propertyName)
        {
            var property = _properties.GetConnectionProperty(propertyName);

            if (property == null)
            {
                return String.Empty;
            }

            return property.Value;
        }

        /// <summary>
        /// A missing property is reported under the requested name with an empty message, which
        /// Validate then drops, so absent properties are skipped rather than flagged. A present
        /// property is named by DisplayName, falling back to Name.
        /// </summary>
        [Localizable(false)]
        private KeyValuePair<string, string> GetValidationResult(string propertyName, Func<string, string> validator)
        {
            var property = _properties.GetConnectionProperty(propertyName);
            var validationResult = property != null ? validator(property.Value) : String.Empty;
            var name = property == null ? propertyName : property.DisplayName ?? property.Name;
            return new KeyValuePair<string, string>(name, validationResult);
        }

        /// <summary>
        /// Same as the string overload, but hands the validator the whole property cast to T; a
        /// property that is not a T is treated as missing.
        /// </summary>
        [Localizable(false)]
        private KeyValuePair<string, string> GetValidationResult<T>(string propertyName, Func<T, string> validator) where T : Property
        {
            var property = _properties.GetConnectionProperty(propertyName) as T;
            var validationResult = property != null ? validator(property) : string.Empty;
            var name = property == null ? propertyName : property.DisplayName ?? property.Name;
            return new KeyValuePair<string, string>(name, validationResult);
        }

        /// <summary>
        /// Both properties are read and passed together, and the result is reported under a
        /// combined name such as "Total path and Data path" built from their display names.
        /// </summary>
        [Localizable(false)]
        private KeyValuePair<string, string> GetValidationResult(string firstPropertyName, string secondPropertyName, Func<string, string, string> validator)
        {
            var firstProperty = _properties.GetConnectionProperty(firstPropertyName);
            var secondProperty = _properties.GetConnectionProperty(secondPropertyName);
            var validationResult = validator(firstProperty.Value, secondProperty.Value);
            var name = string.Format("{0} and {1}", firstProperty.DisplayName ?? firstProperty.Name, secondProperty.DisplayName ?? secondProperty.Name);
            return new KeyValuePair<string, string>(name, validationResult);
        }

        /// <summary>
        /// Keeps only the entries with a non-empty message, so an empty result means the properties
        /// passed every check that ran. The work is deferred until the result is enumerated.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Validate()
        {
            return ValidateAllConnectionProperties()
                .Where(propValidationResult => !String.IsNullOrEmpty(propValidationResult.Value));
        }

        /// <summary>
        /// As an iterator, this body does not run until enumeration starts, and it runs again on
        /// each enumeration.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ValidateAllConnectionProperties()
        {
            // Pagination values other than the four cases below add no paging checks; the general
            // checks after the switch still run.
            var paginationType = _properties.GetConnectionProperty("PaginationType").Value;

            switch (paginationType)
            {
                case "Offset":
                    yield return GetValidationResult("OffsetStartField", ValidateStartFieldName);
                    yield return GetValidationResult("OffsetStartFieldValue", ValidateStartFieldValue);
                    yield return GetValidationResult("OffsetCountFieldName", ValidateCountFieldName);
                    yield return GetValidationResult("OffsetCountValue", ValidateCountValue);
                    // The total path and data path are validated as a pair: the check fails only
                    // when both are empty.
                    yield return GetValidationResult("OffsetTotalPath", "OffsetDataPath", ValidateTotalAndDataFieldPath);
                    break;
                case "NextPage":
                    yield return GetValidationResult("NextPageField", ValidateNextPageFieldName);
                    yield return GetValidationResult("NextPageFieldValue", ValidateNextPageFieldValue);
                    yield return GetValidationResult("NextPageSizeFieldName", ValidatePageSizeFieldName);
                    yield return GetValidationResult("NextPageSizeFieldValue", ValidatePageSizeValue);
                    yield return GetValidationResult("NextPageTotalPath", "NextPageDataPath", ValidateTotalAndDataFieldPath);
                    break;
                case "NextToken":
                    yield return GetValidationResult("NextTokenFieldName", ValidateNextTokenFieldName);
                    yield return GetValidationResult("NextTokenFieldPath", ValidateNextTokenFieldPath);
                    break;
                case "NextUrl":
                    yield return GetValidationResult("NextUrlFieldPath", ValidateNextUrlFieldPath);
                    break;
            }

            yield return GetValidationResult("url", ValidateUrl);
            yield return GetValidationResult("timeout", ValidateTimeout);
            yield return GetValidationResult("readwritetimeout", ValidateTimeout);
            // The method and request body currently pass through ValidateRequestBody, which
            // accepts any value.
            yield return GetValidationResult("method", ValidateRequestBody);
            yield return GetValidationResult("requestBody", ValidateRequestBody);

            yield return GetValidationResult("authSchema", ValidateAuthSchema);
            var authSchema = GetPropertyValue("authSchema");
            // Matching is case-sensitive: "basic" sets the flag, "Basic" does not.
            var requireCreds = new[] { "basic", "digest", "ntlm" }.Contains(authSchema);

            yield return GetValidationResult<NameValuePairCollectionProperty>("trustedLocations", ValidateTrustedLocations);

            yield return GetValidationResult("UserId", s => ValidateUserName(s, requireCreds));
            yield return GetValidationResult("Password", s => ValidatePassword(s, requireCreds));
            yield return GetValidationResult("useCertificate", ValidateUseCertificate);
            UseCertificateWay certificateStorage;
            // If parsing fails, certificateStorage keeps the enum's default value, and the file
            // path and key checks depend on whether that equals FromFile.
            Enum.TryParse(GetPropertyValue("useCertificate"), true, out certificateStorage);
            yield return GetValidationResult("certificateFilePath", s => ValidateCertificateFilePath(s, certificateStorage));
            yield return GetValidationResult("certificateKey", s => ValidateCertificateKey(s, certificateStorage));

            // Proxy address and port are validated only when useProxy reads as enabled, so bad
            // proxy values are ignored while the proxy is off.
            if (GetPropertyAsBool("useProxy"))
            {
                yield return GetValidationResult("proxyAddress", ValidateIpAddress);
                yield return GetValidationResult("proxyPort", ValidatePort);
            }
        }

        /// <summary>
        /// Returns a message naming the first location whose value the Uri constructor rejects and
        /// stops there. The bare catch also covers a null value. An empty collection passes.
        /// </summary>
        private string ValidateTrustedLocations(NameValuePairCollectionProperty property)
        {
            foreach (NameValuePair location in property.NameValuePairs)
            {
                try
                {
                    new Uri(location.Value);
                }
                catch
                {
                    return string.Format(Properties.LocalizableResourcesUI.PropertiesValidator_ValidateTrustedLocations_Invalid_location_URI___0___, location.Value);
                }
            }

            return string.Empty;
        }

        private string ValidateStartFieldName(string value)
        {
            return String.IsNullOrEmpty(value) ? LocalizableResourcesUI.PropertiesValidator_ValidateStartFieldName_Required : String.Empty;
        }

        private string ValidateNextPageFieldName(string value)
        {
            return String.IsNullOrEmpty(value) ? LocalizableResourcesUI.PropertiesValidator_ValidateNextPageFieldName_Required : String.Empty;
        }

        /// <summary>
        /// The message key says greater than zero, but the test accepts 0: "0" passes, "-1" and
        /// "abc" fail.
        /// </summary>
        private string ValidateStartFieldValue(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateStartFieldValue_Required;
            }
            int intValue;
            if (!int.TryParse(value, out intValue) || intValue < 0)
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateStartFieldValue_GreaterThanZero;
            }
            return String.Empty;
        }

        private string ValidateNextPageFieldValue(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateNextPageFieldValue_Required;
            }
            int intValue;
            if (!int.TryParse(value, out intValue) || intValue < 0)
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateNextPageFieldValue_GreaterThanZero;
            }
            return String.Empty;
        }

        private string ValidateCountFieldName(string value)
        {
            return String.IsNullOrEmpty(value) ? LocalizableResourcesUI.PropertiesValidator_ValidateCountFieldName_Required : String.Empty;
        }

        private string ValidatePageSizeFieldName(string value)
        {
            return String.IsNullOrEmpty(value) ? LocalizableResourcesUI.PropertiesValidator_ValidatePageSizeFieldName_Required : String.Empty;
        }

        private string ValidateCountValue(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateCountValue_Required;
            }
            int intValue;
            // Here zero is rejected too: "0" fails and "1" passes.
            if (!int.TryParse(value, out intValue) || intValue <= 0)
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateCountValue_GreaterThanZero;
            }
            return String.Empty;
        }

        private string ValidatePageSizeValue(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidatePageSizeValue_Required;
            }
            int intValue;
            if (!int.TryParse(value, out intValue) || intValue <= 0)
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidatePageSizeValue_GreaterThanZero;
            }
            return String.Empty;
        }

        /// <summary>
        /// Passes when at least one path is set; for example an empty total path with data path
        /// "items" yields no message.
        /// </summary>
        private string ValidateTotalAndDataFieldPath(string firstValue, string secondValue)
        {
            if (String.IsNullOrEmpty(firstValue) && String.IsNullOrEmpty(secondValue))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateTotalAndDataFieldPath_Required;
            }
            return String.Empty;
        }

        private string ValidateNextTokenFieldName(string value)
        {
            return String.IsNullOrEmpty(value) ? LocalizableResourcesUI.PropertiesValidator_ValidateNextTokenFieldName_Required : String.Empty;
        }

        private string ValidateNextTokenFieldPath(string value)
        {
            return String.IsNullOrEmpty(value) ? LocalizableResourcesUI.PropertiesValidator_ValidateNextTokenFieldPath_Required : String.Empty;
        }

        private string ValidateNextUrlFieldPath(string value)
        {
            return String.IsNullOrEmpty(value) ? LocalizableResourcesUI.PropertiesValidator_ValidateNextUrlFieldPath_Required : String.Empty;
        }

        private string ValidateUrl(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateUrl_Url_cannot_be_empty_;
            }
            value = value.TrimStart('~');
            Uri uri;
            try
            {
                // A relative string such as "/api/items" is not an absolute URI and throws
                // UriFormatException, which is reported as a format error.
                uri = new Uri(value);
            }
            catch (UriFormatException)
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateUrl_Incorrect_Url_format_;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateUrl_Only__http__and__https__proptocols_are_supported_;
            }
            return String.Empty;
        }

        private string ValidateTimeout(string value)
        {
            int intValue;
            if (!int.TryParse(value, out intValue))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateTimeout_Timeout_value_should_be_numeric_;
            }

            // -1 is accepted before the range check; apart from it only 1 to 10000 pass, so "0"
            // and "10001" fail.
            if (intValue == -1)
            {
                return String.Empty;
            }

            if (intValue < 1 || intValue > 10000)
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateTimeout_Timeout_should_be_in_range_1___10000_;
            }
            return String.Empty;
        }

        private string ValidatePort(string value)
        {
            int intValue;
            if (!int.TryParse(value, out intValue))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidatePort_Port_value_should_be_numeric_;
            }
            // Accepts 1 to 65535; "0" and "70000" fail, as does any non-numeric text.
            if (intValue < 1 || intValue > 65535)
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidatePort_Port_should_be_in_range_1___65535_;
            }
            return String.Empty;
        }

        private string ValidateIpAddress(string value)
        {
            IPAddress outAddress;
            // Only literal IPv4 or IPv6 addresses parse; a host name such as "proxy.local" is
            // reported as incorrect.
            return IPAddress.TryParse(value, out outAddress) ? String.Empty : LocalizableResourcesUI.PropertiesValidator_ValidateIPAddress_Incorrect_Url_format_;
        }

        private string ValidateRequestBody(string value)
        {
            return String.Empty;
        }

        private string ValidateUseCertificate(string value)
        {
            UseCertificateWay certificateType;
            // Reads the useCertificate property directly rather than the argument. Enum.TryParse
            // ignores case and also accepts numeric text, so GetName is consulted to reject
            // numbers that name no member, for example "42".
            var parsedAsEnum = Enum.TryParse(GetPropertyValue("useCertificate"), true, out certificateType);
            if (!parsedAsEnum || String.IsNullOrEmpty(Enum.GetName(typeof(UseCertificateWay), certificateType)))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateUseCertificate_Incorrect_certificate_usage_type_value_;
            }
            return String.Empty;
        }

        private string ValidateUserName(string value, bool requirePassword)
        {
            return String.Empty;
        }

        private string ValidatePassword(string value, bool requirePassword)
        {
            return String.Empty;
        }

        private string ValidateAuthSchema(string value)
        {
            // Compares case-sensitively, so only the exact value "none" is flagged.
            return value == "none" ? "Please select Authentication Schema" : String.Empty;
        }

        /// <summary>
        /// Only the FromFile storage mode requires a file; any other mode passes without checks.
        /// </summary>
        private string ValidateCertificateFilePath(string value, UseCertificateWay certificateStorage)
        {
            if (certificateStorage != UseCertificateWay.FromFile)
            {
                return String.Empty;
            }
            if (String.IsNullOrEmpty(value))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateCertificateFilePath_Path_to_the_file_cannot_be_empty_;
            }
            // The stored value is resolved through CertificatesResolver.ResolveCertPath before
            // File.Exists, so a path that resolves elsewhere is checked at its resolved location.
            if (!File.Exists(CertificatesResolver.ResolveCertPath(value)))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateCertificateFilePath_Path_to_the_file_is_incorrect_;
            }
            return String.Empty;
        }

        /// <summary>
        /// A key is required only in FromFile mode; an empty key in any other mode passes.
        /// </summary>
        private string ValidateCertificateKey(string value, UseCertificateWay certificateStorage)
        {
            if (certificateStorage != UseCertificateWay.FromFile)
            {
                return String.Empty;
            }
            if (String.IsNullOrEmpty(value))
            {
                return LocalizableResourcesUI.PropertiesValidator_ValidateCertificateKey_Certificate_Key_cannot_be_empty_;
            }
            return String.Empty;
        }

        private bool GetPropertyAsBool(string propertyName)
        {
            var value = GetPropertyValue(propertyName);

            // Matching is exact and case-sensitive: only "true" or "1" count as enabled, so
            // "True", "yes" and a missing property all read as false.
            return value.Equals("true") || value.Equals("1");
        }
    }
}
