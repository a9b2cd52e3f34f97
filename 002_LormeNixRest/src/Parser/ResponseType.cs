/*
 * Three enums: response formats plus Unknown and NotSupported, source formats limited to CSV, JSON
 * and XML, and JSON path item kinds.
 */
using System;
using System.Security;

using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Rest.Pagination;
using LormeNix.Rest.Query;
using LormeNix.Common.DataContracts;
using Newtonsoft.Json;

namespace LormeNix.Rest.Parser
{
    public enum ResponseType
    {
        Unknown,
        JSON,
        XML,
        CSV,
        NotSupported
    }

    public enum SourceType
    {
        /// <summary>
        /// The numbers differ from ResponseType: CSV is 0 here but 3 there.
        /// </summary>
        CSV,
        JSON,
        XML
    }

    public enum JsonPathItemType
    {
        Object,
        Array,
        ArrayItemArray,
        ArrayItemObject,
        None
    }
}
