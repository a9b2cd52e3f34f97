using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using LormeNix.Common.Metadata;
using GarvovexView.Qvx.QvxLibrary;
using System;

namespace LormeNix.Common.Qvx
{
    public class QvxDataPipeWriter : IConnectorDataWriter
    {
        private const byte RecordSeparator = 0x1E;
        private const byte FileSeparator = 0x1C;
        private const int STR_SERIALIZE_OFFSET = 11;
        internal readonly Encoding StdEncoding = Encoding.UTF8;

        /// <summary>
        /// Default size is 655,360 bytes; it grows for any single value too large to fit.
        /// </summary>
        private byte[] fieldBuffer = new byte[65536*10]; // Buffer to hold an entire row of Pipe Data - default 64KB*10
        // Resizes dynamically to allow for larger rows.
        private int fieldBufferIndex;
        private List<QvxField> selectColumnNames;
        private readonly Stream pipeStream;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private ILog _log = LoggingService.GetLog();

        private bool[] isBitLookup;
        private QvxFieldType[] typeLookup;
        private FieldAttrType[] attributeTypeLookup;
        private int[] lengthLookup;
        private ManualResetEventSlim canProcessDataEvent;

        public Exception WriteException { get; private set; }
        public QvxDataPipeWriter(Stream pipeStream, List<QvxField> selectColumnNamesList, bool fieldHeadersPending = false)
        {
            this.pipeStream = pipeStream;
            InitializeFieldMetadata(selectColumnNamesList);
            if (fieldHeadersPending)
            {
                canProcessDataEvent = new ManualResetEventSlim(false);
            }
        }

        public void Write(BlockingCollection<object[]> sourceDataRows)
        {
            _log.DebugFormat("QvxDataPipeWriter.Write started.");
            int count = 0;
            try
            {
                var writer = new BinaryWriter(pipeStream, StdEncoding);
                int cntr = 0;
                // When field headers are still pending, writing waits until column metadata has
                // been supplied; otherwise the lookup tables could describe the wrong columns.
                if (canProcessDataEvent != null)
                {
                    canProcessDataEvent.Wait();
                }

                // Polls instead of blocking so a cancellation request is noticed within a few
                // milliseconds even while the source is idle.
                while (!sourceDataRows.IsCompleted && !_cancellationTokenSource.IsCancellationRequested)
                {
                    if (sourceDataRows.Count == 0)
                    {
                        System.Threading.Thread.Sleep(5);
                        continue;
                    }

                    while (!_cancellationTokenSource.IsCancellationRequested && sourceDataRows.TryTake(out object[] row))
                    {
                        DirectQvxDataRowWrite(writer, row); // Direct method of serializing is faster than using Extensions method when
                        // results sets are large.
                        count++;
                        // Periodic flushing lets the reader start consuming data before the whole
                        // result set is written.
                        if (++cntr == 33) // Flush every 33 rows.
                        {
                            pipeStream.Flush();
                            cntr = 0;
                        }
                    }
                }
                // Any rows still buffered are written before the file separator, so the separator
                // always follows the last record.
                WriteFieldBufferToStream(writer);
                writer.Write(FileSeparator);

                pipeStream.Flush(); // Ensures pipe reader gets last row

            }
            catch (Exception ex) 
            {
                // Completing the source collection tells producers no more rows will be taken
                // after a failure.
                sourceDataRows.CompleteAdding();
                // An IOException after cancellation is expected, since the reader side of the pipe
                // may already be gone, so it is logged only at debug level and not reported as a
                // write error.
                if (_cancellationTokenSource.IsCancellationRequested && ex is IOException)
                {
                    _log.DebugFormat("QvxDataPipeWriter.Write '{0}'", ex.Message);
                }
                else
                {
                    _log.Error("QvxDataPipeWriter.Write fault.", ex);
                    // Errors are stored rather than thrown, so callers must check WriteException
                    // after Write returns.
                    WriteException = new DataWritingException("Error writing to pipe", ex.GetBaseException());
                }
            }
            _log.InfoFormat("QvxDataPipeWriter.Write:  {0} rows sent.", count);
        }

        /// <summary>
        /// Cancel async process. The write loop stops on the next cancellation token check.
        /// </summary>
        public void CancelAsync()
        {
            _log.Debug("QvxDataPipeWriter: cancelation requested.");
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Initialize the column metadata. This is called internally by the contstructor for the Pipe writer. However, that
        /// constructor can create a dependency on the Metadata. When constructing the mode selector, Metadata is not available
        /// at that time. ReadData calls this method to initilize the column metadata after construction.
        /// </summary>
        /// <param name="selectColumnNamesList"></param>
        public void InitializeFieldMetadata(List<QvxField> selectColumnNamesList)
        {
            selectColumnNames = selectColumnNamesList;
            InitializeLookupMaps();

            // Releases a writer waiting in Write for metadata; this is only possible when the
            // writer was built with pending field headers.
            if (canProcessDataEvent != null)
            {
                canProcessDataEvent.Set();
            }
        }

        /// <summary>
        ///<para> Directly writes data values to a binary writer.  </para>
        ///<para> This method converts .NET datatypes to QVX data types. The value types are generalized:</para>
        ///<para>  Reals are written as 8 byte floating point. </para>
        ///<para>  Dates are written as double values representing the number of days since 12/30/1899. </para>
        ///<para>  Integers are written with the byte length of their source type. </para>
        ///<para>  All strings are sent as UTF8 encoded values. </para>
        /// </summary>
        /// <param name="writer"><see cref="BinaryWriter"/> of where to write data.</param>
        /// <param name="dataArray">Data values of one row.</param>
        private void DirectQvxDataRowWrite(BinaryWriter writer, object[] dataArray) 
        {
            try
            {
                // The record separator and a null indicator are written without the margin check,
                // so the buffer is flushed whenever it is completely full before a single byte is
                // placed.
                if (fieldBufferIndex >= fieldBuffer.Length)
                {
                    WriteFieldBufferToStream(writer);
                }
                // Each row begins with a record separator byte; the stream as a whole ends with a
                // single file separator written after the last row.
                fieldBuffer[fieldBufferIndex++] = RecordSeparator;

                int columnIndex = 0;
                foreach (object dataObject in dataArray)
                {
                    if (dataObject == null)
                    {
                        if (fieldBufferIndex >= fieldBuffer.Length)
                        {
                            WriteFieldBufferToStream(writer);
                        }
                        // A null value is encoded as the indicator byte 1 with no value bytes
                        // following.
                        fieldBuffer[fieldBufferIndex++] = 1;
                        ++columnIndex;
                        continue;
                    }

                    /*-- The expectation is that for the value to be serialized, the correct type was determined when declaring columns. --*/
                    QvxFieldType type = typeLookup[columnIndex];
                    string textValue = null;
                    /*-- Variable size values are serialized in the default case. --*/
                    int fieldLength = 8;  /*-- The numeric types below take at most 8 bytes. --*/
                    // Every other type is written as text, in the QVX_TEXT or the default case.
                    if (type != QvxFieldType.QVX_INTEGER && type != QvxFieldType.QVX_UNSIGNED_INTEGER && type != QvxFieldType.QVX_UNSIGNED_SMALL_INT
                        && type != QvxFieldType.QVX_UNSIGNED_TINY_INT && type != QvxFieldType.QVX_REAL)
                    {
                        textValue = dataObject.ToString();
                        // The byte count, not the character count, is the length written to the
                        // stream. Multi-byte characters make these differ, e.g. "é" is 1 character
                        // but 2 bytes.
                        fieldLength = StdEncoding.GetByteCount(textValue);
                    }
                    
                    /*-- An offset close to fieldBuffer.Length indicates the value is unlikely to fit into remaining space of the buffer. If so, empty the buffer. --*/
                    if (fieldBufferIndex + fieldLength + STR_SERIALIZE_OFFSET >= fieldBuffer.Length)
                    {
                        WriteFieldBufferToStream(writer);
                        // If the write resulted in an empty buffer and the field size is larger than the default buffer length, expand the field buffer
                        if (fieldLength + STR_SERIALIZE_OFFSET >= fieldBuffer.Length)
                        {
                            FieldBufferResize(fieldLength + STR_SERIALIZE_OFFSET + 1);
                        }
                    }
                    
                    /*-- Put a null indicator in the buffer for each field value serialized.  Non-null indicators are set to zero. --*/
                    int nonNullIndicatorIndex = fieldBufferIndex++;
                    fieldBuffer[nonNullIndicatorIndex] = 0;  

                    switch (type)
                    {
                        case QvxFieldType.QVX_INTEGER:
                            // The integer width comes from source metadata. Columns without
                            // ExtendedQvxField metadata have length 0 and therefore throw here.
                            int byteLength = lengthLookup[columnIndex];

                            switch (byteLength)
                            {
                                case 1:
                                    WriteByte(columnIndex, nonNullIndicatorIndex, dataObject);
                                    break;
                                case 2:
                                    WriteInt16(nonNullIndicatorIndex, dataObject);
                                    break;
                                case 4:
                                    WriteInt32(nonNullIndicatorIndex, dataObject);
                                    break;
                                case 8:
                                    WriteInt64(nonNullIndicatorIndex, dataObject);
                                    break;
                                default:
                                    // Thrown as ArgumentException rather than
                                    // InvalidDataException, so the row values are not logged; only
                                    // the message goes to the application log.
                                    throw new ArgumentException(string.Format("The byte length value {0} is invalid. Valid values are 1, 2, 4, or 8", byteLength));
                            }
                            break;
                        case QvxFieldType.QVX_UNSIGNED_INTEGER:
                            WriteUInt64(nonNullIndicatorIndex, dataObject);
                            break;
                        case QvxFieldType.QVX_UNSIGNED_SMALL_INT:
                            WriteUInt16(nonNullIndicatorIndex, dataObject);
                            break;
                        case QvxFieldType.QVX_UNSIGNED_TINY_INT:
                            WriteByte(columnIndex, nonNullIndicatorIndex, dataObject);
                            break;
                        case QvxFieldType.QVX_REAL:
                            WriteReal(nonNullIndicatorIndex, dataObject);
                            break;
                        default: // Handle the majority of the serializable types,
                                 // including null object with explicit ToString() when type != null
                                 // if type = null then ToString() is implicit, as in the case of Decimal
                                 /*
                                  By definition QVX_TEXT is :
                                     Text string whose format is utf8 (type = 2)
                                  */
                            WriteText(dataObject, textValue, fieldLength);
                            break;
                    }
                    ++columnIndex;
                }
            }
            catch (InvalidDataException ex)
            {
                HandleDataParseError(dataArray, ex.Message);
                // Rethrow stops this row and everything after it; the row's partially filled bytes
                // remain in the buffer.
                throw;
            }
            catch (Exception ex)
            {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, ex.GetBaseException().Message);
                throw;
            }

        }

        private void WriteText(object dataObject, string textValue, int fieldLength)
        {
            if (textValue == null)
            {
                textValue = dataObject.ToString();
            }

            // Write the field length
            fieldBuffer[fieldBufferIndex++] = (byte)fieldLength;
            fieldBuffer[fieldBufferIndex++] = (byte)(fieldLength >> 8);
            fieldBuffer[fieldBufferIndex++] = (byte)(fieldLength >> 16);
            fieldBuffer[fieldBufferIndex++] = (byte)(fieldLength >> 24);

            // Write the string value to the field buffer
            int byteCount = StdEncoding.GetBytes(textValue, 0, textValue.Length, fieldBuffer, fieldBufferIndex);
            fieldBufferIndex += byteCount;
        }

        private void WriteReal(int nonNullIndicatorIndex, object dataObject)
        {
            /*-- If there is an existing field type from a table retrieval method like ExecuteDirect(), the .NET type should be correct.
                If not, the var type is object and Convert() is used to attempt to make a real value. */
            bool valueDefined = true;
            double value=0;
            if (dataObject is double)
            {
                value = (double)dataObject;
            }
            else if (dataObject is Single)
            {
                value = Convert.ToDouble((Single)dataObject);
            }
            else if (dataObject is Decimal)
            {
                value = Convert.ToDouble((Decimal)dataObject);
            }
            else if (dataObject is DateTime)
            {
                /*-- Representation of date by number of days elapsed since 12/30/1899 --*/
                value = ((DateTime)dataObject).ToOADate();
            }
            else if (dataObject is TimeSpan)
            {
                /*-- Must use Totaldays to convert a TimeSpan to fraction of day --*/
                value = ((TimeSpan)dataObject).TotalDays;
            }
            else
            {
                string textValue = dataObject.ToString();
                // Blank or whitespace text is treated as null instead of as a parse error.
                if (!string.IsNullOrWhiteSpace(textValue))
                {
                    /*-- must remove spaces due to issue in Convert.ToDouble when passed very small value as string in scientific notation,
                    eg. .0000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000013  --*/
                    bool success = double.TryParse(textValue.Replace(" ", ""), out value);
                    if (!success)
                    {
                        valueDefined = false;
                    }
                    if (!valueDefined) ThrowDataParseError(textValue, "The value '{0}' could not be converted to type double");
                }
                else
                {
                    fieldBuffer[nonNullIndicatorIndex] = 1;
                    valueDefined = false;
                    value = 0.0;
                }
            }
            // No value bytes are written for a blank real; the indicator has already been set to
            // 1.
            if (!valueDefined)
            {
                return;
            }
            // BitConverter uses the machine's byte order, which is little-endian on the platforms
            // .NET Framework runs on.
            Byte[] doubleByteArray = BitConverter.GetBytes(value);
            foreach (Byte b in doubleByteArray)
            {
                fieldBuffer[fieldBufferIndex++] = b;
            }
        }

        private void WriteByte(int fieldIndex, int nonNullIndicatorIndex, object dataObject)
        {
            byte value;

            /*-- Value types may not be null since type is not object variable --*/
            bool valueDefined = true;
            if (dataObject is byte)
            {
                value = (byte)dataObject;
            }
            else if (dataObject == null)
            {
                valueDefined = false;
                value = 0;
            }
            else if ((dataObject is Boolean) && isBitLookup[fieldIndex])
            {
                value = (byte)(((bool)dataObject) == true ? 1 : 0);
            }
            else
            {
                // Parse the bit as string to convert to byte
                string textValue = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(textValue))
                {
                    if (isBitLookup[fieldIndex])
                    {
                        // metadata is flagged with attribute to indicat bit field
                        bool flagValue;
                        // Bit fields accept "True"/"False" text first, then numeric text.
                        // Convert.ToByte throws OverflowException for numbers outside 0 to 255.
                        bool success = bool.TryParse(textValue, out flagValue);
                        if (success)
                        {
                            value = Convert.ToByte(flagValue);
                        }
                        else
                        {
                            int intValue;
                            success = int.TryParse(textValue, out intValue);
                            if (success)
                            {
                                value = Convert.ToByte(intValue);
                            }
                            else
                            {
                                value = 0;
                                ThrowDataParseError(textValue, "The value '{0}' could not be converted to type integer(8-bit)");
                            }
                        }
                    }
                    else
                    {
                        // common byte metadata
                        bool success = byte.TryParse(textValue, out value);
                        if (!success)
                        {
                            ThrowDataParseError(textValue, "The value '{0}' could not be converted to type integer(8-bit)");
                        }
                    }
                }
                else
                {
                    valueDefined = false;
                    value = 0;
                }
            }

            if (valueDefined)
            {
                fieldBuffer[fieldBufferIndex++] = value;
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        private void WriteInt16(int nonNullIndicatorIndex, object dataObject)
        {
            short value;

            /*-- Value types may not be null since type is not object variable --*/
            bool valueDefined = true;
            if (dataObject is Int16)
            {
                value = (Int16)dataObject;
            }
            else if (dataObject == null)
            {
                valueDefined = false;
                value = 0;
            }
            else
            {
                string textValue = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(textValue))
                {
                    bool success = short.TryParse(textValue, out value);
                    if (!success)
                    {
                        ThrowDataParseError(textValue, "The value '{0}' could not be converted to type integer(2-bytes)");
                    }
                }
                else
                {
                    valueDefined = false;
                    value = 0;
                }
            }

            if (valueDefined)
            {
                // Integers are written little-endian, least significant byte first.
                fieldBuffer[fieldBufferIndex++] = (byte)value;
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 8);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }
        private void WriteInt32(int nonNullIndicatorIndex, object dataObject)
        {
            Int32 value;

            /*-- Value types may not be null since the Type variable is not type object. --*/
            bool valueDefined = true;
            if (dataObject is int)
            {
                value = (Int32)dataObject;
            }
            else if (dataObject == null)
            {
                valueDefined = false;
                value = 0;
            }
            else
            {
                string textValue = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(textValue))
                {
                    bool success = Int32.TryParse(textValue, out value);
                    if (!success)
                    {
                        ThrowDataParseError(textValue, "The value '{0}' could not be converted to type integer(4-bytes)");
                    }
                }
                else
                {
                    valueDefined = false;
                    value = 0;
                }
            }
            if (valueDefined)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)value;
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 8);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 16);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 24);
            }
            else
            { 
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        private void WriteInt64(int nonNullIndicatorIndex, object dataObject)
        {
            Int64 value;

            /*-- Value types may not be null since the Type variable is not type object. --*/
            bool valueDefined = true;
            if (dataObject is Int64)
            {
                value = (Int64)dataObject;
            }
            else if (dataObject == null)
            {
                valueDefined = false;
                value = 0L;
            }
            else
            {
                string textValue = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(textValue))
                {
                    bool success = Int64.TryParse(textValue, out value);
                    if (!success)
                    {
                        ThrowDataParseError(textValue, "The value '{0}' could not be converted to type integer(8-bytes)");
                    }
                }
                else
                {
                    valueDefined = false;
                    value = 0;
                }
            }
            if (valueDefined)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)value;
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 8);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 16);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 24);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 32);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 40);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 48);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 56);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        private void WriteUInt16(int nonNullIndicatorIndex, object dataObject)
        {
            UInt16 value;

            /*-- Value types may not be null since type is not object variable --*/
            bool valueDefined = true;
            if (dataObject is UInt16)
            {
                value = (UInt16)dataObject;
            }
            else if (dataObject == null)
            {
                valueDefined = false;
                value = 0;
            }
            else
            {
                string textValue = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(textValue))
                {
                    bool success = UInt16.TryParse(textValue, out value);
                    if (!success)
                    {
                        ThrowDataParseError(textValue, "The value '{0}' could not be converted to type integer(2-bytes)");
                    }
                }
                else
                {
                    valueDefined = false;
                    value = 0;
                }
            }

            if (valueDefined)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)value;
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 8);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        private void WriteUInt32(int nonNullIndicatorIndex, object dataObject)
        {
            UInt32 value;

            /*-- Value types may not be null since type is not object variable --*/
            bool valueDefined = true;
            if (dataObject is UInt32)
            {
                value = (UInt32)dataObject;
            }
            else if (dataObject == null)
            {
                valueDefined = false;
                value = 0;
            }
            else
            {
                string textValue = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(textValue))
                {
                    bool success = UInt32.TryParse(textValue, out value);
                    if (!success)
                    {
                        ThrowDataParseError(textValue, "The value '{0}' could not be converted to type integer(4-bytes)");
                    }
                }
                else
                {
                    valueDefined = false;
                    value = 0;
                }
            }
            if (valueDefined)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)value;
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 8);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 16);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 24);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        private void WriteUInt64(int nonNullIndicatorIndex, object dataObject)
        {
            UInt64 value;

            /*-- Value types may not be null since type is not object variable --*/
            bool valueDefined = true;
            if (dataObject is UInt64)
            {
                value = (UInt64)dataObject;
            }
            else if (dataObject == null)
            {
                valueDefined = false;
                value = 0;
            }
            else
            {
                string textValue = dataObject.ToString();
                if (!string.IsNullOrWhiteSpace(textValue))
                {
                    bool success = UInt64.TryParse(textValue, out value);
                    if (!success)
                    {
                        ThrowDataParseError(textValue, "The value '{0}' could not be converted to type integer(8-bytes)");
                    }
                }
                else
                {
                    valueDefined = false;
                    value = 0;
                }
            }
            if (valueDefined)
            {
                fieldBuffer[fieldBufferIndex++] = (byte)value;
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 8);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 16);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 24);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 32);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 40);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 48);
                fieldBuffer[fieldBufferIndex++] = (byte)(value >> 56);
            }
            else
            {
                fieldBuffer[nonNullIndicatorIndex] = 1;
            }
        }

        /// <summary>
        /// Throws an error in the case that the requested value in string format could not be converted to
        /// the target type.
        /// </summary>
        /// <param name="inputValue">The string value of the data value that could not be parsed.</param>
        /// <param name="errorFormat">The format string used in the generating the exception.</param>
        private void ThrowDataParseError(string inputValue, string errorFormat)
        {
            string errorMessage = string.Format(errorFormat, inputValue);
            throw new InvalidDataException(errorMessage);
        }

        /// <summary>
        /// Handles a data parsing error by logging the error and the record values.
        /// </summary>
        /// <param name="dataArray">Data value enumerator</param>
        /// <param name="message">The error to be displayed to the error log</param>
        private void HandleDataParseError(IEnumerable<object> dataArray, string message)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, message);
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, "Record Values:");
            // Every value in the row is logged, with null shown as "null", so the whole record
            // appears next to the error.
            dataArray.ToList().ForEach(entry => QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, entry == null ? "null" : entry.ToString()));
        }

        private void WriteFieldBufferToStream(BinaryWriter writer)
        {
            // Writes only the used part of the buffer; resetting the index afterward makes the
            // buffer reusable without clearing it.
            writer.Write(fieldBuffer, 0, fieldBufferIndex);
            fieldBufferIndex = 0;
        }

        private void InitializeLookupMaps()
        {

            // One entry per selected column, indexed by column position; rows must supply values
            // in this same order.
            isBitLookup = new bool[selectColumnNames.Count()];
            typeLookup = new QvxFieldType[selectColumnNames.Count()];
            attributeTypeLookup = new FieldAttrType[selectColumnNames.Count()];
            lengthLookup = new int[selectColumnNames.Count()];
            var i = 0;
            foreach (var field in selectColumnNames)
            {
                typeLookup[i] = field.Type;
                // A missing format is recorded as UNKNOWN instead of null.
                attributeTypeLookup[i] = field.FieldFormat != null ? field.FieldFormat.Type : FieldAttrType.UNKNOWN;
                var cField = field as ExtendedQvxField;
                // Only ExtendedQvxField carries source metadata; other fields default to non-bit
                // and length 0.
                SourceTypeMetadata type = cField?.SourceType;
                if (type != null)
                {
                    isBitLookup[i] = type.IsBit;
                    lengthLookup[i] = type.Length;
                }
                else
                {
                    isBitLookup[i] = false;
                    lengthLookup[i] = 0;
                }
                i++;
            }
        }

        private void FieldBufferResize(int newSize)
        {
            // With nothing buffered, a fresh array avoids copying old bytes; otherwise
            // Array.Resize keeps the pending data.
            if (fieldBufferIndex == 0)
            {   /*-- No residual data in buffer, just make a new one of size newSize --*/
                fieldBuffer = new byte[newSize];
            }
            else
            {
                Array.Resize(ref fieldBuffer, newSize);
            }
        }
    }
}
