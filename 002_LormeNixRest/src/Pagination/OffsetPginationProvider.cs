/*
 * Drives offset paging: a start offset and a page size are sent as query or header entries, and
 * the offset grows by the page size after each page. The constructor reads the settings and writes
 * the first start and count into ConnectionOverrideParameters. It also registers two pagination
 * fields, one for a total-count path and one for a data path, passing their segments to
 * SetPaginationMetadata. CanIterate judges from those field values whether another page exists,
 * then advances StartValue and rewrites the overrides.
 */
using System.Collections.Generic;

using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;

using LormeNix.Parse.Data;

namespace LormeNix.Rest.Pagination
{
    public class OffsetPginationProvider : PaginationProvider
    {
        public string StartField { get; set; }
        public string StartFieldValue { get; set; }
        public bool IsStartFieldHeader { get; set; }
        public string CountFieldName { get; set; }
        /// <summary>
        /// Kept as text; CanIterate parses it as the step size, and a value that is not an integer
        /// stops paging.
        /// </summary>
        public string CountValue { get; set; }
        public bool IsCountFieldHeader { get; set; }
        public string TotalPath { get; set; }
        public bool IsTotalPathHeader { get; set; }
        public string DataPath { get; set; }

        /// <summary>
        /// Live offset as text: it starts as StartFieldValue and grows by CountValue on each page,
        /// while StartFieldValue keeps the configured start.
        /// </summary>
        public string StartValue { get; set; }
        public PaginationField TotalField { get; set; }
        public PaginationField DataField { get; set; }

        public override bool IsPathHeader
        {
            get { return IsTotalPathHeader; }
        }

        public OffsetPginationProvider(RestConnectionProperties properties, 
            ConnectionOverrideParameters connectionOverrideParameters, 
            RestTableMetadata restTableMetadata)
        {
            StartField = properties.GetConnectionValue("OffsetStartField");
            StartFieldValue = properties.GetConnectionValue("OffsetStartFieldValue");
            IsStartFieldHeader = properties.GetBoolValue("IsOffsetStartFieldHeader", false);
            CountFieldName = properties.GetConnectionValue("OffsetCountFieldName");
            CountValue = properties.GetConnectionValue("OffsetCountValue");
            IsCountFieldHeader = properties.GetBoolValue("IsOffsetCountFieldHeader", false);
            TotalPath = properties.GetConnectionValue("OffsetTotalPath");
            IsTotalPathHeader = properties.GetBoolValue("IsOffsetTotalPathHeader", false);
            ConnectionOverrideParameters = connectionOverrideParameters;
            DataPath = properties.GetConnectionValue("OffsetDataPath");

            PaginationFields = new List<PaginationField>();

            StartValue = StartFieldValue;
            
            // Unlike the token and URL providers, this writes entries at once, so the first
            // request already carries the start offset and count.
            UpdatePaginationParameters();

            TotalField = new PaginationField();
            TotalField.Name = "OffsetTotalPath";
            TotalField.Path = TotalPath;
            PaginationFields.Add(TotalField);
            DataField = new PaginationField();
            DataField.Name = "OffsetDataPath";
            DataField.Path = DataPath;
            PaginationFields.Add(DataField);

            // The total path is left out of the metadata when it comes from a header; the data
            // path has no header flag and is registered whenever it has segments.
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
        /// Both entries are rewritten on every call, overwriting existing keys in whichever
        /// dictionary each flag selects, even when the value is null or empty.
        /// </summary>
        private void UpdatePaginationParameters()
        {
            if (IsStartFieldHeader)
            {
                if (ConnectionOverrideParameters.Header.ContainsKey(StartField))
                {
                    ConnectionOverrideParameters.Header[StartField] = StartValue;
                }
                else
                {
                    ConnectionOverrideParameters.Header.Add(StartField, StartValue);
                }
            }
            else
            {
                if (ConnectionOverrideParameters.Query.ContainsKey(StartField))
                {
                    ConnectionOverrideParameters.Query[StartField] = StartValue;
                }
                else
                {
                    ConnectionOverrideParameters.Query.Add(StartField, StartValue);
                }
            }

            if (IsCountFieldHeader)
            {
                if (ConnectionOverrideParameters.Header.ContainsKey(CountFieldName))
                {
                    ConnectionOverrideParameters.Header[CountFieldName] = CountValue;
                }
                else
                {
                    ConnectionOverrideParameters.Header.Add(CountFieldName, CountValue);
                }
            }
            else
            {
                if (ConnectionOverrideParameters.Query.ContainsKey(CountFieldName))
                {
                    ConnectionOverrideParameters.Query[CountFieldName] = CountValue;
                }
                else
                {
                    ConnectionOverrideParameters.Query.Add(CountFieldName, CountValue);
                }
            }
        }

        public override bool CanIterate()
        {
            // With neither path set there is no way to tell whether more pages exist, so paging
            // stops after the first page.
            if (!string.IsNullOrEmpty(TotalPath) || !string.IsNullOrEmpty(DataPath))
            {
                // A failed parse leaves its out value at 0, so an unparsable start is treated as
                // offset 0 in the total check below.
                bool isTotalPathNumber = int.TryParse(TotalField.Value, out int totalCount);
                bool isCountFieldNumber = int.TryParse(CountValue, out int pageCount);
                bool isStartValueNumber = int.TryParse(StartValue, out int startValue);
                bool canIterate = false;

                // A non-empty data value is enough on its own and needs no total; clearing it
                // makes the next call depend on the next response.
                if (!string.IsNullOrEmpty(DataField.Value))
                {
                    canIterate = true;
                    DataField.Value = null;
                }
                else if (isTotalPathNumber && isCountFieldNumber && isStartValueNumber && (totalCount > startValue + pageCount))
                {
                    // The check is strict: with total 120, start 50 and count 50, 120 > 100 allows
                    // a page at 100, then 120 > 150 fails and paging stops.
                    canIterate = true;
                    TotalField.Value = null;
                }

                // A count that does not parse is 0 and would not move the offset, so no next page
                // is asked for.
                if (canIterate && pageCount > 0)
                {
                    // With start 0 and count 50 the next request asks for start 50.
                    StartValue = (startValue + pageCount).ToString();
                    // The new offset has to be written back here, or the next request would fetch
                    // the same page again.
                    UpdatePaginationParameters();
                    return true;
                }
            }
            
            return false;
        }
    }
}
