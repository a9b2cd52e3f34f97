using System.Collections.Generic;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.JSON
{
	public static class CommandUtils
	{
		/// <summary>
		/// Composes a credentials connection string from a JSON string containing credentials properties
		/// </summary>
		/// <param name="credentialsJson"></param>
		/// <returns>Credentials connection string</returns>
		public static string CreateCredentialsConnectionString(string credentialsJson)
		{
			// Each composed property is appended in list order; an empty list yields an empty
			// string.
			string result = string.Empty;
			var credentialsPairs = JsonUtils.ParseJson<List<NameValuePair>>(credentialsJson);
			foreach (var pair in credentialsPairs)
			{
				// The password property is encoded as it is composed, so the result can be passed
				// on without a separate EncodePasswordProperty call.
				result += ConnectionStringParser.ComposeProperty(pair.Name, pair.Value, encodePasswordProperty: true);
			}
			return result;
		}

		/// <summary>
		/// Encodes password property in a credentials connection string
		/// </summary>
		/// <param name="credentialsConnectionString"></param>
		/// <returns>Connection string with encoded pass</returns>
		public static string EncodePasswordProperty(string credentialsConnectionString)
		{
			return ConnectionStringParser.Encode(credentialsConnectionString);
		}
	}
}
