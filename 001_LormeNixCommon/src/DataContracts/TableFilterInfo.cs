/*
 * Pairs a filter kind with its clause text. The clause defaults to an empty string when omitted,
 * but an explicit null is stored as null.
 */
using System;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class TableFilterInfo
    {
        public TableFilterInfo(FilterType filterType, string filterClause = "")
        {
            FilterType = filterType;
            FilterClause = filterClause;
        }

        [DataMember(Name = "filterType")]
        public FilterType FilterType { get; set; }

        [DataMember(Name = "filterClause")]
        public string FilterClause { get; set; }
    }
}
