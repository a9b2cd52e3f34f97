using System;

namespace LormeNix.Common.Exceptions
{
    /// <summary>
    /// Thrown when the data source answers with something that cannot be used.
    /// </summary>
    public class DataSourceException : Exception
    {
        public DataSourceException(string message)
            : base(message)
        {
        }
    }
}
