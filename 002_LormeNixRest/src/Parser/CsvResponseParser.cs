/*
 * Adapts a CSV stream parser to the REST response parser contract. A metadata read is wrapped into
 * a RestTableMetadata tagged as CSV, and a null result is passed through as null. A data read
 * converts that metadata back to hierarchical form and streams rows lazily, finishing each row's
 * hash first when hashing is enabled. The string-based overloads throw NotImplementedException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Common.DataContracts;

namespace LormeNix.Rest.Parser
{
  public class CsvResponseParser : IRestResponseParser
  {
    private readonly CsvStreamParser _parserImpl;

    public bool GetMetadataStreamingSupport => true;

    public bool GetDataStreamingSupport => true;

    public CsvResponseParser(IKeyCache keyCache, bool hasHeader, string delimiter = ",", string quote = "\"")
    {
      // The keyword "tab" becomes a real tab character before the inner parser sees it; any other
      // delimiter is passed through unchanged.
      if (delimiter == "tab")
      {
        delimiter = "\t";
      }

      _parserImpl = new CsvStreamParser(keyCache, hasHeader, delimiter, quote);
    }

    public RestTableMetadata GetHMetadata(StreamReader stream, GetMetadataOptions getMetadataOptions, int preloadSymbolsCount = -1)
    {
      var metadata = _parserImpl.GetMetadata(stream, getMetadataOptions);

      if (metadata == null)
      {
        return null;
      }

      return new RestTableMetadata(metadata)
      {
        SourceType = SourceType.CSV
      };
    }

    public RestTableMetadata GetHMetadata(string text)
    {
      throw new System.NotImplementedException();
    }

    public RestDataTable GetHDataTable(string responseText, RestTableMetadata hTableMetadata)
    {
      throw new System.NotImplementedException();
    }

    public IEnumerable<DataRow> GetHDataTable(StreamReader stream, RestTableMetadata hTableMetadata, FieldInfo[] outputFields, List<PaginationField> paginationFields, bool enableHashing)
    {
      // Maps each output field's alias, or its name when the alias is null, to its position in
      // outputFields. For example, fields a and b where b has alias x give {a:0, x:1}; two fields
      // resolving to the same key make ToDictionary throw.
      var outputFieldWithIndex = outputFields
        .Select((f, i) => new { index = i, fi = f })
        .ToDictionary(pair => pair.fi.Alias ?? pair.fi.Name, pair => pair.index);

      foreach (var row in _parserImpl.GetDataRows(stream, hTableMetadata.ToHTableMetadata(), outputFieldWithIndex))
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
