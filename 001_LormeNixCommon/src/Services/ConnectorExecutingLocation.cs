/*
 * Lists the locations a running connector can be reported in, including Unknown.
 */
namespace LormeNix.Common.Services
{
    public enum ConnectorExecutingLocation
    {
        ProgramFiles,
        UserProfile,
        Unknown
    }
}
