/*
 * Offset pagination. The constructor reads the start field, count and two response paths from the
 * connection properties, then writes the starting offset and count into
 * PaginationOverrideParameters as headers or query values. It registers a total and a data
 * PaginationField and marks their body paths in the table metadata. CanIterate reads the values
 * put into those fields between calls and decides whether more records remain. If they do, it
 * moves the offset forward by the count and rewrites the override parameters, clearing the value
 * it used so each response must supply it again.
 */
using LormeNix.Parse.Data;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;
using LormeNix.Common.Exceptions;
using System.Collections.Generic;

namespace LormeNix.Rest.Pagination
{
    public class OffsetPaginationProvider : PaginationProvider
    {
        protected string StartField { get; set; }
        protected string StartFieldValue { get; set; }
        protected bool IsStartFieldHeader { get; set; }
        protected string CountFieldName { get; set; }
        protected string CountValue { get; set; }
        protected bool IsCountFieldHeader { get; set; }

        protected string TotalPath { get; set; }
        protected bool IsTotalPathHeader { get; set; }
        protected string DataPath { get; set; }
        /// <summary>
        /// Holds the offset for the next request, while StartFieldValue keeps the configured first
        /// offset.
        /// </summary>
        protected string StartValue { get; set; }

        protected PaginationField TotalField { get; set; }
        protected PaginationField DataField { get; set; }

        /// <summary>
        /// Only the total path has a header flag. The data path is marked in the metadata whenever
        /// it has segments.
        /// </summary>
        public override bool IsPathHeader => IsTotalPathHeader;

        public OffsetPaginationProvider(RestConnectionProperties properties, RestTableMetadata restTableMetadata)
        {
            PaginationOverrideParameters = new PaginationOverrideParameters();
            StartField = properties.GetConnectionValue("OffsetStartField");
            StartFieldValue = properties.GetConnectionValue("OffsetStartFieldValue");
            IsStartFieldHeader = properties.GetBoolValue("IsOffsetStartFieldHeader");
            CountFieldName = properties.GetConnectionValue("OffsetCountFieldName");
            CountValue = properties.GetConnectionValue("OffsetCountValue");
            IsCountFieldHeader = properties.GetBoolValue("IsOffsetCountFieldHeader");

            TotalPath = properties.GetConnectionValue("OffsetTotalPath");
            IsTotalPathHeader = properties.GetBoolValue("IsOffsetTotalPathHeader");

            DataPath = properties.GetConnectionValue("OffsetDataPath");

            PaginationFields = new List<PaginationField>();
            StartValue = StartFieldValue;
            UpdatePaginationParameters();

            TotalField = new PaginationField
            {
                Name = "OffsetTotalPath",
                Path = TotalPath
            };
            PaginationFields.Add(TotalField);

            DataField = new PaginationField
            {
                Name = "OffsetDataPath",
                Path = DataPath
            };
            PaginationFields.Add(DataField);
            // A total carried in a header is not in the body, so its path is not marked as a
            // pagination field.
            if (TotalField.PathSegments != null && !IsTotalPathHeader)
            {
                SetPaginationMetadata(restTableMetadata, TotalField.PathSegments);
            }
            if (DataField.PathSegments != null)
            {
                SetPaginationMetadata(restTableMetadata, DataField.PathSegments);
            }
        }

        /// <summary>
        /// The count is written again on each call with the same configured value, and only the
        /// start entry changes between pages. Existing entries are overwritten, not duplicated.
        /// </summary>
        private void UpdatePaginationParameters()
        {
            if (IsStartFieldHeader)
            {
                if (PaginationOverrideParameters.Header.ContainsKey(StartField))
                {
                    PaginationOverrideParameters.Header[StartField] = StartValue;
                }
                else
                {
                    PaginationOverrideParameters.Header.Add(StartField, StartValue);
                }
            }
            else
            {
                PaginationOverrideParameters.Query[StartField] = StartValue;
            }

            if (IsCountFieldHeader)
            {
                if (PaginationOverrideParameters.Header.ContainsKey(CountFieldName))
                {
                    PaginationOverrideParameters.Header[CountFieldName] = CountValue;
                }
                else
                {
                    PaginationOverrideParameters.Header.Add(CountFieldName, CountValue);
                }
            }
            else
            {
                PaginationOverrideParameters.Query[CountFieldName] = CountValue;
            }
        }

        public override bool CanIterate()
        {
            // With neither path configured there is nothing to decide from, so a second page is
            // never requested.
            if (!string.IsNullOrEmpty(TotalPath) || !string.IsNullOrEmpty(DataPath))
            {
                var isTotalValueParsed = int.TryParse(TotalField.Value, out int total);
                var isLimitValueParsed = int.TryParse(CountValue, out int limit);
                var isOffsetValueParsed = int.TryParse(StartValue, out int offset);
                // With a total path configured, every response checked here must give an integer
                // total, or the connection definition is reported as invalid.
                if (!string.IsNullOrEmpty(TotalPath) && !isTotalValueParsed)
                {
                    throw new InvalidConnectAndSelectException(Rest.Properties.LocalizableResourcesUI.OffsetPginationProvider_CanIterate_Total_field_path_was_not_found, InvalidConnectAndSelectReason.ConnAsSelect_InvalidDefinition);
                }

                bool iterate = false;
                // Returned data alone is enough to request the next offset, regardless of the
                // total. The total value is kept as it is in this branch.
                if (!string.IsNullOrEmpty(DataField.Value))
                {
                    DataField.Value = null;
                    iterate = true;
                }
                else if (isTotalValueParsed && isLimitValueParsed && isOffsetValueParsed && total > offset + limit)
                {
                    iterate = true;
                    TotalField.Value = null;
                }

                // A limit that did not parse is 0 and would not move the offset, so no next page
                // is asked for.
                if (iterate && limit > 0)
                {
                    // Example: with offset 0, count 50 and total 120, the check 120 > 50 moves the
                    // offset to 50. Then 120 > 100 moves it to 100. Then 120 > 150 fails and
                    // iteration stops.
                    StartValue = (offset + limit).ToString();
                    UpdatePaginationParameters();
                    return true;
                }
            }
            return false;
        }
    }
}
