/*
 * Describes the target field type for a mapped column: its QVX field type, attribute type, null
 * representation, field format and length. The internal constructor leaves FieldFormat null and
 * Length zero unless a length is given. Only Length has a public setter.
 */
using GarvovexView.Qvx.QvxLibrary;

namespace LormeNix.Common.Metadata
{
    public class QvxTargetTypeMetadata
    {
        internal QvxTargetTypeMetadata(QvxFieldType type, FieldAttrType attrType, QvxNullRepresentation nullRepresentation,
            int length = 0)
        {
            Type = type;
            AttrType = attrType;
            NullRepresentation = nullRepresentation;
            Length = length;
        }

        public QvxFieldType Type { get; internal set; }

        public FieldAttrType AttrType { get; internal set; }

        public QvxNullRepresentation NullRepresentation { get; internal set; }

        public string FieldFormat { get; internal set; }

        public int Length { get; set; }
    }
}
