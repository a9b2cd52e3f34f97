/*
 * Read-only settings for request encodings, redirects, blocked IPs, allowed sources, localhost
 * connections and a certificate directory.
 */
namespace LormeNix.Rest.Services
{
    public interface ISettings
    {
        string[] AdditionalRequestEncodings { get; }

        bool AllowAutoRedirect { get; }
        string[] BlockedIPs { get; }
        string[] AllowSources { get; }
        bool AllowLocalhostConnection { get; }
        string CertificateDirectoryPath { get; }
    }
}
