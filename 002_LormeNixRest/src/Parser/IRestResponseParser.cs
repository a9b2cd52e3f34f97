/*
 * Declares a parser contract with two overloads each for metadata and data tables. One overload
 * reads a whole response string; the other reads a StreamReader. Two flags report whether
 * streaming is supported for metadata and for data.
 */
using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Common.DataContracts;
using System.Collections.Generic;

namespace LormeNix.Rest.Parser
{
    public interface IRestResponseParser
    {
        bool GetMetadataStreamingSupport { get; }
        bool GetDataStreamingSupport { get; }
        RestTableMetadata GetHMetadata(System.IO.StreamReader stream, GetMetadataOptions getMetadataOptions, int preloadSymbolsCount);

        RestTableMetadata GetHMetadata(string text);

        RestDataTable GetHDataTable(string responseText, RestTableMetadata hTableMetadata);

        /// <summary>
        /// The stream overload returns rows as an enumerable instead of a RestDataTable. It also
        /// takes output fields, pagination fields and a hashing switch.
        /// </summary>
        IEnumerable<DataRow> GetHDataTable(System.IO.StreamReader stream, RestTableMetadata hTableMetadata, FieldInfo[] outputFields, List<PaginationField> paginationFields, bool enableHashing);
    }
}
