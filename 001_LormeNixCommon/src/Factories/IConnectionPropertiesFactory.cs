using System.Collections.Generic;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Factories
{
    /// <summary>
    /// Builds connection properties from JSON, from a "name=value;" connection string, or from a
    /// map. Credentials are passed separately.
    /// </summary>
    public interface IConnectionPropertiesFactory
    {
        /// <summary>
        /// Deserializes Json from GarvovexView to a ConectionProperties object 
        /// </summary>
        /// <param name="json">Json containing connection information</param>
        /// <returns>ConnectionProperties</returns>
        ConnectionProperties CreateFromJson(string json, string userId, string credentialsConnectionString);
                              
        /// <summary>
        /// Deserializes a Garvovex connection string that contains 
        /// Semicolon delimited name/value pairs
        /// </summary>
        /// <param name="connectionString">Garvovex connection string in the form abc=1;def=hello;ijk=3.14159</param>
        /// <returns>ConnectionProperties</returns>
        ConnectionProperties CreateFromConnectionString(string connectionString, string userId, string credentialsConnectionString);

        /// <summary>
        /// Same result as the other creators, with the properties already split into a
        /// name-to-value map.
        /// </summary>
        ConnectionProperties CreateFromPropertyMap(IDictionary<string, string> map, string userId, string credentialsConnectionString);

        /// <summary>
        /// Fills properties whose values depend on others after creation.
        /// </summary>
        void LoadDynamicProperties(ConnectionProperties properties);
    }
}
