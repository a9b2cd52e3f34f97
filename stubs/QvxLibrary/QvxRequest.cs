// Stand-in for the host SDK: a request from the host and the connector's reply, as XML packets.
using System;
using System.Linq;
using System.Xml.Linq;

namespace GarvovexView.Qvx.QvxLibrary
{
    public class QvxRequest
    {
        public QvxRequest()
        {
            Parameters = new string[0];
            Options = new QvxConnectOptions();
        }

        /// <summary>
        /// Reads a request packet: &lt;QvxRequest&gt;&lt;Command&gt;QVX_...&lt;/Command&gt;&lt;Parameters&gt;&lt;String&gt;...
        /// </summary>
        public QvxRequest(XDocument document) : this()
        {
            var root = document.Root;
            QvxCommand command;
            var commandText = (string)root.Element("Command");
            if (root.Name != "QvxRequest" || !Enum.TryParse(commandText, out command) || !Enum.IsDefined(typeof(QvxCommand), command))
            {
                throw new QvxMalformedPacketException("Not a request with a known command: " + commandText);
            }
            Command = command;
            Parameters = QvxReply.ReadStrings(root.Element("Parameters")) ?? new string[0];
        }

        public QvxCommand Command { get; set; }

        public string[] Parameters { get; set; }

        public QvxConnectOptions Options { get; set; }

        /// <summary>
        /// A standalone request has four slots: query, pipe name, connect string, target file.
        /// </summary>
        public void InitializeStandaloneRequest()
        {
            Command = QvxCommand.QVX_STANDALONE;
            Parameters = new string[4];
        }

        public string Format()
        {
            return QvxCommandPipe.FormatXml(new XElement("QvxRequest",
                new XElement("Command", Command),
                QvxReply.WriteStrings("Parameters", Parameters)));
        }
    }

    public class QvxReply
    {
        public QvxReply()
        {
        }

        public QvxReply(QvxResult result, string output, string error)
        {
            Result = result;
            OutputValues = output == null ? null : new[] { output };
            ErrorMessage = error;
        }

        /// <summary>
        /// Reads a reply packet, as the host does.
        /// </summary>
        public QvxReply(XDocument document)
        {
            var root = document.Root;
            QvxResult result;
            if (root.Name != "QvxReply" || !Enum.TryParse((string)root.Element("Result"), out result))
            {
                throw new QvxMalformedPacketException("Not a reply: " + root.Name);
            }
            Result = result;
            OutputValues = ReadStrings(root.Element("OutputValues"));
            ErrorMessage = (string)root.Element("ErrorMessage");
        }

        public QvxResult Result { get; set; }

        public string[] OutputValues { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// A null array or message leaves its element out.
        /// </summary>
        public string Format()
        {
            return QvxCommandPipe.FormatXml(new XElement("QvxReply",
                new XElement("Result", Result),
                WriteStrings("OutputValues", OutputValues),
                ErrorMessage == null ? null : new XElement("ErrorMessage", ErrorMessage)));
        }

        internal static XElement WriteStrings(string name, string[] values)
        {
            return values == null ? null : new XElement(name, values.Select(value => new XElement("String", value ?? "")));
        }

        internal static string[] ReadStrings(XElement element)
        {
            return element == null ? null : element.Elements("String").Select(value => value.Value).ToArray();
        }
    }
}
