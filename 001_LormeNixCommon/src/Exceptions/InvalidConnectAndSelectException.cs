using System;

namespace LormeNix.Common.Exceptions
{
    /// <summary>
    /// Why a connection together with a select statement cannot be run.
    /// </summary>
    public enum InvalidConnectAndSelectReason
    {
        InvalidFieldParameter,
        QueryParserError,
        ConnAsSelect_InvalidDefinition
    }

    /// <summary>
    /// Thrown when the connection and the select statement do not fit together.
    /// </summary>
    public class InvalidConnectAndSelectException : Exception
    {
        public InvalidConnectAndSelectException(string message, InvalidConnectAndSelectReason reason)
            : base(message)
        {
            Reason = reason;
        }

        public InvalidConnectAndSelectReason Reason { get; private set; }
    }
}
