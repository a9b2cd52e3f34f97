// Stand-in for the host SDK: the exceptions the connector code throws and catches.
using System;

namespace GarvovexView.Qvx.QvxLibrary
{
    /// <summary>
    /// Carries the reply that is to be sent for a failed request.
    /// </summary>
    public class QvxPleaseSendReplyException : Exception
    {
        public QvxPleaseSendReplyException(QvxResult result, string errorMessage) : base(errorMessage)
        {
            QvxReply = new QvxReply(result, null, errorMessage);
        }

        public QvxReply QvxReply { get; private set; }
    }

    /// <summary>
    /// A packet on the command pipe that is not a well-formed request or reply.
    /// </summary>
    public class QvxMalformedPacketException : Exception
    {
        public QvxMalformedPacketException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
