/*
 * Works out whether a web response holds XML, JSON or CSV. It first matches the Content-Type
 * against a pattern for each type and rejects HTML types, then buffers the whole body in memory
 * once. It then tries to build table metadata using the guessed type, and falls back to the other
 * types in list order. Parameters and Properties must be set before GetResponseType is called,
 * because each trial clones Parameters with the candidate responseType and builds its parser
 * through the factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using LormeNix.Parse;
using LormeNix.Rest.Utils;
using LormeNix.Rest.Windows;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;

namespace LormeNix.Rest.Parser
{
  public static class ResponseTypeExtensions
  {
    /// <summary>
    /// For example, ResponseType.JSON gives "JSON", the value stored as the responseType meta
    /// parameter during trials.
    /// </summary>
    public static string ToResponseString(this ResponseType responseType)
    {
      return responseType.ToString().ToUpper();
    }
  }

  [Localizable(false)]
  internal class ResponseTypeParser
  {
    private byte[] dataCache;
    private bool isDataCached;
    private int cachedStringSize;
    /// <summary>
    /// Each type's pattern is inserted here, so the type token must end the content type.
    /// "application/vnd.api+json" matches JSON through the optional prefix that ends in a
    /// non-alphanumeric character, while "application/json; charset=utf-8" does not match because
    /// text follows the token.
    /// </summary>
    private const string FormatPattern = @"application/{0}$";
    private static string[] _forbiddenContentTypes;

    public GetTableMetadataParameters Parameters { get; set; }
    public IConnectionProperties Properties { get; set; }

    private readonly WebResponse _response;
    private static readonly IDictionary<ResponseType, string> FormatPatterns;

    static ResponseTypeParser()
    {
      _forbiddenContentTypes = new[]
      {
        "text/html",
        "application/xhtml+xml",
      };

      FormatPatterns = new Dictionary<ResponseType, string>();
      FormatPatterns.Add(ResponseType.XML, @"(.*[^a-zA-Z0-9])?(?<type>(xml)|(soap)|(svg))");
      FormatPatterns.Add(ResponseType.JSON, @"(.*[^a-zA-Z0-9])?(?<type>(json))");
      // CSV has no prefix group, so only a content type ending in "application/csv" matches;
      // "application/x-csv" does not.
      FormatPatterns.Add(ResponseType.CSV, @"(?<type>(csv))");
    }

    private readonly IList<ResponseType> _responseTypes = new List<ResponseType>();

    public ResponseTypeParser(WebResponse response)
    {
      _response = response;
      // The order of this list is the fallback order used by GetResponseType.
      _responseTypes.Add(ResponseType.XML);
      _responseTypes.Add(ResponseType.JSON);
      _responseTypes.Add(ResponseType.CSV);
    }

    private Regex FormatRegex(ResponseType response)
    {
      return new Regex(string.Format(FormatPattern, FormatPatterns[response]));
    }

    public ResponseType GetResponseType(bool forceAnalyzeResponse = true)
    {
      var responseType = GetResponseTypeFromContentType(_response.ContentType);
      // A forbidden content type only short-circuits when analysis is not forced; otherwise the
      // body is still buffered and probed.
      if (responseType == ResponseType.NotSupported && !forceAnalyzeResponse)
        return ResponseType.NotSupported;

      CreateCache();

      // An empty body returns before cachedStringSize is set, so it stays 0.
      if (cachedStringSize == 0)
      {
        return ResponseType.Unknown;
      }

      if (TryGetMetadata(responseType))
      {
        return responseType;
      }
      // Tries the remaining types in list order, skipping the one already tried; when none yields
      // metadata, FirstOrDefault returns the enum's default value.
      return _responseTypes.Except(new[] { responseType }).FirstOrDefault(TryGetMetadata);
    }

    private ResponseType GetResponseTypeFromContentType(string contentType)
    {
      // The match is a case-insensitive substring test, so "TEXT/HTML; charset=utf-8" is rejected.
      if (_forbiddenContentTypes.Any(t => _response.ContentType.IndexOf(t, StringComparison.InvariantCultureIgnoreCase) != -1))
      {
        return ResponseType.NotSupported;
      }
      return _responseTypes.FirstOrDefault(x => FormatRegex(x).IsMatch(contentType));
    }

    private void CreateCache()
    {
      if (isDataCached)
        return;

      // The flag is set before reading, so the response stream is read at most once, even when it
      // turns out empty.
      isDataCached = true;

      using (var stream = _response.GetResponseStream())
      {
        const int bufferSize = 8192;
        var outStream = new MemoryStream(bufferSize);
        int byteCount = ObjectUtils.CopyStream(stream, outStream, bufferSize);
        if (byteCount == 0) return;

        // Trimming the capacity to byteCount makes GetBuffer return an array exactly byteCount
        // long, with no trailing unused bytes.
        outStream.Capacity = byteCount;
        dataCache = outStream.GetBuffer();
      }

      using (var sr = new StreamReader(new MemoryStream(dataCache)))
      {
        // Decodes the buffer and stores its character count minus one; this value is passed to the
        // parsers as preloadSymbolsCount.
        cachedStringSize = sr.ReadToEnd().Length - 1;
      }
    }

    private bool TryGetMetadata(ResponseType type)
    {
      if (type == ResponseType.Unknown)
      {
        return false;
      }

      // Any exception thrown while parsing counts as "not this type", just like a null result.
      try
      {
        if (GetTableMetadataFromResponse(type) == null)
        {
          return false;
        }

        return true;
      }
      catch { }

      return false;
    }

      private RestTableMetadata GetTableMetadataFromResponse(ResponseType responseType)
      {
          // The clone keeps each trial's responseType meta parameter from altering the caller's
          // Parameters.
          var parameters = ObjectUtils.DeepClone(Parameters);
          MetaParamHelper.AddCustomMetaParam(parameters, "responseType", responseType.ToResponseString());

          var options = SourceOptions.CreateFromTableMetadata(parameters);
          var parser = RestResponseParserFactory.CreateParser(Properties, options, new KeyCache());

          RestTableMetadata tableMetadata;
          // Each trial reads from a fresh MemoryStream over the same cached bytes, so earlier
          // trials do not consume the data.
          using (var stream = new StreamReader(new MemoryStream(dataCache)))
          {
              tableMetadata = parser.GetHMetadata(stream, new GetMetadataOptions(), cachedStringSize);
          }

          return tableMetadata;
      }
    }
  }
