/*
 * Holds per-request overrides (URL, body, query and header entries) that pagination providers
 * update between pages; both dictionaries are created once and cannot be replaced from outside.
 */
using System.Collections.Generic;

namespace LormeNix.Rest.Services
{
    public class ConnectionOverrideParameters
    {
        public string Url { get; set; }
        public string Body { get; set; }
        public Dictionary<string, string> Query { get; private set; }
        public Dictionary<string, string> Header { get; private set; }

        public ConnectionOverrideParameters()
        {
            Query = new Dictionary<string, string>();
            Header = new Dictionary<string, string>();
        }
    }
}
