/*
 * Declares two enums whose values select among certificate-related options for REST requests.
 */
namespace LormeNix.Rest.DataContracts
{
    public enum CertificateValidationMode
    {
        UseTrust,
        Custom,
        None
    }

    public enum UseCertificateWay
    {
        No,
        Installed,
        FromFile,
    }
}
