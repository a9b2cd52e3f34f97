using System.Collections.Generic;
using System.Text;

namespace LormeNix.Common.Utilities
{
    /// <summary>
    /// Reads and writes connection strings of the form name=value;name="value"; as the host splits
    /// them: on ';' outside double quotes, the name before the first '=', the value after it with
    /// surrounding double quotes removed, then both decoded. Names and values are written encoded,
    /// so ';', '=', '"' and '%' inside them survive the split.
    /// </summary>
    public static class ConnectionStringParser
    {
        private const char Separator = ';';
        private const char Assignment = '=';
        private const char Quote = '"';
        private const char Escape = '%';

        /// <summary>
        /// Pairs without '=' are skipped; a repeated name keeps the last value.
        /// </summary>
        public static IDictionary<string, string> Parse(string connectionString)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(connectionString))
            {
                return result;
            }

            var inQuotes = false;
            var start = 0;
            for (var i = 0; i <= connectionString.Length; i++)
            {
                if (i < connectionString.Length && connectionString[i] == Quote)
                {
                    inQuotes = !inQuotes;
                }
                else if (i == connectionString.Length || (connectionString[i] == Separator && !inQuotes))
                {
                    var pair = connectionString.Substring(start, i - start);
                    var assignment = pair.IndexOf(Assignment);
                    if (assignment >= 0)
                    {
                        var name = pair.Substring(0, assignment).Trim();
                        var value = pair.Substring(assignment + 1);
                        if (value.Length >= 2 && value[0] == Quote && value[value.Length - 1] == Quote)
                        {
                            value = value.Substring(1, value.Length - 2);
                        }

                        result[Decode(name)] = Decode(value);
                    }

                    start = i + 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Gives "name=value;" with name and value encoded. encodePasswordProperty encodes the whole
        /// pair once more, the form in which credentials strings are passed on (see
        /// CommandUtils.EncodePasswordProperty); Decode turns it back into a parsable pair.
        /// </summary>
        public static string ComposeProperty(string name, string value, bool quoteValue = false, bool encodePasswordProperty = false)
        {
            var encodedValue = Encode(value);
            var property = Encode(name) + Assignment + (quoteValue ? Quote + encodedValue + Quote : encodedValue) + Separator;

            return encodePasswordProperty ? Encode(property) : property;
        }

        public static string Compose(IEnumerable<KeyValuePair<string, string>> properties)
        {
            var result = new StringBuilder();
            foreach (var property in properties)
            {
                result.Append(ComposeProperty(property.Key, property.Value));
            }

            return result.ToString();
        }

        /// <summary>
        /// Replaces '%', ';', '=' and '"' by '%' and their two hex digits, for example "a;b" gives
        /// "a%3Bb".
        /// </summary>
        public static string Encode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var result = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c == Escape || c == Separator || c == Assignment || c == Quote)
                {
                    result.Append(Escape).Append(((int)c).ToString("X2"));
                }
                else
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Undoes Encode. Only the four sequences Encode writes are replaced; any other '%' stays
        /// as it is.
        /// </summary>
        public static string Decode(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf(Escape) < 0)
            {
                return value;
            }

            var result = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == Escape && i + 2 < value.Length)
                {
                    var decoded = DecodeSequence(value.Substring(i + 1, 2));
                    if (decoded.HasValue)
                    {
                        result.Append(decoded.Value);
                        i += 2;
                        continue;
                    }
                }

                result.Append(value[i]);
            }

            return result.ToString();
        }

        private static char? DecodeSequence(string hex)
        {
            switch (hex.ToUpperInvariant())
            {
                case "25":
                    return Escape;
                case "3B":
                    return Separator;
                case "3D":
                    return Assignment;
                case "22":
                    return Quote;
                default:
                    return null;
            }
        }
    }
}
