/*
 * Holds the names under which instances are resolved from the container, such as the dialog
 * windows StandaloneUtils resolves as Window.
 */
namespace LormeNix.Common
{
    public static class RegisteredInstanceNames
    {
        public const string ConnectorMetadata = "ConnectorMetadata";
        public const string SelectBuilderDialog = "SelectBuilderDialog";
        public const string ConnectionDialog = "ConnectionDialog";
    }
}
