// Stand-in for the host SDK: the command pipe between the host and the connector. Each packet is
// a 4-byte little-endian length followed by that many bytes of UTF-8 XML, in both directions.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GarvovexView.Qvx.QvxLibrary
{
    public class QvxCommandPipe
    {
        private readonly Stream pipe;

        private QvxCommandPipe(Stream pipe)
        {
            this.pipe = pipe;
        }

        /// <summary>
        /// Connects as the client of the pipe that the host opened.
        /// </summary>
        public static QvxCommandPipe Connect(QvxServer server, string pipeName)
        {
            var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            client.Connect();
            return new QvxCommandPipe(client);
        }

        public XDocument ReadPacket()
        {
            return ReadPacket(pipe);
        }

        /// <summary>
        /// A reply to a host that has closed the pipe goes nowhere: there is nobody left to answer.
        /// </summary>
        public void SendReply(QvxReply reply)
        {
            try
            {
                WritePacket(pipe, reply.Format());
            }
            catch (IOException)
            {
            }
        }

        public void SendReply(QvxResult result, string output, string error)
        {
            SendReply(new QvxReply(result, output, error));
        }

        /// <summary>
        /// Reads one packet. The end of the stream is an IOException; content that is not XML is a
        /// QvxMalformedPacketException.
        /// </summary>
        public static XDocument ReadPacket(Stream stream)
        {
            var length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
            if (length < 0)
            {
                throw new QvxMalformedPacketException("Negative packet length " + length + ".");
            }
            var text = Encoding.UTF8.GetString(ReadExactly(stream, length));
            try
            {
                return XDocument.Parse(text, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException e)
            {
                throw new QvxMalformedPacketException("The packet is not XML: " + e.Message, e);
            }
        }

        public static void WritePacket(Stream stream, string xml)
        {
            var body = Encoding.UTF8.GetBytes(xml);
            var packet = BitConverter.GetBytes(body.Length).Concat(body).ToArray();
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
        }

        internal static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new IOException("The pipe was closed.");
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// XML text without formatting; line breaks are written as character references so they
        /// come back unchanged.
        /// </summary>
        internal static string FormatXml(XElement element)
        {
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize };
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, settings))
            {
                element.WriteTo(writer);
            }
            return text.ToString();
        }
    }
}
