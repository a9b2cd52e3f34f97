/*
 * Turns REST connection settings, given as JSON or as a name/value map, into
 * RestConnectionProperties. CreateFromJson parses the JSON and collects its values. It passes them
 * on to CreateFromPropertyMap together with the string made by GetEncryptedNameValuePairsString.
 * CreateFromPropertyMap lets the base Initialize fill the properties, then keeps any map entry
 * that matches no known property as an unknown property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Properties;
using LormeNix.Rest.Services;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Factories;
using LormeNix.Common.JSON;
using LormeNix.Common.Services;

namespace LormeNix.Rest
{
	public class RestConnectionPropertiesFactory : DefaultConnectionPropertiesFactory
	{
		public RestConnectionPropertiesFactory(IConnectorMetadataService connectorMetadataService) :  base(connectorMetadataService)
		{
		}

	    public override ConnectionProperties CreateFromJson(string json, string userId, string credentialsConnectionString)
	    {
		    var connectionProperties = JsonUtils.ParseJson<RestConnectionProperties>(json);

			var values = GetValues(connectionProperties);

			// This string becomes the nvpCredentialsString argument, while the plain values travel
			// in the map.
			var nvPairsString = values.GetEncryptedNameValuePairsString();
			return CreateFromPropertyMap(values.Values, userId, credentialsConnectionString, nvPairsString);
		}

	    public override ConnectionProperties CreateFromPropertyMap(IDictionary<string, string> map, string userId, string credentialsConnectionString, string nvpCredentialsString)
	    {
		    var properties = new RestConnectionProperties();
			Initialize(properties, map, userId, credentialsConnectionString, nvpCredentialsString);

			// Runs after Initialize, so the unknown list is filled after the known properties have
			// been set from the same map.
			FillUnknownProperties(map, properties);

		    return properties;
	    }

		private void FillUnknownProperties(IDictionary<string, string> map, RestConnectionProperties properties)
		{
			// Each key is compared case-sensitively with Equals against every name in
			// PropertiesList. A key such as "Url" therefore does not match a property named "url".
			foreach (var item in map)
		    {
		        if (
		            properties.PropertiesList.FirstOrDefault(property => property.Name.Equals(item.Key))
		                == null)
		        {
		            // The map key is passed as both constructor arguments, and the map value is
		            // kept unchanged.
		            properties.UnknownPropertiesList.Add(new Property(item.Key, item.Key) {Value = item.Value});
		        }
				
			}
		}

		private NameValuePair[] GetResponseTypes()
	    {
			return connectorMetadataService.GetConfigurations().ToArray();
		}

	    private static List<string> GetAuxEncodings()
	    {
		    string[] customEncodings = SettingsService.Settings.AdditionalRequestEncodings;
		    List<string> encodingList = new List<string>();
		    foreach (var enc in customEncodings)
		    {
				try
				{
					Encoding.GetEncoding(enc.Trim());
					encodingList.Add(enc);
				}
				catch (Exception)
				{
					RestLogger.Warn("Configuration error: wrong encoding name '" + enc + "'.");
				}
			}
			return encodingList;
		}
	}
}
