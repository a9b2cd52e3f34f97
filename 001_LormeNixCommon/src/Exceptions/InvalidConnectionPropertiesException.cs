using System;

namespace LormeNix.Common.Exceptions
{
    /// <summary>
    /// Thrown when the connection properties cannot be used as given.
    /// </summary>
    public class InvalidConnectionPropertiesException : Exception
    {
        public InvalidConnectionPropertiesException(string message)
            : base(message)
        {
        }

        public InvalidConnectionPropertiesException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
