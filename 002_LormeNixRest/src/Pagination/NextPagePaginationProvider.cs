/*
 * Page-number pagination. The constructor reads the page field, page size and two response paths
 * from the connection properties, then writes the starting page and size into
 * PaginationOverrideParameters as headers or query values. It registers a total field and a data
 * field in PaginationFields and marks their response paths in the table metadata. CanIterate reads
 * the values put into those two fields between calls and decides whether another page exists. If
 * one does, it advances the page number, rewrites the override parameters and clears the value it
 * used, so each response must supply that value again.
 */
using LormeNix.Parse.Data;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;
using LormeNix.Common.Exceptions;
using System.Collections.Generic;

namespace LormeNix.Rest.Pagination
{
    public class NextPagePaginationProvider : PaginationProvider
    {
        protected string PageFieldName { get; set; }
        protected string PageFieldValue { get; set; }
        protected bool IsPageFieldHeader { get; set; }

        protected string PageSizeFieldName { get; set; }
        protected string PageSizeFieldValue { get; set; }

        protected bool IsPageSizeFieldHeader { get; set; }

        protected string TotalPath { get; set; }

        protected bool IsTotalPathHeader { get; set; }
        protected string DataPath { get; set; }
        protected string StartValue { get; set; }

        protected PaginationField TotalField { get; set; }
        protected PaginationField DataField { get; set; }

        /// <summary>
        /// Reports only the total path's header flag. The data path has no header setting and is
        /// marked in the table metadata whenever it has segments.
        /// </summary>
        public override bool IsPathHeader => IsTotalPathHeader;

        public NextPagePaginationProvider(RestConnectionProperties properties, RestTableMetadata restTableMetadata)
        {
            PaginationOverrideParameters = new PaginationOverrideParameters();
            PageFieldName = properties.GetConnectionValue("NextPageField");
            PageFieldValue = properties.GetConnectionValue("NextPageFieldValue");
            IsPageFieldHeader = properties.GetBoolValue("IsNextPageFieldHeader");

            PageSizeFieldName = properties.GetConnectionValue("NextPageSizeFieldName");
            PageSizeFieldValue = properties.GetConnectionValue("NextPageSizeFieldValue");
            IsPageSizeFieldHeader = properties.GetBoolValue("IsNextPageSizeFieldHeader");

            TotalPath = properties.GetConnectionValue("NextPageTotalPath");
            IsTotalPathHeader = properties.GetBoolValue("IsNextPageTotalPathHeader");

            DataPath = properties.GetConnectionValue("NextPageDataPath");

            PaginationFields = new List<PaginationField>();
            // StartValue begins as the configured page value and from then on holds the page to
            // request next, while PageFieldValue keeps the configured start.
            StartValue = PageFieldValue;
            UpdatePaginationParameters();

            TotalField = new PaginationField
            {
                Name = "NextPageTotalPath",
                Path = TotalPath
            };
            PaginationFields.Add(TotalField);

            DataField = new PaginationField
            {
                Name = "NextPageDataPath",
                Path = DataPath
            };
            PaginationFields.Add(DataField);
            
            // A total read from a response header is not part of the body, so only a body path for
            // it is marked as a pagination field in the metadata.
            if (TotalField.PathSegments != null && !IsTotalPathHeader)
            {
                SetPaginationMetadata(restTableMetadata, TotalField.PathSegments);
            }
            if (DataField.PathSegments != null)
            {
                SetPaginationMetadata(restTableMetadata, DataField.PathSegments);
            }
        }

        private void UpdatePaginationParameters()
        {
            // Each call overwrites the existing header or query entry for the page and size names,
            // so repeated calls keep one entry per field rather than adding duplicates.
            if (IsPageFieldHeader)
            {
                if (PaginationOverrideParameters.Header.ContainsKey(PageFieldName))
                {
                    PaginationOverrideParameters.Header[PageFieldName] = StartValue;
                }
                else
                {
                    PaginationOverrideParameters.Header.Add(PageFieldName, StartValue);
                }
            }
            else
            {
                PaginationOverrideParameters.Query[PageFieldName] = StartValue;
            }

            if (IsPageSizeFieldHeader)
            {
                if (PaginationOverrideParameters.Header.ContainsKey(PageSizeFieldName))
                {
                    PaginationOverrideParameters.Header[PageSizeFieldName] = PageSizeFieldValue;
                }
                else
                {
                    PaginationOverrideParameters.Header.Add(PageSizeFieldName, PageSizeFieldValue);
                }
            }
            else
            {
                PaginationOverrideParameters.Query[PageSizeFieldName] = PageSizeFieldValue;
            }
        }

        public override bool CanIterate()
        {
            if (!string.IsNullOrEmpty(TotalPath) || !string.IsNullOrEmpty(DataPath))
            {
                var isTotalValueParsed = int.TryParse(TotalField.Value, out int total);
                var isCurrentPageValueParsed = int.TryParse(StartValue, out int currentPage);
                // When a total path is configured, every response checked here must yield an
                // integer total, or the connection definition is reported as invalid.
                if (!string.IsNullOrEmpty(TotalPath) && !isTotalValueParsed)
                {
                    throw new InvalidConnectAndSelectException(LormeNix.Rest.Properties.LocalizableResourcesUI.NextPagePaginationProvider_CanIterate__Total_pages_field_is_not_found_in_response, InvalidConnectAndSelectReason.ConnAsSelect_InvalidDefinition);
                }

                bool iterate = false;
                // Non-empty data in the last response is enough to ask for the next page, whatever
                // the total says. The total value is left untouched in this branch.
                if (!string.IsNullOrEmpty(DataField.Value))
                {
                    DataField.Value = null;
                    iterate = true;
                }
                else if (isTotalValueParsed && isCurrentPageValueParsed && total > currentPage)
                {
                    iterate = true;
                    TotalField.Value = null;
                }

                if (iterate)
                {
                    // Example: with a start of "1" and a total of "3", the next pages are 2 and
                    // then 3. At page 3 the total is no longer greater, so iteration stops. A
                    // start that does not parse counts as 0, so the data branch would then request
                    // page 1.
                    StartValue = (currentPage + 1).ToString();
                    UpdatePaginationParameters();
                    return true;
                }
            }
            return false;
        }
    }
}
