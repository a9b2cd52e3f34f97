/*
 * Pairs a FieldOrder value with its description text.
 */
namespace LormeNix.Common.Windows.Select
{
    public class FieldFormatType
    {
        public FieldOrder FieldOrder { get; set; }
        public string FieldOrderDescription { get; set; }
    }
}
