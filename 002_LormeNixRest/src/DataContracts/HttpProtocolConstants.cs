/*
 * Gathers the two HTTP protocol version strings as constants for shared use.
 */
namespace LormeNix.Rest.DataContracts
{
    public class HttpProtocolConstants
    {
        public const string Version10 = "1.0";
        public const string Version11 = "1.1";
    }
}
