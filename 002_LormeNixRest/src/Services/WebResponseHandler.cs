/*
 * Rejects HTTP redirect replies when the AllowAutoRedirect setting is off, by throwing
 * RedirectNotAllowedException with a localized message. A reply counts as redirected when its
 * status code is anywhere from 300 to 399.
 */
using System;
using System.Net;
using LormeNix.Rest.Properties;

namespace LormeNix.Rest.Services
{
    public class RedirectNotAllowedException : Exception
    {
        public RedirectNotAllowedException() 
            : base(LocalizableResourcesUI.RestClient_HandleWebException_RedirectNotAllowed_Windows)
        { }
    }

    public static class WebResponseHandler
    {
        public static void HandlePossibleRedirect(HttpWebResponse response)
        {
            if (!SettingsService.Settings.AllowAutoRedirect && response.IsRedirectedToAnotherUrl())
            {
                throw new RedirectNotAllowedException();
            }
        }
        public static bool IsRedirectedToAnotherUrl(this HttpWebResponse response)
        {
            var status = (int)response.StatusCode;
            return status >= 300 && status <= 399;
        }
    }
}
