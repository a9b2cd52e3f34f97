namespace LormeNix.Parse.Data
{
    /// <summary>
    /// Cells are indexed by fieldLookup position. HashData carries the raw row text used for change
    /// detection.
    /// </summary>
    public class DataRow
    {
        public string[] Row { get; set; }
        
        public string HashData { get; set; }

        public DataRow(string[] row, string hashData = "")
        {
            Row = row;
            HashData = hashData;
        }

        public void AppendHashData(string s)
        {
            HashData += s;
        }
    }
}
