/*
 * Holds one output row's values by slot, plus text that is built up through the constructor or
 * AppendHashData and can later be replaced by its digest.
 */
namespace LormeNix.Parse.Data
{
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

        /// <summary>
        /// Replaces the collected row text with its SHA-256 digest as hex.
        /// </summary>
        public void FinishHashing()
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Null HashData is hashed as empty text, and the result is 64 uppercase hex
                // characters once BitConverter's dashes are removed.
                HashData = System.BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(HashData ?? ""))).Replace("-", "");
            }
        }
    }
}
