/*
 * Drives next-link paging: a URL found at a configured response path replaces the request URL for
 * the following page. The constructor registers one pagination field for that path. When the path
 * is not a header, it also passes the field's segments to SetPaginationMetadata. CanIterate checks
 * the field's Value, keeps it as NextUrlValue, writes it into ConnectionOverrideParameters.Url and
 * clears the field.
 */
using System.Collections.Generic;
using System;

using LormeNix.Parse.Data;

using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;

namespace LormeNix.Rest.Pagination
{
    public class NextUrlPginationProvider : PaginationProvider
    {
        
        public string NextUrlPath { get; set; }
        public bool IsNextUrlPathHeader { get; set; }
        public string NextUrlValue { get; set; }
        public PaginationField NextUrlPathField { get; set; }

        public override bool IsPathHeader
        {
            get { return IsNextUrlPathHeader; }
        }

        public NextUrlPginationProvider(RestConnectionProperties properties, ConnectionOverrideParameters connectionOverrideParameters, RestTableMetadata restTableMetadata)
        {
            NextUrlPath = properties.GetConnectionValue("NextUrlFieldPath");
            IsNextUrlPathHeader = properties.GetBoolValue("IsNextUrlFieldPathHeader", false);

            ConnectionOverrideParameters = connectionOverrideParameters;
            PaginationFields = new List<PaginationField>();
            // NextUrlValue is null at construction, so the configured URL stays in place for the
            // first request.
            UpdatePaginationParameters();

            NextUrlPathField = new PaginationField();
            NextUrlPathField.Name = "NextUrlFieldPath";
            NextUrlPathField.Path = NextUrlPath;
            PaginationFields.Add(NextUrlPathField);
            if (NextUrlPathField.PathSegments != null && !IsNextUrlPathHeader)
            {
                SetPaginationMetadata(restTableMetadata, NextUrlPathField.PathSegments);
            }
        }

        private void UpdatePaginationParameters()
        {
            if (!string.IsNullOrEmpty(NextUrlValue))
            {
                ConnectionOverrideParameters.Url = NextUrlValue;
            }
        }

        public override bool CanIterate()
        {
            // Only absolute http or https URLs pass; Uri.TryCreate gives false for null, relative
            // or malformed text.
            bool isValidUrl = Uri.TryCreate(NextUrlPathField.Value, UriKind.Absolute, out Uri uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);

            if (!string.IsNullOrEmpty(NextUrlPathField.Value) )
            {
                // Comparing with the last URL used stops paging when a response points back at the
                // page just fetched, rather than requesting it again without end.
                if (isValidUrl && NextUrlPathField.Value != NextUrlValue)
                {
                    NextUrlValue = NextUrlPathField.Value;
                    UpdatePaginationParameters();
                    // Clearing means a later call only continues if a new response supplies
                    // another link.
                    NextUrlPathField.Value = null;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
