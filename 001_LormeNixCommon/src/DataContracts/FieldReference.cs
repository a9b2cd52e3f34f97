namespace LormeNix.Common.DataContracts
{
    /// <summary>
    /// Has no data contract attributes, so it is not part of the serialized contracts.
    /// </summary>
    public class FieldReference
    {
        public string Name { get; set; }
        // The full name is the Name with qualifiers
        // E.g., if Name == "Count" and the field CustomerDetails.Count is being
        // queried, then FullName would be "CustomerDetails.Count"
        public string FullName { get; set; }
    }
}
