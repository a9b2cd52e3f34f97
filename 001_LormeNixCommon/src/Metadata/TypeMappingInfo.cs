/*
 * Pairs a source type description with its QVX target type. The constructor leaves
 * QvxTargetTypeConfigurationName null until it is set through its internal setter.
 */
namespace LormeNix.Common.Metadata
{
    public class TypeMappingInfo
    {
        internal TypeMappingInfo(SourceTypeMetadata sourceType, QvxTargetTypeMetadata qvxTargetType)
        {
            SourceType = sourceType;
            QvxTargetType = qvxTargetType;
        }

        public SourceTypeMetadata SourceType { get; internal set; }

        public string QvxTargetTypeConfigurationName { get; internal set; }

        public QvxTargetTypeMetadata QvxTargetType { get; internal set; }
    }
}
