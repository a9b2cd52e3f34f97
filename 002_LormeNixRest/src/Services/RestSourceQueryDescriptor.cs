/*
 * Carries, for one REST table, the parsed RestTableMetadata, its qualifier path, the selected
 * fields, and optional extra-field, connection-override and input-symbol-limit settings. The
 * constructor passes an empty first argument and false to the base, sets the symbol limit to -1
 * and appends the given fields to the base Fields, which must be a List of FieldInfo.
 */
using System.Collections.Generic;
using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Pagination;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Properties;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;

namespace LormeNix.Rest.Services
{
    public class RestSourceQueryDescriptor : SourceQueryDescriptor
    {
        public RestTableMetadata RestTableMetadata { get; private set; }
        public string ExtraFieldName { get; set; }
        public WithConnectionOverrideParameters WithConnectionOverrideParameters { get; set; }

        public int LimitInputSymbolsCount { get; set; }

        public RestSourceQueryDescriptor(
            string tableName,
            string tablePath,
            IEnumerable<FieldInfo> fields,
            RestTableMetadata hTableMetadata)
            : base("", tableName, false)
        {
            this.RestTableMetadata = hTableMetadata;
            this.TableQualifiersPath = tablePath;
            this.LimitInputSymbolsCount = -1;
            (this.Fields as List<FieldInfo>).AddRange(fields);
        }
    }
}
