// Stand-in for the host SDK: the host's side of the data pipe. Reads the table header that
// QvxConnection.TransmitTableHeader writes and the rows that follow it: 0x1E before each row, per
// field a null-flag byte (1 = no value) and then the value, one 0x1C after the last row.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace GarvovexView.Qvx.QvxLibrary
{
    public class QvxTableReader
    {
        private const int RecordSeparator = 0x1E;
        private const int FileSeparator = 0x1C;

        public string TableName { get; private set; }

        public string[] FieldNames { get; private set; }

        /// <summary>
        /// One array per row, one string per field; null where the field has no value. Integers
        /// and reals are written in invariant culture, reals (and dates, which are reals) in
        /// round-trip form.
        /// </summary>
        public List<string[]> Rows { get; private set; }

        /// <summary>
        /// False when the stream ended before the 0x1C that closes the table.
        /// </summary>
        public bool Complete { get; private set; }

        /// <summary>
        /// Reads one table; null when the stream ends before the header starts.
        /// </summary>
        public static QvxTableReader Read(Stream stream)
        {
            var headerBytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) > 0)
            {
                headerBytes.Add((byte)b);
            }
            if (b < 0)
            {
                if (headerBytes.Count == 0)
                {
                    return null;
                }
                throw new EndOfStreamException("The data ended inside the table header.");
            }

            var header = XElement.Parse(Encoding.UTF8.GetString(headerBytes.ToArray()));
            var fields = header.Element("Fields").Elements("QvxFieldHeader").ToArray();
            var types = fields.Select(f => (QvxFieldType)Enum.Parse(typeof(QvxFieldType), (string)f.Element("Type"))).ToArray();
            var widths = fields.Select(f => (int)f.Element("ByteWidth")).ToArray();
            var table = new QvxTableReader
            {
                TableName = (string)header.Element("TableName"),
                FieldNames = fields.Select(f => (string)f.Element("FieldName")).ToArray(),
                Rows = new List<string[]>()
            };

            var reader = new BinaryReader(stream, Encoding.UTF8);
            try
            {
                while ((b = stream.ReadByte()) == RecordSeparator)
                {
                    var row = new string[fields.Length];
                    for (var i = 0; i < fields.Length; i++)
                    {
                        if (reader.ReadByte() == 0)
                        {
                            row[i] = ReadValue(reader, types[i], widths[i]);
                        }
                    }
                    table.Rows.Add(row);
                }
            }
            catch (EndOfStreamException)
            {
                // The data ended inside a row: the rows before it are kept.
                b = -1;
            }
            if (b >= 0 && b != FileSeparator)
            {
                throw new InvalidDataException(string.Format("Byte 0x{0:X2} where a row or the end of the table was expected.", b));
            }
            table.Complete = b == FileSeparator;
            return table;
        }

        private static string ReadValue(BinaryReader reader, QvxFieldType type, int width)
        {
            var culture = CultureInfo.InvariantCulture;
            if (type == QvxFieldType.QVX_TEXT)
            {
                var length = reader.ReadInt32();
                var bytes = reader.ReadBytes(length);
                if (bytes.Length < length)
                {
                    throw new EndOfStreamException();
                }
                return Encoding.UTF8.GetString(bytes);
            }
            if (type == QvxFieldType.QVX_REAL)
            {
                return reader.ReadDouble().ToString("R", culture);
            }
            switch (width)
            {
                case 1:
                    return reader.ReadByte().ToString(culture);
                case 2:
                    return reader.ReadInt16().ToString(culture);
                case 4:
                    return reader.ReadInt32().ToString(culture);
                case 8:
                    return reader.ReadInt64().ToString(culture);
                default:
                    throw new InvalidDataException(string.Format("A {0} value of byte width {1} cannot be read.", type, width));
            }
        }
    }
}
