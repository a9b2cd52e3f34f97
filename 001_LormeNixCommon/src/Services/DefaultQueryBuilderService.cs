namespace LormeNix.Common.Services
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using LormeNix.Common.DataContracts;
    using LormeNix.Common.Metadata;

    /// <summary>
    /// Provides a method for building query strings to be sent to a query source.
    /// </summary>
    public partial class DefaultQueryBuilderService : IQueryBuilderService
    {
        private bool formatWithOneFieldPerLine = true;

        public bool DelimitAllTableInfo { get; set; }
        #region Public Methods

        /// <summary>
        /// Builds a string of the specified delimited selected query fields of the specified table.
        /// </summary>
        /// <param name="sourceInfoMetadata">The source info metadata.</param>
        /// <param name="tableInfo">The table info.</param>
        /// <param name="selectedFieldsInfo">The selected fields info.</param>
        /// <param name="objectQualifiers">The object qualifiers.</param>
        /// <returns>A string of the specified delimited selected query fields of the specified table.</returns>
        public virtual string Build(
            SourceInfoMetadata sourceInfoMetadata,
            TableInfo tableInfo,
            SelectedFieldsInfo selectedFieldsInfo,
            IEnumerable<string> objectQualifiers = null, bool forQDL = false, bool includeTableLabel = true)
        {
            // The preview text gets a statement terminator. An empty field selection yields just
            // ";".
            return string.Format("{0};", BuildForPreview(sourceInfoMetadata, tableInfo, selectedFieldsInfo, objectQualifiers));
        }

        /// <summary>
        /// Builds the query string for preview.
        /// </summary>
        /// <param name="sourceInfoMetadata">The source info metadata.</param>
        /// <param name="tableInfo">The table info.</param>
        /// <param name="selectedFieldsInfo">The selected fields info.</param>
        /// <param name="objectQualifiers">The object qualifiers.</param>
        /// <param name="rowsToLoad">The rows to load.</param>
        /// <returns>The query string for preview.</returns>
        public virtual string BuildForPreview(
            SourceInfoMetadata sourceInfoMetadata,
            TableInfo tableInfo,
            SelectedFieldsInfo selectedFieldsInfo,
            IEnumerable<string> objectQualifiers = null,
            int rowsToLoad = -1)
        {
            // Ensure a valid delimited query string.
            string results = string.Empty;
            // With no selected fields the result is an empty string, with no SELECT or FROM.
            if (selectedFieldsInfo.SelectedFieldFullNames.Any())
            {
                var sb = new StringBuilder();
                sb.Append("SELECT ");

                var first = true;
                // With fields A and B, qualifier dbo and table T (no delimiting needed), the
                // output is "SELECT A, ", a line break, a tab, "B ", a line break, then "FROM
                // dbo.T". Single-line output is "SELECT A, B FROM dbo.T".
                foreach (SelectedFieldInfo selectedFieldInfo in selectedFieldsInfo.SelectedFieldFullNames)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.Append(", ");
                        if (this.formatWithOneFieldPerLine)
                        {
                            sb.AppendLine();
                            sb.Append('\t');
                        }
                    }

                    sb.Append(this.DelimitIfNeeded(selectedFieldInfo.FieldName, sourceInfoMetadata));
                }

                if (this.formatWithOneFieldPerLine)
                {
                    sb.AppendLine(" ");
                }
                else
                {
                    sb.Append(" ");
                }

                sb.Append("FROM ");
                if (objectQualifiers != null)
                {
                    foreach (string objectQualifier in objectQualifiers)
                    {
                        // Empty qualifiers are skipped, so no stray "." appears before the table
                        // name.
                        if (!string.IsNullOrEmpty(objectQualifier))
                        {
                            sb.AppendFormat("{0}.", this.DelimitIfNeeded(objectQualifier, sourceInfoMetadata));
                        }
                    }
                }

                sb.Append(this.DelimitIfNeeded(tableInfo.TableName, sourceInfoMetadata));
                // The WHERE clause text already begins with a space.
                string whereClause = this.GetWhereClause(tableInfo);
                if (!string.IsNullOrWhiteSpace(whereClause))
                {
                    sb.Append(whereClause);
                }
                results = sb.ToString();
            }

            return results;
        }

        /// <summary>
        /// Unlike BuildForPreview, every name here is wrapped in the delimiters, and the field list
        /// has no spaces after commas. Null metadata means no delimiters at all.
        /// </summary>
        public virtual string BuildQueryDescriptorScript(
            SourceInfoMetadata sourceInfoMetadata,
            TableInfo tableInfo,
            GetFieldMetadataParameters parameters)
        {
            var delimiterStart = sourceInfoMetadata?.DelimiterStart ?? string.Empty;
            var delimiterEnd = sourceInfoMetadata?.DelimiterEnd ?? string.Empty;

            var tableQualifier = !string.IsNullOrWhiteSpace(parameters.ContainerName)
                ? $"{delimiterStart}{parameters.ContainerName}{delimiterEnd}"
                : string.Empty;

            // A "." is added only between non-blank parts. With a blank container, owner "dbo",
            // table "T" and delimiters "[" "]", this gives "[dbo].[T]".
            if (!string.IsNullOrWhiteSpace(parameters.OwnerName))
            {
                if (!string.IsNullOrWhiteSpace(tableQualifier))
                {
                    tableQualifier += '.';
                }
                tableQualifier += $"{delimiterStart}{parameters.OwnerName}{delimiterEnd}";
            }

            if (!string.IsNullOrWhiteSpace(parameters.TableName))
            {
                if (!string.IsNullOrWhiteSpace(tableQualifier))
                {
                    tableQualifier += '.';
                }
                tableQualifier += $"{delimiterStart}{parameters.TableName}{delimiterEnd}";
            }

            // Fields A and B against that qualifier give "SELECT [A],[B] FROM [dbo].[T]".
            var innerSelect =
                $"SELECT {string.Join(",", tableInfo.Fields.Select(f => delimiterStart + f.Name + delimiterEnd))} FROM {tableQualifier}";

            var whereClause = this.GetWhereClause(tableInfo);
            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                innerSelect += whereClause;
            }

            return innerSelect;
        }

        /// <summary>
        /// Builds the load script select command.
        /// </summary>
        /// <param name="sourceInfoMetadata">The source info metadata.</param>
        /// <param name="tableInfo">The table info.</param>
        /// <param name="selectedFieldsInfo">The selected fields info.</param>
        /// <param name="objectQualifiers">The object qualifiers.</param>
        /// <returns>The load script select command.</returns>
        public string BuildLoadScriptSelect(
            SourceInfoMetadata sourceInfoMetadata,
            TableInfo tableInfo,
            SelectedFieldsInfo selectedFieldsInfo,
            IEnumerable<string> objectQualifiers = null)
        {
            // The load-script form is a single line with a "SQL " prefix and a terminator, e.g.
            // "SQL SELECT A, B FROM T;".
            return string.Format(
                "SQL {0};",
                this.BuildInlineLoadScriptSelect(sourceInfoMetadata, tableInfo, selectedFieldsInfo, objectQualifiers));
        }

        public virtual string BuildWithGeneratedLoad(
            IConnectionProperties connectionProperties,
            SourceInfoMetadata sourceInfoMetadata,
            IEnumerable<GenerateScriptSelectionInfo> generateScriptSelectionInfoList,
            string queryString,
            IList<QueryBuilderInfo> queryBuilderInfoList = null,
            bool forQDL = false)
        {
            // The base implementation generates no load statement. Derived services override it.
            return string.Empty;
        }

        public virtual bool ShowIncludeLoadStatement(
            IConnectionProperties connectionProperties)
        {
            return true;
        }

        public virtual bool GeneratesCustomLoadStatement(
            IConnectionProperties connectionProperties)
        {
            return false;
        }

        #endregion Public Methods

        #region Private Methods

        private string BuildInlineLoadScriptSelect(
            SourceInfoMetadata sourceInfoMetadata,
            TableInfo tableInfo,
            SelectedFieldsInfo selectedFieldsInfo,
            IEnumerable<string> objectQualifiers = null)
        {
            // The line-format flag is instance state, so it is switched off for this call and then
            // restored to its previous value.
            var previousFormatWithOneFieldPerLine = this.formatWithOneFieldPerLine;
            this.formatWithOneFieldPerLine = false;

            string results = this.BuildForPreview(sourceInfoMetadata, tableInfo, selectedFieldsInfo, objectQualifiers);

            this.formatWithOneFieldPerLine = previousFormatWithOneFieldPerLine;
            return results;
        }

        private string GetWhereClause(TableInfo tableInfo)
        {
            string results = string.Empty;
            // The raw filter is inserted verbatim. A filter of "x > 1" gives " WHERE x > 1".
            if (tableInfo.HasRawFilter)
            {
                results += " WHERE ";
                results += tableInfo.RawFilter;
            }
            return results;
        }

        /// <summary>
        /// Wraps a name in the source's delimiters when DelimitAllTableInfo is set, when the name
        /// is a keyword (in any case), holds one of the special characters or matches the regex
        /// pattern. Without metadata the name is returned as it is.
        /// </summary>
        private string DelimitIfNeeded(string name, SourceInfoMetadata sourceInfoMetadata)
        {
            if (sourceInfoMetadata == null || string.IsNullOrEmpty(name))
                return name;

            var needsDelimiters = this.DelimitAllTableInfo
                || sourceInfoMetadata.Keywords.Any(keyword => string.Equals(keyword, name, System.StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(sourceInfoMetadata.SpecialCharacters) && name.IndexOfAny(sourceInfoMetadata.SpecialCharacters.ToCharArray()) >= 0)
                || (!string.IsNullOrEmpty(sourceInfoMetadata.RegexPattern) && System.Text.RegularExpressions.Regex.IsMatch(name, sourceInfoMetadata.RegexPattern));

            return needsDelimiters ? sourceInfoMetadata.DelimiterStart + name + sourceInfoMetadata.DelimiterEnd : name;
        }
        #endregion Private Methods
    }
}
