/*
 * Builds and runs the HTTP requests for a REST connection. PrepareRequest combines the saved
 * connection properties with two optional override sets: one from the with-connection parameters
 * and one from a pagination provider. From these it sets the target URI, proxy, authentication,
 * headers, certificate checks and, for POST, the body. PrepareUriForRequest decides which URL wins
 * and how the query parameters merge, and it stops hosts that fall outside the redirect whitelist.
 * Test sends one request and turns any failure into a user-facing message through
 * HandleWebException. The class holds no state of its own; the only process-wide effect is the TLS
 * setting made by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Pagination;
using LormeNix.Rest.Utils;
using LormeNix.Rest.Windows;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Rest.Services
{
    public class RestClient
    {
        /// <summary>
        /// Scheme names HandleWebException accepts as understood when a 401 response names its
        /// scheme in WWW-Authenticate. It compares them after lower-casing the first word of that
        /// header.
        /// </summary>
        private static readonly string[] SupportedAuthenticationProtocols = new[] { "basic", "digest", "ntlm", "kerberos" };

        /// <summary>
        /// Runs once, before the class is first used. It turns on TLS 1.0, 1.1 and 1.2 for every
        /// ServicePointManager connection in the process, not only for requests made here.
        /// </summary>
        static RestClient()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Returns a configured request that has not been sent yet. For POST, the body has already
        /// been written, so the caller only has to call GetResponse. Both override arguments may be
        /// null and are then treated as empty.
        /// </summary>
        public static HttpWebRequest PrepareRequest(RestConnectionProperties connectionProperties, WithConnectionOverrideParameters withConnectionOverrideParameters = null, PaginationOverrideParameters paginationOverrideParameters = null)
        {
            // The "ntlm_current" scheme sends the Windows identity of the running process. It is
            // refused in the two installation modes checked here. "none" is refused in every mode.
            var environmentManager = new EnvironmentManager();
            if (environmentManager.GetInstallationMode() == InstallationMode.Cloud && connectionProperties.AuthSchema == "ntlm_current")
            {
                throw new InvalidConnectionPropertiesException(Properties.LocalizableResourcesUI.RestClient_PrepareRequest_The_win_auth_not_supported_for_enterprise);
            }
            if (environmentManager.GetInstallationMode() == InstallationMode.GarvovexView && connectionProperties.AuthSchema == "ntlm_current")
            {
                throw new InvalidConnectionPropertiesException(Properties.LocalizableResourcesUI.RestClient_PrepareRequest_The_win_auth_not_supported_for_qlikview);
            }
            if (connectionProperties.AuthSchema == "none")
            {
                throw new InvalidConnectionPropertiesException(Properties.LocalizableResourcesUI.RestClient_PrepareRequest_The_connection_format_is_obsolete);
            }

            // Replacing nulls with empty instances lets every helper below read .Url, .Query and
            // .Header without null checks.
            withConnectionOverrideParameters = withConnectionOverrideParameters ?? new WithConnectionOverrideParameters();
            paginationOverrideParameters = paginationOverrideParameters ?? new PaginationOverrideParameters();

            // The URI is resolved before any other setting, so an HTTPS-only breach or a
            // redirect-whitelist breach throws before a request object exists.
            var request = (HttpWebRequest)WebRequest.Create(PrepareUriForRequest(connectionProperties, withConnectionOverrideParameters, paginationOverrideParameters));
            request.AutomaticDecompression = DecompressionMethods.GZip;

            // KeepAlive from the properties is applied only for HTTP/1.0. A "Connection" header
            // set later in SetRequestHeader can still override it.
            if (connectionProperties.HttpProtocol == HttpProtocolConstants.Version10)
            {
                request.ProtocolVersion = HttpVersion.Version10;
                request.KeepAlive = connectionProperties.IsKeepAlive;
            }
            if (connectionProperties.Method == "POST")
            {
                // Expect100Continue lives on the ServicePoint, which is shared by requests to the
                // same host. It therefore also affects other requests to that endpoint.
                request.ServicePoint.Expect100Continue = connectionProperties.SendExpect100Continue;
            }
            if (connectionProperties.UseProxy)
            {
                request.Proxy = GetProxy(connectionProperties);
            }

            request.Method = connectionProperties.Method;
            // The properties hold seconds and HttpWebRequest wants milliseconds, so 30 becomes
            // 30000.
            request.Timeout = connectionProperties.Timeout * 1000;
            request.ReadWriteTimeout = connectionProperties.ReadWriteTimeout * 1000;
            request.AllowAutoRedirect = false;

            request.AllowAutoRedirect = SettingsService.Settings.AllowAutoRedirect;
            if (connectionProperties.IsCookieContainerEnabled)
            {
                request.CookieContainer = new CookieContainer();
            }

            // Headers must come before the body. Once AddBodyToRequest opens the request stream,
            // the request's headers can no longer be changed.
            AddHeadersToRequest(request, connectionProperties, withConnectionOverrideParameters, paginationOverrideParameters);
            CertificateValidator.ConfigureCertificateValidation(request, connectionProperties);

            if (connectionProperties.Method == "POST")
            {
                // Only POST gets a body. For every other method, any body in the properties or
                // overrides is ignored.
                AddBodyToRequest(request, connectionProperties, withConnectionOverrideParameters);
            }
            return request;
        }

        /// <summary>
        /// Builds the proxy from the connection's address and port. It uses either the process's
        /// default credentials or the configured user name and password. ProxyBypass is a
        /// '|'-separated list, so "a|b" adds the two entries "a" and "b" to the bypass list.
        /// </summary>
        private static IWebProxy GetProxy(RestConnectionProperties connectionProperties)
        {
            var proxy = new WebProxy(connectionProperties.ProxyAddress, connectionProperties.ProxyPort) { BypassProxyOnLocal = connectionProperties.ProxyBypassOnLocal };
            proxy.Credentials = connectionProperties.ProxyUseDefaultCredentials ? CredentialCache.DefaultCredentials : new NetworkCredential(connectionProperties.ProxyUserName, connectionProperties.ProxyPassword);
            if (!string.IsNullOrEmpty(connectionProperties.ProxyBypass))
            {
                string[] bypassList = connectionProperties.ProxyBypass.Split(new[] { '|' });
                proxy.BypassArrayList.AddRange(bypassList);
            }
            return proxy;
        }

        /// <summary>
        /// Picks the base URL by precedence: the pagination override URL first, then the
        /// with-connection URL, then the connection URL. Each branch merges query parameters
        /// differently. If a pagination query key also appears in a collection it would be merged
        /// with, the method throws instead of silently choosing a value. Whichever branch runs, the
        /// result then goes through the HTTPS-only and redirect checks.
        /// </summary>
        private static Uri PrepareUriForRequest(RestConnectionProperties connectionProperties, WithConnectionOverrideParameters withConnectionOverrideParameters = null, PaginationOverrideParameters paginationOverrideParameters = null)
        {
            Uri uri;
            string intersectedQueryParameterKey;

            // Copies the dictionary into a NameValueCollection so it can use the same apply and
            // add helpers as the override collections.
            var connectionQueryParameters = new NameValueCollection();
            foreach (var queryParameter in connectionProperties.QueryParameters)
            {
                connectionQueryParameters.Add(queryParameter.Key, queryParameter.Value);
            }

            if (!string.IsNullOrEmpty(paginationOverrideParameters.Url))
            {
                // A pagination URL usually comes from the previous response (for example a next
                // link) and already carries its own query. Here, other parameters are only added
                // when the URL lacks that key, and only when
                // AddMissingQueryParametersToFinalRequest is set.
                uri = new Uri(ForceEncodeUrl(paginationOverrideParameters.Url));
                if (connectionProperties.AddMissingQueryParametersToFinalRequest)
                {
                    // With-connection parameters are added before connection parameters. If both
                    // hold the same key, the with-connection value is the one added, and the later
                    // call skips that key.
                    uri = AddMissingQueryParameters(uri, withConnectionOverrideParameters.Query);
                    uri = AddMissingQueryParameters(uri, connectionQueryParameters);
                }
            }
            else if (!string.IsNullOrEmpty(withConnectionOverrideParameters.Url))
            {
                // In this branch the connection's own URL and query parameters are replaced. The
                // connection parameters come back only as missing-key additions at the end.
                uri = new Uri(ForceEncodeUrl(withConnectionOverrideParameters.Url));
                if (withConnectionOverrideParameters.Query.Count > 0)
                {
                    // ApplyQueryParameters replaces values for matching keys. The with-connection
                    // query therefore overrides the same keys already in the override URL.
                    uri = ApplyQueryParameters(uri, withConnectionOverrideParameters.Query);
                }
                if (paginationOverrideParameters.Query.Count > 0)
                {
                    if (withConnectionOverrideParameters.Query.Count > 0 && CheckIfQueryParamsCollectionsHaveIntersection(paginationOverrideParameters.Query, withConnectionOverrideParameters.Query, out intersectedQueryParameterKey))
                    {
                        throw new InvalidConnectionPropertiesException(string.Format(Properties.LocalizableResourcesUI.RestClient_PrepareUriForRequest_PaginationQueryParameterIsFoundInWithConnectionQueryParametersCollection, intersectedQueryParameterKey));
                    }
                    uri = ApplyQueryParameters(uri, paginationOverrideParameters.Query);
                }
                if (connectionProperties.AddMissingQueryParametersToFinalRequest)
                {
                    uri = AddMissingQueryParameters(uri, connectionQueryParameters);
                }
            }
            else
            {
                // Layers are applied in order: connection parameters, then with-connection
                // parameters, then pagination parameters. Each later layer replaces values for the
                // keys it names.
                uri = new Uri(ForceEncodeUrl(connectionProperties.Url));
                if (connectionQueryParameters.Count > 0)
                {
                    uri = ApplyQueryParameters(uri, connectionQueryParameters);
                }
                if (withConnectionOverrideParameters.Query.Count > 0)
                {
                    uri = ApplyQueryParameters(uri, withConnectionOverrideParameters.Query);
                }
                if (paginationOverrideParameters.Query.Count > 0)
                {
                    // Pagination keys may overlap neither the connection collection nor the
                    // with-connection collection. The first clash found is named in the exception.
                    if (connectionQueryParameters.Count > 0 && CheckIfQueryParamsCollectionsHaveIntersection(paginationOverrideParameters.Query, connectionQueryParameters, out intersectedQueryParameterKey))
                    {
                        throw new InvalidConnectionPropertiesException(string.Format(Properties.LocalizableResourcesUI.RestClient_PrepareUriForRequest_PaginationQueryParameterIsFoundInConnectionDialogQueryParametersCollection, intersectedQueryParameterKey));
                    }
                    if (withConnectionOverrideParameters.Query.Count > 0 && CheckIfQueryParamsCollectionsHaveIntersection(paginationOverrideParameters.Query, withConnectionOverrideParameters.Query, out intersectedQueryParameterKey))
                    {
                        throw new InvalidConnectionPropertiesException(string.Format(Properties.LocalizableResourcesUI.RestClient_PrepareUriForRequest_PaginationQueryParameterIsFoundInWithConnectionQueryParametersCollection, intersectedQueryParameterKey));
                    }
                    uri = ApplyQueryParameters(uri, paginationOverrideParameters.Query);
                }
            }

            // Checked on the final URI. A pagination URL pointing to plain http is therefore
            // rejected too when AllowHttpsOnly is set.
            if (connectionProperties.AllowHttpsOnly && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidConnectionPropertiesException(Properties.LocalizableResourcesUI.RestClient_HTTP_is_not_allowed);
            }

            CheckUrlRedirect(uri, connectionProperties);
            return uri;
        }

        /// <summary>
        /// A target on the same host and port as the connection URL always passes. Any other target
        /// passes only if the whitelist is empty or at least one template matches. A leading "~" on
        /// the connection URL is an encoding marker (see ForceEncodeUrl) and is stripped before
        /// parsing.
        /// </summary>
        private static void CheckUrlRedirect(Uri targetUri, RestConnectionProperties connectionProperties)
        {
            var connectionUrl = connectionProperties.Url;
            if (!string.IsNullOrEmpty(connectionUrl))
            {
                if (connectionUrl.StartsWith("~", StringComparison.Ordinal))
                {
                    connectionUrl = connectionUrl.Remove(0, 1);
                }
                var connectionUri = new Uri(connectionUrl);
                if (connectionUri.Authority == targetUri.Authority)
                {
                    return;
                }
            }

            var whitelist = connectionProperties.RedirectUrlWhitelist.Values.ToList();
            if (whitelist.Count > 0)
            {
                bool isWhitelisted = false;
                foreach (var whiteUrlTemplate in whitelist)
                {
                    // Matching is on OriginalString, so the templates are compared with the URL
                    // text as built, including the scheme and any escapes.
                    if (CheckUriForWhiteTemplate(targetUri.OriginalString, whiteUrlTemplate))
                    {
                        isWhitelisted = true;
                    }
                }
                if (!isWhitelisted)
                {
                    throw new InvalidConnectionPropertiesException(string.Format(Properties.LocalizableResourcesUI.RestClient_CheckUrlRedirect_Redirected_URL_not_in_Whitelist_, targetUri.OriginalString));
                }
            }
        }

        private static bool CheckUriForWhiteTemplate(string targetUrl, string whiteUrlTemplate)
        {
            var templateParts = whiteUrlTemplate.Split(new[] { '*' });
            string prefix = templateParts.Length == 1 ? null : templateParts[0];
            string suffix = templateParts.Length == 2 ? templateParts[1] : templateParts[0];

            if (prefix != null)
            {
                if (!targetUrl.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
                targetUrl = targetUrl.Remove(0, prefix.Length);
            }

            int suffixIndex = targetUrl.IndexOf(suffix, StringComparison.InvariantCultureIgnoreCase);
            if (suffixIndex == -1)
            {
                return false;
            }

            var wildcardPart = targetUrl.Substring(0, suffixIndex);
            if (wildcardPart.Contains('/') || wildcardPart.Contains("\\"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the request succeeds and, if enabled, the response type is supported.
        /// Otherwise it returns a display message; failures are not thrown. The pagination provider
        /// is asked for its first-page overrides, using a table metadata with an empty name, so the
        /// test hits the same URL and headers as the first page of a real load.
        /// </summary>
        public static string Test(RestConnectionProperties connectionProperties)
        {
            PaginationOverrideParameters paginationOverrideParameters = PaginationProviderFactory.GetProvider(connectionProperties, new RestTableMetadata(string.Empty))?.PaginationOverrideParameters;

            // PrepareRequest sits outside the try, so its InvalidConnectionPropertiesException
            // reaches the caller as an exception and is not returned as a message.
            var request = PrepareRequest(connectionProperties, null, paginationOverrideParameters);

            try
            {
                using (var testResponse = request.GetResponse())
                {
                    // A redirect that is not allowed surfaces here as RedirectNotAllowedException.
                    // The catch below turns it into its message.
                    WebResponseHandler.HandlePossibleRedirect(testResponse as HttpWebResponse);
                    var fakeMetaParam = MetaParamHelper.CreateFakeMetadataParameters();
                    if (connectionProperties.CheckResponseTypeOnTestConnection)
                    {
                        var responseType = new ResponseTypeParser(testResponse) { Parameters = fakeMetaParam, Properties = connectionProperties }.GetResponseType(false);
                        if (responseType == ResponseType.NotSupported)
                        {
                            return Properties.LocalizableResourcesUI.RestClient_Test_Response_not_supported;
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                return HandleWebException(wex, connectionProperties);
            }
            catch (RedirectNotAllowedException ex)
            {
                return ex.Message;
            }
            catch (PlatformNotSupportedException ex)
            {
                return ex.Message;
            }
            catch (Exception ex)
            {
                // This is an exact type match. Subclasses of OperationCanceledException fall
                // through and return their own message instead of the connect-failure text.
                if (ex.GetType() == typeof(OperationCanceledException))
                {
                    return Properties.LocalizableResourcesUI.RestClient_HandleWebException_Failure_to_connect_to_server;
                }
                return ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Maps a WebException to a localized message by its status. Connection-level failures get
        /// fixed texts. A protocol error reads the server's response to report the HTTP status code
        /// and description, plus a hint or a trimmed copy of the response body.
        /// </summary>
        public static string HandleWebException(WebException wex, RestConnectionProperties connectionProperties)
        {
            string errorMessage;

            switch (wex.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    return Properties.LocalizableResourcesUI.RestClient_HandleWebException_Failure_to_connect_to_server;
                case WebExceptionStatus.ReceiveFailure:
                    return Properties.LocalizableResourcesUI.RestClient_HandleWebException_Failure_to_receive_complete_HTTP_response_from_server;
                case WebExceptionStatus.Timeout:
                    return Properties.LocalizableResourcesUI.RestClient_HandleWebException_Timeout_when_waiting_for_HTTP_response_from_server;
                case WebExceptionStatus.ConnectionClosed:
                    return Properties.LocalizableResourcesUI.RestClient_HandleWebException_Connection_with_server_closed_prematurely;
                case WebExceptionStatus.ProtocolError:
                    // The using disposes the error response, which releases its connection, on
                    // every return path inside this case.
                    using (var response = (HttpWebResponse)wex.Response)
                    {
                        // A redirect status gets no body text. It reports either that redirects
                        // are disallowed by settings, or the base exception's message.
                        if (WebResponseHandler.IsRedirectedToAnotherUrl(response))
                        {
                            if (!SettingsService.Settings.AllowAutoRedirect)
                            {
                                return new RedirectNotAllowedException().Message;
                            }

                            return WebMessagesUtils.PrepareWebMessage(wex.GetBaseException().Message);
                        }

                        // The body is read before the status switch, even for statuses whose
                        // message does not use it.
                        string response_str = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        response_str = LimitHttpErrorMessage(response_str);

                        // The format string has two placeholders: the numeric code and the
                        // description. A 500 response, for example, fills them with 500 and its
                        // description, followed by two blank lines.
                        string httpProtocolErrorMessage = string.Format(Properties.LocalizableResourcesUI.RestClient_HandleWebException_HTTP_protocol_error + Environment.NewLine + Environment.NewLine, (int)response.StatusCode, response.StatusDescription);

                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                                {
                                    var authenticationSchema = GetAuthenticationSchema(response);
                                    // A 401 whose WWW-Authenticate first word is not in
                                    // SupportedAuthenticationProtocols (for example "Bearer") is
                                    // reported as an unsupported scheme. A missing header or a
                                    // supported scheme gives the generic authentication-required
                                    // text.
                                    if (authenticationSchema != null && !SupportedAuthenticationProtocols.Contains(authenticationSchema.ToLower()))
                                    {
                                        return httpProtocolErrorMessage + string.Format(Properties.LocalizableResourcesUI.RestClient_HandleWebException_authentication_schema_provided_not_supported, authenticationSchema);
                                    }
                                    return httpProtocolErrorMessage + Properties.LocalizableResourcesUI.RestClient_HandleWebException_Requested_resource_requires_authentication_;
                                }
                            case HttpStatusCode.Forbidden:
                                return httpProtocolErrorMessage + Properties.LocalizableResourcesUI.RestClient_HandleWebException_The_server_refuses_to_fulfill_the_request_;
                            case HttpStatusCode.NotFound:
                            case HttpStatusCode.ProxyAuthenticationRequired:
                                return WebMessagesUtils.PrepareWebMessage(wex.GetBaseException().Message);
                            default:
                                return httpProtocolErrorMessage + response_str;
                        }
                    }
                case WebExceptionStatus.NameResolutionFailure:
                    return Properties.LocalizableResourcesUI.RestClient_HandleWebException_DNS_error;
                case WebExceptionStatus.TrustFailure:
                    errorMessage = wex.Message;
                    // TLS trust failures often carry the certificate detail only in the inner
                    // exception, so its message is appended when there is one.
                    if (wex.InnerException != null && !string.IsNullOrWhiteSpace(wex.InnerException.Message))
                    {
                        errorMessage = $"{errorMessage} {wex.InnerException.Message}";
                    }
                    return errorMessage;
                default:
                    return Properties.LocalizableResourcesUI.RestClient_HandleWebException_Couldn_t_connect_to_the_server;
            }
        }

        /// <summary>
        /// Returns the first space-separated word of the WWW-Authenticate header, or null when the
        /// header is absent. "Digest realm=x" gives "Digest".
        /// </summary>
        private static string GetAuthenticationSchema(HttpWebResponse response)
        {
            var authenticationSchema = response.Headers[HttpResponseHeader.WwwAuthenticate];
            if (authenticationSchema != null)
            {
                authenticationSchema = authenticationSchema.Split(' ').First();
            }
            return authenticationSchema;
        }

        /// <summary>
        /// Keeps at most the first 300 characters, then at most 10 lines of those, and appends
        /// "..." if anything was cut. For example, a 1000-character body becomes 300 characters
        /// plus "...", and a short body of 12 lines becomes its first 10 lines plus "...".
        /// </summary>
        private static string LimitHttpErrorMessage(string src)
        {
            var substring = src.Substring(0, Math.Min(300, src.Length));

            substring = string.Join(Environment.NewLine, substring.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Take(10));

            if (substring.Length < src.Length)
            {
                substring += "...";
            }

            return substring;
        }

        /// <summary>
        /// Used by SetRequestHeader for the body-related headers content-type, content-length and
        /// transfer-encoding, which are rejected for GET. The method comparison is exact and
        /// case-sensitive.
        /// </summary>
        private static void ThrowNotSupportedHeaderForGET(WebRequest request, string header)
        {
            if (request.Method == "GET")
            {
                throw new InvalidConnectionPropertiesException(string.Format(Properties.LocalizableResourcesUI.RestClient_ThrowNotSupportedHeaderForGET_Request_header___0___is_not_supported_for_GET_method_, header));
            }
        }

        /// <summary>
        /// For each key in queryParameters, every existing value under that key is removed and all
        /// new values are added. Other keys are kept. Removing and then adding moves the key to the
        /// end: "?a=1&amp;b=2" with a=3 becomes "b=2&amp;a=3".
        /// </summary>
        private static Uri ApplyQueryParameters(Uri uri, NameValueCollection queryParameters)
        {
            var uriBuilder = new UriBuilder(uri);
            var uriQueryParameters = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);

            foreach (var queryParameterName in queryParameters.AllKeys)
            {
                uriQueryParameters.Remove(queryParameterName);
                foreach (var value in queryParameters.GetValues(queryParameterName))
                {
                    uriQueryParameters.Add(queryParameterName, value);
                }
            }

            uriBuilder.Query = ToQueryString(uriQueryParameters);

            return uriBuilder.Uri;
        }

        /// <summary>
        /// Adds only the keys that were not in the URI's query before this call. Keys already
        /// present keep their values unchanged. The presence check is an exact string comparison
        /// against that snapshot of the original keys.
        /// </summary>
        private static Uri AddMissingQueryParameters(Uri uri, NameValueCollection queryParameters)
        {
            if (queryParameters.Count == 0)
            {
                return uri;
            }

            var uriBuilder = new UriBuilder(uri);
            var uriQueryParameters = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);

            // The snapshot is taken before any additions. A key present in queryParameters
            // therefore gets all of its values added, not just the first.
            var originalUrlQueryParameters = uriQueryParameters.AllKeys;
            foreach (var queryParameterName in queryParameters.AllKeys)
            {
                if (!originalUrlQueryParameters.Contains(queryParameterName))
                {
                    foreach (var value in queryParameters.GetValues(queryParameterName))
                    {
                        uriQueryParameters.Add(queryParameterName, value);
                    }
                }
            }

            uriBuilder.Query = ToQueryString(uriQueryParameters);

            return uriBuilder.Uri;
        }


        /// <summary>
        /// Reports whether any key appears in both collections, and returns the first shared key
        /// through the out parameter, or an empty string when there is none. The callers use that
        /// key in their exception text.
        /// </summary>
        private static bool CheckIfQueryParamsCollectionsHaveIntersection(NameValueCollection firstQueryParameters, NameValueCollection secondQueryParameters, out string intersectedQueryParameterKey)
        {
            bool result = false;
            intersectedQueryParameterKey = string.Empty;

            var firstQueryParameterKeys = firstQueryParameters.AllKeys;
            var secondQueryParameterKeys = secondQueryParameters.AllKeys;

            var queryParameterKeyIntersection = firstQueryParameterKeys.Intersect(secondQueryParameterKeys);

            if (queryParameterKeyIntersection.Any())
            {
                result = true;
                intersectedQueryParameterKey = queryParameterKeyIntersection.First();
            }

            return result;
        }

        private static void SetAnonymousAuth(HttpWebRequest request)
        {
        }

        /// <summary>
        /// Sends the Windows credentials of the process identity. PrepareRequest has already
        /// refused this scheme in the two installation modes it checks.
        /// </summary>
        private static void SetNtlmCurrentUserAuth(HttpWebRequest request)
        {
            request.Credentials = CredentialCache.DefaultNetworkCredentials;
        }

        private static void SetNtlmAuth(HttpWebRequest request, RestConnectionProperties connectionProperties)
        {
            var cache = new CredentialCache();
            cache.Add(new Uri(string.Format("{0}://{1}:{2}", request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port)), "NTLM", new NetworkCredential(connectionProperties.UserName, connectionProperties.Password));

            foreach (var trustedLocation in connectionProperties.TrustedLocations)
            {
                cache.Add(new Uri(trustedLocation.Value), "NTLM", new NetworkCredential(connectionProperties.UserName, connectionProperties.Password));
            }

            request.Credentials = cache;
        }

        private static void SetBasicAuth(HttpWebRequest request, RestConnectionProperties connectionProperties)
        {
            // Sends the credentials preemptively on the first request, with no challenge
            // round-trip. "user:pass" is UTF-8 encoded and then Base64 encoded, giving the header
            // "Basic dXNlcjpwYXNz".
            var credentials = $"{connectionProperties.UserName}:{connectionProperties.Password}";
            credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials));
            request.Headers[HttpRequestHeader.Authorization] = $"Basic {credentials}";
        }

        private static void SetDigestAuth(HttpWebRequest request, RestConnectionProperties connectionProperties)
        {
            var cache = new CredentialCache();
            // Unlike NTLM, the Digest credential is registered under the exact request URI, not
            // under the origin.
            cache.Add(request.RequestUri, "Digest", new NetworkCredential(connectionProperties.UserName, connectionProperties.Password));
            request.Credentials = cache;
        }

        /// <summary>
        /// Sets authentication first, then merges the headers in order: connection headers, then
        /// with-connection overrides (which replace matching keys), then pagination headers. A
        /// pagination header may not share a name with either of the other two sources; such a
        /// clash throws. Unknown AuthSchema values throw before any header is set.
        /// </summary>
        private static void AddHeadersToRequest(HttpWebRequest request, RestConnectionProperties connectionProperties, WithConnectionOverrideParameters withConnectionOverrideParameters, PaginationOverrideParameters paginationOverrideParameters)
        {
            IDictionary<string, string> headers = connectionProperties.QueryHeaders;

            switch (connectionProperties.AuthSchema)
            {
                case "anonymous":
                    SetAnonymousAuth(request);
                    break;
                case "ntlm":
                    SetNtlmAuth(request, connectionProperties);
                    break;
                case "ntlm_current":
                    SetNtlmCurrentUserAuth(request);
                    break;
                case "basic":
                    SetBasicAuth(request, connectionProperties);
                    break;
                case "digest":
                    SetDigestAuth(request, connectionProperties);
                    break;
                default:
                    throw new InvalidConnectionPropertiesException(string.Format(Properties.LocalizableResourcesUI.RestClient_AddHeadersToRequest_Invalud_Authentication_Schema_value___0__, connectionProperties.AuthSchema));
            }

            foreach (var header in withConnectionOverrideParameters.Header)
            {
                headers[header.Key] = header.Value;
            }

            // Name matching here uses the dictionaries' key comparison as passed to Intersect,
            // which is the default string equality, so it is case-sensitive.
            var intersectedHeader = connectionProperties.QueryHeaders.Keys.Intersect(paginationOverrideParameters.Header.Keys).FirstOrDefault();
            if (intersectedHeader != null)
            {
                throw new InvalidConnectionPropertiesException(string.Format(Properties.LocalizableResourcesUI.RestClient_AddHeadersToRequest_PaginationHeaderFoundInConnectionDialogHeadersCollection, intersectedHeader));
            }

            intersectedHeader = paginationOverrideParameters.Header.Keys.Intersect(withConnectionOverrideParameters.Header.Keys).FirstOrDefault();
            if (intersectedHeader != null)
            {
                throw new InvalidConnectionPropertiesException(string.Format(Properties.LocalizableResourcesUI.RestClient_AddHeadersToRequest_PaginationHeaderFoundInWithConnectionHeadersCollection, intersectedHeader));
            }

            foreach (var header in paginationOverrideParameters.Header)
            {
                // Add (not the indexer) is used here; the intersection checks above are meant to
                // make sure these keys are new.
                headers.Add(header.Key, header.Value);
            }

            foreach (var header in headers)
            {
                // Each header goes through SetRequestHeader, because HttpWebRequest only accepts
                // restricted headers through its own properties.
                SetRequestHeader(request, header.Key, header.Value);
            }
        }

        /// <summary>
        /// The text encoding is looked up by name, and GetEncoding throws for an unknown name even
        /// when there is no body. The with-connection body takes priority over the stored request
        /// body. If both are null, nothing is written and ContentLength stays unset.
        /// </summary>
        private static void AddBodyToRequest(HttpWebRequest request, RestConnectionProperties connectionProperties, WithConnectionOverrideParameters withConnectionOverrideParameters)
        {
            var encoding = System.Text.Encoding.GetEncoding(connectionProperties.BodyEncodingName);
            var body = withConnectionOverrideParameters.Body ?? connectionProperties.RequestBody;
            if (body != null)
            {
                var bodyBytes = encoding.GetBytes(body);
                // ContentLength is the encoded byte count, not the character count, so multi-byte
                // characters in UTF-8 are counted correctly.
                request.ContentLength = bodyBytes.Length;
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                }
            }
        }

        private static string ForceEncodeUrl(string url)
        {
            if (url == null)
            {
                return null;
            }

            if (url.StartsWith("~", StringComparison.Ordinal))
            {
                url = Uri.EscapeUriString(url.Remove(0, 1)).Replace("+", "%2B");
            }

            return url;
        }

        /// <summary>
        /// Turns the collection back into "k=v&amp;k=v" form, escaping every key and value with
        /// EscapeDataString and emitting one pair per value. ParseQueryString stores bare tokens
        /// such as "flag" in "?flag&amp;x=1" under a null key. These are written back without "=",
        /// so that query round-trips to "flag&amp;x=1".
        /// </summary>
        internal static string ToQueryString(NameValueCollection nvc)
        {
            var pairs = nvc.AllKeys.SelectMany(key => nvc.GetValues(key).Select(value =>
                key == null
                    ? Uri.EscapeDataString(value)
                    : $"{Uri.EscapeDataString(key)}={Uri.EscapeDataString(value)}"));
            return string.Join("&", pairs);
        }

        private static void SetRequestHeader(HttpWebRequest request, string headerKey, string headerValue)
        {
            // Header names are matched without regard to case. Restricted headers are set through
            // their typed properties, and all others go into the Headers collection.
            switch (headerKey.ToLower())
            {
                case "accept":
                    request.Accept = headerValue;
                    return;
                case "connection":
                    request.KeepAlive = HeaderUtil.ParseKeepAlive(headerValue);
                    return;
                case "content-type":
                    ThrowNotSupportedHeaderForGET(request, headerKey);
                    request.ContentType = headerValue;
                    return;
                case "content-length":
                    ThrowNotSupportedHeaderForGET(request, headerKey);
                    // A content-length header is always rejected, because the length is set from
                    // the body in AddBodyToRequest. A GET request gets the GET-specific message
                    // first.
                    throw new InvalidConnectionPropertiesException(Properties.LocalizableResourcesUI.RestClient_SetRequestHeader_Content_Length_header_is_set_automatically_based_on_provided_request_body_);
                case "date":
                    // The value must follow the invariant universal sortable pattern, yyyy-MM-dd
                    // HH:mm:ssZ. Any other form makes ParseExact throw a FormatException.
                    request.Date = DateTime.ParseExact(headerValue, DateTimeFormatInfo.InvariantInfo.UniversalSortableDateTimePattern, DateTimeFormatInfo.InvariantInfo);
                    return;
                case "expect":
                    request.Expect = headerValue;
                    return;
                case "host":
                    request.Host = headerValue;
                    return;
                case "if-modified-since":
                    request.IfModifiedSince = HeaderUtil.ParseIfModifiedSinceDate(headerValue);
                    return;
                case "range":
                    request.AddRange(HeaderUtil.ParseRange(headerValue));
                    return;
                case "referer":
                    request.Referer = headerValue;
                    return;
                case "transfer-encoding":
                    ThrowNotSupportedHeaderForGET(request, headerKey);
                    // Sending chunked is switched on before the value is checked. The value names
                    // only the extra encodings; "chunked" itself is rejected, because
                    // HttpWebRequest adds it when SendChunked is true.
                    request.SendChunked = true;
                    if (headerValue.StartsWith("chunked", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidConnectionPropertiesException(Properties.LocalizableResourcesUI.RestClient_SetRequestHeader_Transfer_Encoding_header_value_can_t_start_with__chunked__);
                    }
                    request.TransferEncoding = headerValue;
                    return;
                case "user-agent":
                    request.UserAgent = headerValue;
                    return;
                default:
                    // Non-restricted names are set by the indexer, so a header repeated in the
                    // merged dictionary would keep only its last value.
                    request.Headers[headerKey] = headerValue;
                    return;
            }
        }
    }
}
