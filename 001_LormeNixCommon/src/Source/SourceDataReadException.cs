/*
 * An exception type derived from SystemException that only passes a message and an inner exception
 * to its base.
 */
using System;
using LormeNix.Common.Properties;

namespace LormeNix.Common.Source
{
    public class SourceDataReadException : SystemException
    {
        #region Constructors

        public SourceDataReadException(string message, Exception innerException)
            : base(message, innerException)
        { }

        #endregion
    }
}
