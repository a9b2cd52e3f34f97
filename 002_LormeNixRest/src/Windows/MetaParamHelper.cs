/*
 * Builds GetTableMetadataParameters prefilled with fixed defaults: no CSV header, a semicolon
 * delimiter, a double-quote quote character, 1000 preload symbols and no HTTP response header.
 */
using System.ComponentModel;
using LormeNix.Common.Services;

namespace LormeNix.Rest.Windows
{
	public static class MetaParamHelper
	{
		public static GetTableMetadataParameters CreateFakeMetadataParameters()
		{
			var parameters = new GetTableMetadataParameters();
			AddCustomMetaParam(parameters, "csvHasHeader", false);
			AddCustomMetaParam(parameters, "csvDelimiter", ";");
			AddCustomMetaParam(parameters, "csvQuote", "\"");
			AddCustomMetaParam(parameters, "preloadSymbolsCount", 1000);
			AddCustomMetaParam(parameters, "includeHttpResponseHeader", false);
			return parameters;
		}

		/// <summary>
		/// Marks the key strings as not for translation.
		/// </summary>
		[Localizable(false)]
		public static void AddCustomMetaParam(GetTableMetadataParameters parameters, string key, object value)
		{
			parameters.CustomParameters.Add(key, value);
		}
	}
}
