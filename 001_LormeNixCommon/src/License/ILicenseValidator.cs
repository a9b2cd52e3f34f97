/*
 * Defines license validity and message severity levels, and the contract that validates a license
 * into LicenseInfo.
 */
namespace LormeNix.Common.License
{
    public enum LicenseStatus
    {
        Valid,
        Invalid
    }

    public enum LicenseMessageStatus
    {
        Error,
        Warning,
        Info
    }

    public interface ILicenseValidator
    {
        LicenseInfo ValidateLicense();
    }
}
