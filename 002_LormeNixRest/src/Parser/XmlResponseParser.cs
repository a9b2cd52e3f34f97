/*
 * Adapts an XML stream parser, built with the given dtdSettings, to the REST response parser
 * contract. A metadata read passes preloadSymbolsCount through and tags the result as XML; a null
 * result is passed through as null. A data read converts the metadata to hierarchical form and
 * streams rows lazily, finishing each row's hash before yielding it when hashing is enabled. The
 * string-based overloads throw NotImplementedException.
 */
using System.IO;
using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Common.DataContracts;
using System.Collections.Generic;

namespace LormeNix.Rest.Parser
{
  public sealed class XmlResponseParser : IRestResponseParser
  {
    private readonly XmlStreamParser _parserImpl;

    public bool GetMetadataStreamingSupport => true;

    public bool GetDataStreamingSupport => true;

    public XmlResponseParser(IKeyCache keyCache, int dtdSettings)
    {
      _parserImpl = new Parse.XmlStreamParser(keyCache, dtdSettings);
    }

    public RestTableMetadata GetHMetadata(StreamReader stream, GetMetadataOptions getMetadataOptions, int preloadSymbolsCount = -1)
    {
      var metadata = _parserImpl.GetMetadata(stream, true, preloadSymbolsCount, getMetadataOptions);

      if (metadata == null)
      {
        return null;
      }

      return new RestTableMetadata(metadata)
      {
        SourceType = SourceType.XML
      };
    }

    public IEnumerable<DataRow> GetHDataTable(StreamReader stream, RestTableMetadata hTableMetadata, FieldInfo[] outputFields, List<PaginationField> paginationFields, bool enableHashing)
    {
      // A new hierarchical tree with parent links is built on every call.
      foreach (var row in _parserImpl.GetDataRows(stream, hTableMetadata.ToHTableMetadata(), outputFields, paginationFields))
      {
        if (enableHashing)
        {
          row.FinishHashing();
        }

        yield return row;
      }
    }

    public RestDataTable GetHDataTable(string responseText, RestTableMetadata hTableMetadata)
    {
      throw new System.NotImplementedException();
    }

    public RestTableMetadata GetHMetadata(string text)
    {
      throw new System.NotImplementedException();
    }
  }
}
