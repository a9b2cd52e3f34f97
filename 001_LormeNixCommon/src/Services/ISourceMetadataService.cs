using System.Collections.Generic;

using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Services
{
    /// <summary>
    ///  Contract to retrieve metadata from a data source.
    /// </summary>
    public interface ISourceMetadataService
    {
        /// <summary>
        /// Gets a collection of available containers.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <returns>List of Container names.</returns>
        /// <remarks>Note that this method should follow the same connection, error handling and disposing of SourceConnection as for GetFields() and GetTables().
        ///  This is handled in the base implementation by newing up an instance of SourceConnectionStrategyFactory
        /// and implmenting the factory delegate in a way that will suit your connector.</remarks>
        IEnumerable<string> GetContainerNames(IConnectionProperties connectionProperties);

        /// <summary>
        /// Gets the list of owners for the specified source connection.
        /// </summary>
        /// <param name="properties">Connection properties.</param>
        /// <param name="parameters">GetOwnerMetadataParameters instance.</param>
        /// <returns>List of owner names.</returns>
        IEnumerable<string> GetOwnerNames(IConnectionProperties properties, GetOwnerMetadataParameters parameters);

        /// <summary>
        /// Gets the list of tables for the specified source connection.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <param name="parameters">GetTableMetadataParameters instance.</param>
        /// <returns>A list of each table metadata.</returns>
        IEnumerable<TableInfo> GetTables(IConnectionProperties connectionProperties, GetTableMetadataParameters parameters);

        /// <summary>
        /// Gets the list of tables with parent-child information for the specified source connection.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <param name="parameters">GetTableMetadataParameters instance.</param>
        /// <param name="completeHierarchyLoad">Hierarchy load complete?</param>
        /// <returns>A list of table metadata.</returns>
        IEnumerable<HierarchicalTableInfo> GetTableHierarchy(IConnectionProperties connectionProperties, GetTableMetadataParameters parameters, out bool completeHierarchyLoad);

        /// <summary>
        /// Gets the list of field metadata for the specified source connection and table.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <param name="parameters">GetFieldMetadataParameters instance.</param>
        /// <returns>A list of each field's metadata.</returns>
        IEnumerable<FieldInfo> GetFields(IConnectionProperties connectionProperties, GetFieldMetadataParameters parameters);

        /// <summary>
        /// Gets the list of name-value pairs for the specified source connection and given dependent properties.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <param name="parameters">CustomParametersDictionary containing dependent properties (if any).</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>A list of NameValuePairs.</returns>
        IEnumerable<NameValuePair> GetItemsByProperty(IConnectionProperties connectionProperties, CustomParametersDictionary parameters, string propertyName);

        /// <summary>
        /// Returns SourceInfoMetadata instance with available containers.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <returns>A SourceInfoMetadata instance.</returns>
        SourceInfoMetadata GetSourceInfoMetadata(IConnectionProperties connectionProperties);
    }
}
