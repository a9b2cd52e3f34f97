/*
 * Chooses a response parser by the response type string, and every parser shares the given key
 * cache. XML also receives the DTD setting from the connection properties. CSV receives the
 * header, delimiter and quote options.
 */
using System;
using LormeNix.Parse;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Common.Metadata;

namespace LormeNix.Rest
{
	public class RestResponseParserFactory
	{
		public static IRestResponseParser CreateParser(IConnectionProperties properties, SourceOptions sourceOptions, IKeyCache keyCache)
		{
			switch (sourceOptions.ResponseType)
			{
				case "JSON":
					return new JsonResponseParser(keyCache);
				case "XML":
					// The properties must be RestConnectionProperties; any other type makes the
					// cast throw.
					return new XmlResponseParser(keyCache, ((RestConnectionProperties)properties).XMLDTD);
				case "CSV":
					return new CsvResponseParser(keyCache, sourceOptions.CsvHasHeader, sourceOptions.CsvDelimiter, sourceOptions.CsvQuote);
			}

			// Matching is exact and case-sensitive, so a value such as "json" ends here.
			throw new InvalidOperationException("Unsupported ResponseType: " + sourceOptions.ResponseType);
		}
	}
}
