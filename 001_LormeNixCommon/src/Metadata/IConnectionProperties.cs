using System.Collections.Generic;
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Metadata
{
    /// <summary>
    /// The DataMember names set the JSON keys; changing them breaks callers exchanging connection
    /// JSON.
    /// </summary>
    public interface IConnectionProperties
    {
        [DataMember(Name = "propertiesList")]
        ICollection<Property> PropertiesList { get; }

        [DataMember(Name = "sourceConfigurationSelectionPropertiesList")]
        ICollection<Property> SourceConfigurationSelectionPropertiesList { get; }

        [DataMember(Name = "executionOptionsPropertiesList")]
        ICollection<Property> ExecutionOptionsPropertiesList { get; }

        string SetKey { get; }

        /// <summary>
        /// Converts the property list or other private state to the Garvovex connection string format
        /// </summary>
        /// <param name="excludeCredentials">if set to <c>true</c> [exclude credentials].</param>
        /// <returns></returns>
        string ToGarvovexConnectionString(bool excludeCredentials = false);
        
        /// <summary>
        /// Converts the property list to the source connection string format
        /// </summary>
        /// <returns></returns>
        string ToSourceConnectionString();

        /// <summary>
        /// Creates password credentials string.
        /// </summary>
        /// <returns></returns>
        string ToPasswordCredentialsString();

        /// <summary>
        /// Returns the Name/Value pair from a Dynamic Item list property
        /// </summary>
        IList<NameValuePair> GetDynamicItemList(string collectionPropertyName);

        /// <summary>
        /// Returns the Connection Property from the Name
        /// </summary>
        Property GetConnectionProperty(string name);

        /// <summary>
        /// Returns the Execution Option Property from the Name
        /// </summary>
        Property GetExecutionOptionProperty(string name);

        /// <summary>
        /// Returns the Property based on the MetadataTag value
        /// </summary>
        Property GetConnectionPropertyByMetadataTag(string metadataTag);
    }
}
