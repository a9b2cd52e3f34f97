using System.Collections.Generic;

using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Services
{
    /// <summary>
    /// Builds a query string given the parameters.
    /// </summary>
    public interface IQueryBuilderService
    {
        /// <summary>
        /// Builds a query string given a table and fields.
        /// </summary>
        /// <param name="sourceInfoMetadata">SourceInfoMetadata instance.</param>
        /// <param name="tableInfo">Table name.</param>
        /// <param name="selectedFieldsInfo">Selected fields.</param>
        /// <param name="objectQualifiers">Object qualifiers.</param>
        /// <param name="forQDL">Target is QDL (Generate Script dialog)?</param>
        /// <param name="includeTableLabel">Include table label (Generate Script dialog)?</param>
        /// <returns>Query string.</returns>
        string Build(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null, bool forQDL = false, bool includeTableLabel = true);

        /// <summary>
        /// Builds a query string for preview.
        /// </summary>
        /// <param name="sourceInfoMetadata">SourceInfoMetadata instance.</param>
        /// <param name="tableInfo">Table name.</param>
        /// <param name="selectedFieldsInfo">Selected fields.</param>
        /// <param name="objectQualifiers">Object qualifiers.</param>
        /// <param name="rowsToLoad">Rows to load.</param>
        /// <returns>Query string.</returns>
        string BuildForPreview(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null, int rowsToLoad = -1);

        /// <summary>
        /// Builds a LOAD Script SELECT query string for the specified source configuration.
        /// </summary>
        /// <param name="sourceInfoMetadata">SourceInfoMetadata instance.</param>
        /// <param name="tableInfo">Table name.</param>
        /// <param name="selectedFieldsInfo">Selected fields.</param>
        /// <param name="objectQualifiers">Object qualifiers.</param>
        /// <returns>Query string.</returns>
        string BuildLoadScriptSelect(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null);

        /// <summary>
        /// Builds the final SQL query with custom FROM clause section.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <param name="sourceInfoMetadata">SourceInfoMetadata instance.</param>
        /// <param name="generateScriptSelectionInfoList">Table selection info list.</param>
        /// <param name="queryString">SELECT part of the query.</param>
        /// <param name="queryBuilderInfoList">Optional list of query builder info.</param>
        /// <param name="forQDL">Targets QDL.</param>
        /// <returns>Query string.</returns>
        string BuildWithGeneratedLoad(IConnectionProperties connectionProperties, SourceInfoMetadata sourceInfoMetadata, IEnumerable<GenerateScriptSelectionInfo> generateScriptSelectionInfoList, string queryString, IList<QueryBuilderInfo> queryBuilderInfoList = null, bool forQDL = false);

        /// <summary>
        /// Determines if include load statement should be shown.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <returns>True if include load statement should be shown.</returns>
        bool ShowIncludeLoadStatement(IConnectionProperties connectionProperties);

        /// <summary>
        /// Determines if the local build process must generate a custom LOAD statement.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <returns>True is a custom load statement is generated.</returns>
        bool GeneratesCustomLoadStatement(IConnectionProperties connectionProperties);

        /// <summary>
        /// Retrieves the metadata for fields used in a given query.
        /// </summary>
        /// <param name="sourceInfoMetadata">SourceInfoMetadata instance.</param>
        /// <param name="tableInfo">Table to extract fields from.</param>
        /// <param name="parameters">Parameters to use when building query.</param>
        /// <returns>Field info for fields used in query.</returns>
        string BuildQueryDescriptorScript(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, GetFieldMetadataParameters parameters);
    }
}
