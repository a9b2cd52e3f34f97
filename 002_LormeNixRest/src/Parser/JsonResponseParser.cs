/*
 * Adapts a JSON stream parser to the REST response parser contract. A metadata read passes
 * preloadSymbolsCount to the multi-metadata read and tags the result as JSON; a null result is
 * passed through as null. A data read streams rows lazily, finishing each row's hash first when
 * hashing is enabled. The string-based overloads throw NotSupportedException.
 */
using System.IO;
using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Common.DataContracts;
using System.Collections.Generic;

namespace LormeNix.Rest.Parser
{
  public class JsonResponseParser : IRestResponseParser
  {
    private readonly JsonStreamParser _parserImpl;

    public bool GetMetadataStreamingSupport => true;

    public bool GetDataStreamingSupport => true;

    public JsonResponseParser(IKeyCache keyCache)
    {
      _parserImpl = new JsonStreamParser(keyCache);
    }

    public RestTableMetadata GetHMetadata(StreamReader stream, GetMetadataOptions getMetadataOptions, int preloadSymbolsCount = -1)
    {
      var metadata = _parserImpl.GetMetadataMulti(stream, getMetadataOptions, preloadSymbolsCount);

      if (metadata == null)
      {
        return null;
      }

      return new RestTableMetadata(metadata)
      {
        SourceType = SourceType.JSON
      };
    }

    public RestDataTable GetHDataTable(string text, RestTableMetadata hTableMetadata)
    {
      throw new System.NotSupportedException();
    }

    public RestTableMetadata GetHMetadata(string text)
    {
      throw new System.NotSupportedException();
    }

    /// <summary>
    /// Because this is an iterator, nothing is read until the caller enumerates, so the reader must
    /// stay open until enumeration ends.
    /// </summary>
    public IEnumerable<DataRow> GetHDataTable(StreamReader stream, RestTableMetadata hTableMetadata, FieldInfo[] outputFields, List<PaginationField> paginationProperties, bool enableHashing)
    {
      foreach (var row in _parserImpl.GetDataRows(stream, hTableMetadata.ToHTableMetadata(), outputFields, paginationProperties))
      {
        if (enableHashing)
        {
          row.FinishHashing();
        }

        yield return row;
      }
    }
  }
}
