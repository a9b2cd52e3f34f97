using System.Collections.Generic;

using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Services
{
    /// <summary>
    /// Provides metadata for the connector.
    /// </summary>
    public interface IConnectorMetadataService
    {
        /// <summary>
        /// Title of the connector. Used in various dialogs.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Title fragment of the connector, ideally empty or a single word.
        /// </summary>
        string TitleFragment { get; }

        /// <summary>
        /// Version number of the connector. Must follow a <major.minor.patch> number format.
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Version tag of the connector. Used in the About dialog.
        /// </summary>
        string VersionTag { get; }

        /// <summary>
        /// Revision number of the connector. Used in the About dialog you can take this from SVN version number (r) eg: 286584 
        /// </summary>
        int Revision { get; }

        /// <summary>
        /// Help file name of the connector in the format of *.html. Used in various dialogs.
        /// </summary>
        string HelpUrl { get; set; }

        /// <summary>
        /// Determines the type of the Select prerequisite.
        /// </summary>
        SelectPrerequisiteType SelectPrerequisiteType { get; }

        /// <summary>
        /// Gets an enumerator of available configurations.
        /// </summary>
        /// <returns>An IEnumerable containg an instance of each configuration.</returns>
        IEnumerable<NameValuePair> GetConfigurations();

        /// <summary>
        /// Gets the properties for the specified connection type (if applicable), otherwise all properties.
        /// </summary>
        /// <param name="setId">Optional property set id. If not provided, all properties will be returned.</param>
        /// <returns>An IEnumerable containing the available connector properties.</returns>
        IEnumerable<Property> GetConnectorProperties(string setId = null);

        /// <summary>
        /// Gets the properties that are used for source data configuration selection.
        /// </summary>
        /// <returns>An IEnumerable containing the connector properties for source configuration selection.</returns>
        IEnumerable<Property> GetSourceConfigurationSelectionProperties();

        /// <summary>
        /// Gets the connector properties displayed under Execution options.
        /// </summary>
        /// <returns>An IEnumerable containing the connector properties for Execution options.</returns>
        IEnumerable<Property> GetExecutionOptionsProperties();

        /// <summary>
        /// Gets the required properties for Preview/Editor (Select tool) execution of the specified connection type (if applicable), otherwise all properties.
        /// </summary>
        /// <param name="setId">Optional property set id. If not provided, all applicable properties will be returned.</param>
        /// <param name="selectPrerequisiteType">Type of prerequisites for select (preview)</param>
        /// <returns>An IEnumerable containing the required connector properties.</returns>
        IEnumerable<Property> GetRequiredSelectProperties(string setId, out SelectPrerequisiteType selectPrerequisiteType);

        /// <summary>
        /// Gets the configuration that is bound to the specified connection type (if applicable).
        /// </summary>
        /// <param name="setId">Optional property set id.</param>
        /// <returns>An instance of SourceConfiguration.</returns>
        SourceConfiguration GetSourceConfiguration(string setId = null);

        /// <summary>
        /// Gets the GarvovexView data type based on the data type sent from the source.
        /// </summary>
        /// <param name="setId">Optional property set id.</param>
        /// <param name="nativeTypeName">The native type name as reported by the data source.</param>
        /// <returns>An instance of TypeMappingInfo.</returns>
        TypeMappingInfo GetTypeMapping(string setId, string nativeTypeName);
    }
}
