/*
 * Holds settable text settings such as delimiters, special characters and a regex pattern. The
 * constructor creates the keyword list and the custom data dictionary empty, so neither starts
 * null.
 */
using System.Collections.Generic;

namespace LormeNix.Common.Metadata
{
    public class SourceInfoMetadata
    {
		public SourceInfoMetadata()
		{
            this.Keywords = new List<string>();
            this.CustomData = new Dictionary<string, string>();
        }
		
        public string DelimiterStart { get; set; }

        public string DelimiterEnd { get; set; }

        public IList<string> Keywords { get; private set; }

        public string SpecialCharacters { get; set; }

        public string RegexPattern { get; set; }

        public Dictionary<string,string> CustomData { get; private set; }
    }
}
