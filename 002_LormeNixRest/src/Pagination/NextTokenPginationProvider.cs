/*
 * Drives token-based paging: after each response, a token found at a configured response path is
 * sent on the next request under a configured field name, as either a header or a query entry. The
 * constructor reads the settings and registers one pagination field for the token path. For body
 * paths it also passes that field's segments to SetPaginationMetadata. CanIterate takes that
 * field's Value, copies it into NextTokenValue, writes it into the shared
 * ConnectionOverrideParameters and clears the field, so each token is used once.
 */
using System.Collections.Generic;

using LormeNix.Parse.Data;

using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;

namespace LormeNix.Rest.Pagination
{
    public class NextTokenPginationProvider : PaginationProvider
    {
        public string NextTokenField { get; set; }
        public bool IsNextTokenFieldHeader { get; set; }
        public string NextTokenPath { get; set; }
        public bool IsNextTokenPathHeader { get; set; }
        public string NextTokenValue { get; set; }
        public PaginationField NextTokenPathField { get; set; }

        public override bool IsPathHeader
        {
            get { return IsNextTokenPathHeader; }
        }

        /// <summary>
        /// The overrides object is a shared instance held by reference, so entries written later in
        /// CanIterate reach whichever request reads it.
        /// </summary>
        public NextTokenPginationProvider(RestConnectionProperties properties, ConnectionOverrideParameters connectionOverrideParameters, RestTableMetadata restTableMetadata)
        {
            NextTokenField = properties.GetConnectionValue("NextTokenFieldName");
            IsNextTokenFieldHeader = properties.GetBoolValue("IsNextTokenFieldNameHeader", false);
            NextTokenPath = properties.GetConnectionValue("NextTokenFieldPath");
            IsNextTokenPathHeader = properties.GetBoolValue("IsNextTokenFieldPathHeader", false);

            ConnectionOverrideParameters = connectionOverrideParameters;
            PaginationFields = new List<PaginationField>();
            // NextTokenValue is still null here, so this writes nothing and the first request goes
            // out without a token.
            UpdatePaginationParameters();

            NextTokenPathField = new PaginationField();
            NextTokenPathField.Name = "NextTokenFieldPath";
            NextTokenPathField.Path = NextTokenPath;
            PaginationFields.Add(NextTokenPathField);
            // Header paths are kept out of the metadata; only a body path that has segments is
            // registered.
            if (NextTokenPathField.PathSegments != null && !IsNextTokenPathHeader)
            {
                SetPaginationMetadata(restTableMetadata, NextTokenPathField.PathSegments);
            }
        }

        private void UpdatePaginationParameters()
        {
            // An empty token changes nothing, so any entry from an earlier page stays as it was.
            if (!string.IsNullOrEmpty(NextTokenValue))
            {
                if (IsNextTokenFieldHeader)
                {
                    // Keys match with the dictionary's default case-sensitive comparer; an
                    // existing entry is overwritten so the request carries only the latest token.
                    if (ConnectionOverrideParameters.Header.ContainsKey(NextTokenField))
                    {
                        ConnectionOverrideParameters.Header[NextTokenField] = NextTokenValue;
                    }
                    else
                    {
                        ConnectionOverrideParameters.Header.Add(NextTokenField, NextTokenValue);
                    }
                }
                else
                {
                    if (ConnectionOverrideParameters.Query.ContainsKey(NextTokenField))
                    {
                        ConnectionOverrideParameters.Query[NextTokenField] = NextTokenValue;
                    }
                    else
                    {
                        ConnectionOverrideParameters.Query.Add(NextTokenField, NextTokenValue);
                    }
                }
            }
        }

        public override bool CanIterate()
        {
            // No token in the latest response means no next page, which ends paging.
            if (!string.IsNullOrEmpty(NextTokenPathField.Value))
            {
                NextTokenValue = NextTokenPathField.Value;
                UpdatePaginationParameters();
                // Clearing makes the next call return false unless a newer response sets a fresh
                // token.
                NextTokenPathField.Value = null;
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
