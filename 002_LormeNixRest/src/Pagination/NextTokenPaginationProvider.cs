/*
 * Token pagination. A value read from the configured response path is sent back under a named
 * header or query field on the next request. The constructor registers one PaginationField for
 * that path and marks it in the table metadata unless it is read from a header. CanIterate takes
 * the value placed in that field, stores it as the current token, writes it into
 * PaginationOverrideParameters and clears the field, so iteration continues only while each
 * response supplies a token.
 */
using LormeNix.Parse.Data;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;
using System.Collections.Generic;

namespace LormeNix.Rest.Pagination
{
    public class NextTokenPaginationProvider : PaginationProvider
    {
        protected string NextTokenField { get; set; }
        protected bool IsNextTokenFieldHeader { get; set; }

        protected string NextTokenPath { get; set; }
        protected bool IsNextTokenPathHeader { get; set; }

        protected string NextTokenValue { get; set; }

        protected PaginationField NextTokenPathField { get; set; }

        public override bool IsPathHeader => IsNextTokenPathHeader;

        public NextTokenPaginationProvider(RestConnectionProperties properties, RestTableMetadata restTableMetadata)
        {
            PaginationOverrideParameters = new PaginationOverrideParameters();
            NextTokenField = properties.GetConnectionValue("NextTokenFieldName");
            IsNextTokenFieldHeader = properties.GetBoolValue("IsNextTokenFieldNameHeader");
            NextTokenPath = properties.GetConnectionValue("NextTokenFieldPath");
            IsNextTokenPathHeader = properties.GetBoolValue("IsNextTokenFieldPathHeader");

            PaginationFields = new List<PaginationField>();
            // NextTokenValue is still null at this point, so nothing is written and the first
            // request carries no token.
            UpdatePaginationParameters();

            NextTokenPathField = new PaginationField
            {
                Name = "NextTokenFieldPath",
                Path = NextTokenPath
            };
            PaginationFields.Add(NextTokenPathField);
            
            if (NextTokenPathField.PathSegments != null && !IsNextTokenPathHeader)
            {
                SetPaginationMetadata(restTableMetadata, NextTokenPathField.PathSegments);
            }
        }

        private void UpdatePaginationParameters()
        {
            if (!string.IsNullOrEmpty(NextTokenValue))
            {
                if (IsNextTokenFieldHeader)
                {
                    // The indexer overwrites the previous token under the same name instead of
                    // adding a second entry.
                    PaginationOverrideParameters.Header[NextTokenField] = NextTokenValue;
                }
                else
                {
                    PaginationOverrideParameters.Query[NextTokenField] = NextTokenValue;
                }
            }
        }

        public override bool CanIterate()
        {
            if (!string.IsNullOrEmpty(NextTokenPathField.Value))
            {
                NextTokenValue = NextTokenPathField.Value;
                UpdatePaginationParameters();
                // Clearing the field means that a response with no token leaves it empty, and the
                // next call returns false.
                NextTokenPathField.Value = null;
                return true;
            }
            return false;
        }
    }
}
