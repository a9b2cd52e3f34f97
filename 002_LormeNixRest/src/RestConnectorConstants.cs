/*
 * Holds string constants for a repository name and three component codes, one matching
 * RestLogger's RST tag.
 */
namespace LormeNix.Rest
{
    public static class RestConnectorConstants
    {
        public const string repoName = "dotnetcoreconnector";

        public const string component_RST = "RST";
        public const string component_QVX = "QVX";
        public const string component_SDK = "SDK";
    }
}
