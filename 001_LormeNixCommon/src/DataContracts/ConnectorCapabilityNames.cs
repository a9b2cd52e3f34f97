/*
 * Holds the string names that identify connector capabilities.
 */
namespace LormeNix.Common.DataContracts
{
    public static class ConnectorCapabilityNames
    {
        public const string RowFilterRaw = "RowFilterRawCapability";
        public const string RowCount = "RowCountCapability";
    }
}
