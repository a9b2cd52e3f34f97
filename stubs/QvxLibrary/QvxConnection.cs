// Stand-in for the host SDK: the base of a connector's connection. It takes the connection
// string apart, runs an execute on a worker thread that writes to the host's data pipe, and
// writes the table header that QvxTableReader reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GarvovexView.Qvx.QvxLibrary
{
    public abstract class QvxConnection : IDisposable
    {
        private Thread executeThread;
        private Stream dataPipe;

        public List<QvxTable> MTables { get; set; }

        public Dictionary<string, string> MParameters { get; set; }

        /// <summary>
        /// Adds each name=value; pair of the connection string through AddParameterDelegate, then
        /// calls Init. Pairs are split on ';' outside double quotes; a value's surrounding double
        /// quotes are removed; pieces without a name=value pair are skipped.
        /// </summary>
        public void Connect(string connectionString, QvxConnectOptions options, object extra)
        {
            MParameters = new Dictionary<string, string>();
            foreach (var piece in SplitOutsideQuotes(connectionString ?? string.Empty, ';'))
            {
                if (string.IsNullOrWhiteSpace(piece))
                {
                    continue;
                }
                var equals = piece.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                var name = piece.Substring(0, equals).Trim();
                var value = piece.Substring(equals + 1);
                if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                {
                    value = value.Substring(1, value.Length - 2);
                }
                AddParameterDelegate(MParameters, name, value);
            }
            Init();
        }

        protected virtual void AddParameterDelegate(Dictionary<string, string> parameterDictionary, string parameterName, string parameterValue)
        {
            parameterDictionary[parameterName] = parameterValue;
        }

        public abstract void Init();

        public abstract QvxDataTable ExtractQuery(string query, List<QvxTable> tables);

        protected abstract void WriteTableItemsToStreamImpl(QvxDataTable table, Stream stream);

        protected virtual QvxField[] GetFields(QvxTable table)
        {
            return table.Fields;
        }

        /// <summary>
        /// Starts the execute on a worker and returns at once. The worker connects to the data
        /// pipe that the host opened, writes the header of the extracted table (if any) and its
        /// rows, and reports a failure through onError while the pipe is still open.
        /// </summary>
        public void Execute(string query, string dataPipeName, string extraParameters, Action<Exception> onError, Action onClearExecuteError)
        {
            onClearExecuteError();
            var pipe = new NamedPipeClientStream(".", dataPipeName, PipeDirection.Out);
            dataPipe = pipe;
            executeThread = new Thread(() =>
            {
                try
                {
                    pipe.Connect();
                    var table = ExtractQuery(query, MTables);
                    if (table != null)
                    {
                        TransmitTableHeader(table, pipe);
                    }
                    WriteTableItemsToStream(table, pipe);
                }
                catch (Exception e)
                {
                    onError(e);
                }
                finally
                {
                    pipe.Dispose();
                }
            });
            executeThread.IsBackground = true;
            executeThread.Start();
        }

        /// <summary>
        /// Blocks until the execute started last has ended.
        /// </summary>
        public void WaitForFinishing()
        {
            executeThread?.Join();
        }

        /// <summary>
        /// Writes the table header: UTF-8 XML naming the table and describing each field, then
        /// one 0 byte. ByteWidth is the size of a value in the rows: 0 for text (a 4-byte length
        /// and UTF-8 follow), 1/2/4/8 for integers, 8 for reals.
        /// </summary>
        public void TransmitTableHeader(QvxDataTable table, Stream stream)
        {
            var header = new XElement("QvxTableHeader",
                new XElement("TableName", table.TableName),
                new XElement("Fields", GetFields(table.QvxTable).Select(field => new XElement("QvxFieldHeader",
                    new XElement("FieldName", field.FieldName),
                    new XElement("Type", field.Type),
                    new XElement("NullRepresentation", field.NullRepresentation),
                    new XElement("ByteWidth", GetByteWidth(field)),
                    new XElement("FieldFormat",
                        new XElement("Type", field.FieldFormat.Type),
                        new XElement("Fmt", field.FieldFormat.Format))))));
            var bytes = Encoding.UTF8.GetBytes(QvxCommandPipe.FormatXml(header));
            stream.Write(bytes, 0, bytes.Length);
            stream.WriteByte(0);
            stream.Flush();
        }

        public void WriteTableItemsToStream(QvxDataTable table, Stream stream)
        {
            WriteTableItemsToStreamImpl(table, stream);
        }

        /// <summary>
        /// Closes the data pipe if an execute still holds it.
        /// </summary>
        public void Dispose()
        {
            dataPipe?.Dispose();
        }

        /// <summary>
        /// The row writer takes the width of a QVX_INTEGER value from the field's source type
        /// (SourceType.Length of the connector's own field class), which this library cannot name,
        /// so it is read by name; 0 when the field has none.
        /// </summary>
        private static int GetByteWidth(QvxField field)
        {
            switch (field.Type)
            {
                case QvxFieldType.QVX_INTEGER:
                    var sourceType = field.GetType().GetProperty("SourceType")?.GetValue(field);
                    return sourceType == null ? 0 : (int)sourceType.GetType().GetProperty("Length").GetValue(sourceType);
                case QvxFieldType.QVX_UNSIGNED_INTEGER:
                case QvxFieldType.QVX_REAL:
                    return 8;
                case QvxFieldType.QVX_UNSIGNED_SMALL_INT:
                    return 2;
                case QvxFieldType.QVX_UNSIGNED_TINY_INT:
                    return 1;
                default:
                    return 0;
            }
        }

        private static IEnumerable<string> SplitOutsideQuotes(string text, char separator)
        {
            var start = 0;
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (text[i] == separator && !quoted)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return text.Substring(start);
        }
    }
}
