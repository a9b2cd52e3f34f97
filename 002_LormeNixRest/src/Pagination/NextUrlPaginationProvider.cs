/*
 * Next-URL pagination. The URL read from the configured response path replaces the request URL in
 * PaginationOverrideParameters for the next call. The constructor registers one PaginationField
 * for that path and marks it in the table metadata unless it comes from a header. It sets no URL
 * yet, because none has been read. CanIterate accepts the field value only as a new absolute http
 * or https URL, then stores it and clears the field.
 */
using LormeNix.Parse.Data;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;
using System;
using System.Collections.Generic;

namespace LormeNix.Rest.Pagination
{
    public class NextUrlPaginationProvider : PaginationProvider
    {
        protected string NextUrlPath { get; set; }
        protected bool IsNextUrlPathHeader { get; set; }

        protected string NextUrlValue { get; set; }

        protected PaginationField NextUrlPathField { get; set; }

        public override bool IsPathHeader => IsNextUrlPathHeader;

        public NextUrlPaginationProvider(RestConnectionProperties properties, RestTableMetadata restTableMetadata)
        {
            PaginationOverrideParameters = new PaginationOverrideParameters();
            NextUrlPath = properties.GetConnectionValue("NextUrlFieldPath");
            IsNextUrlPathHeader = properties.GetBoolValue("IsNextUrlFieldPathHeader");

            PaginationFields = new List<PaginationField>();
            UpdatePaginationParameters();

            NextUrlPathField = new PaginationField
            {
                Name = "NextUrlFieldPath",
                Path = NextUrlPath
            };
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
                PaginationOverrideParameters.Url = NextUrlValue;
            }
        }

        public override bool CanIterate()
        {
            // Relative URLs, other schemes and null all fail this check, so they end iteration
            // instead of being followed.
            bool isValidNextUrlFieldValue = Uri.TryCreate(NextUrlPathField.Value, UriKind.Absolute, out Uri uriResult) &&
                (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
            // A URL equal to the one just followed also ends iteration, so a response that keeps
            // returning the same URL does not loop.
            if (!string.IsNullOrEmpty(NextUrlPathField.Value) && isValidNextUrlFieldValue && NextUrlPathField.Value != NextUrlValue)
            {
                NextUrlValue = NextUrlPathField.Value;
                UpdatePaginationParameters();
                NextUrlPathField.Value = null;
                return true;
            }
            return false;
        }
    }
}
