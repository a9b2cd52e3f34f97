/*
 * Describes a source column type by name, length, format, optional min and max values and a list
 * of custom name/value properties. The internal constructor stores the custom property list as
 * passed, without copying it, and leaves IsBit false. CustomProperties alone has a public setter;
 * the rest are set internally.
 */
using System.Collections.Generic;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Metadata
{
    public class SourceTypeMetadata
    {
        internal SourceTypeMetadata(string name, int length, string format,
            IList<NameValuePair> customProperties, string minValue = null, string maxValue = null)
        {
            Name = name;
            Length = length;
            Format = format;
            CustomProperties = customProperties;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public string Name { get; internal set; }

        public int Length { get; internal set; }

        public string Format { get; internal set; }

        public IList<NameValuePair> CustomProperties { get; set; }

        public string MinValue { get; internal set; }

        public string MaxValue { get; internal set; }

        public bool IsBit { get; internal set; }
    }
}
