/*
 * Holds metadata tag strings, each equal to its member name, of the kind
 * IConnectionProperties.GetConnectionPropertyByMetadataTag takes to find a property.
 */
namespace LormeNix.Common.Metadata
{
    public static class MetadataTagNames
    {
        public const string ConnectorNamePart = "ConnectorNamePart";
        public const string SpecialFieldUserId = "SpecialFieldUserId";
        public const string SpecialFieldPassword = "SpecialFieldPassword";
        public const string SpecialFieldCommandLinePassword = "SpecialFieldCommandLinePassword";
        public const string InfluencesTables = "InfluencesTables";
        public const string InfluencesFields = "InfluencesFields";
    }
}
