using System.Collections.Generic;
using System.Collections.Specialized;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Properties;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Rest.Services
{
    /// <summary>
    /// Contains parameters that can be overriden in WithConnectionParameters in Pagination mode.
    /// Used to get updated parameters and then merge it with default connection props.
    /// </summary>
    public class PaginationOverrideParameters
    {
        /// <summary>
        /// Url and Body stay null unless overridden.
        /// </summary>
        public string Url { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Query and Header are never null and cannot be replaced, only filled in. Query can hold
        /// several values per key; Header holds one value per name.
        /// </summary>
        public NameValueCollection Query { get; private set; }
        public Dictionary<string, string> Header { get; private set; }

        public PaginationOverrideParameters()
        {
            Query = new NameValueCollection();
            Header = new Dictionary<string, string>();
        }
    }
}
