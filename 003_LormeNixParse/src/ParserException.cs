using System;
using System.Runtime.Serialization;

namespace LormeNix.Parse
{
    /// <summary>
    /// Raised while parsing a source; NotSupportedInput lets callers tell input-caused failures
    /// apart from other errors.
    /// </summary>
    [Serializable]
    public class ParserException : ApplicationException
    {
        /// <summary>
        /// A flag that could be used to indicate if the exception was caused by the input datasource
        /// </summary>
        public bool NotSupportedInput { get; set; }

        public ParserException() : base() { }

        public ParserException(string message) : base(message) { }

        public ParserException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// The serialization constructor lets the exception cross serialization boundaries like
        /// other exceptions, NotSupportedInput with it.
        /// </summary>
        protected ParserException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            NotSupportedInput = info.GetBoolean(nameof(NotSupportedInput));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(NotSupportedInput), NotSupportedInput);
        }
    }
}
