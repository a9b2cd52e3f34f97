/*
 * Holds a key cache and metadata builder options for derived parsers.
 */
using Newtonsoft.Json;
using LormeNix.Parse.Data;

namespace LormeNix.Parse
{
    public class StreamParserBase
    {
        protected IKeyCache _keyCache;
        protected MetadataBuilderOptions _metadataBuilderOptions;
    }
}
