/*
 * Optional hook that GetMetadata calls to replace the parsed metadata.
 */
using System;
using LormeNix.Parse.Data;

namespace LormeNix.Parse
{
    public class GetMetadataOptions
    {
        public Func<HierarchicalTableMetadata, HierarchicalTableMetadata> OnMetadataLoaded;
    }
}
