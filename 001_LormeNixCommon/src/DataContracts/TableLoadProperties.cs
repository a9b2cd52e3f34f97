/*
 * Holds per-table load settings. A new instance starts with a no-filter FilterInfo whose clause is
 * empty, so FilterInfo is not null unless it is replaced.
 */
using System;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class TableLoadProperties
    {
        public TableLoadProperties()
        {
            FilterInfo = new TableFilterInfo(FilterType.None, "");
        }

        [DataMember(Name = "filterInfo")]
        public TableFilterInfo FilterInfo { get; set; }

    }
}
