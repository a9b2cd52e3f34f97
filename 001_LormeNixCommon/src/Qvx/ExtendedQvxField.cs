/*
 * Extends QvxField, passing every constructor argument to the base, and adds a SourceType that
 * only this assembly can set.
 */
using LormeNix.Common.Metadata;
using GarvovexView.Qvx.QvxLibrary;

namespace LormeNix.Common.Qvx
{
	public class ExtendedQvxField : QvxField
	{
		public ExtendedQvxField(string fieldName, QvxFieldType type, QvxNullRepresentation nullRepresentation, FieldAttrType attrType = FieldAttrType.UNKNOWN) : base(fieldName, type, nullRepresentation, attrType)
		{
		}

		public SourceTypeMetadata SourceType { get; internal set; }
	}
}
