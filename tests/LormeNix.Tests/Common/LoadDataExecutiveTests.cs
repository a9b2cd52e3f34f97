using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using GarvovexView.Qvx.QvxLibrary;
using LormeNix.Common;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Qvx;
using LormeNix.Common.Source;
using Xunit;

namespace LormeNix.Tests.Common
{
    public class LoadDataExecutiveTests
    {
        private static readonly object[][] Rows = { new object[] { 1, "a" }, new object[] { 2, "b" } };

        [Fact]
        public void Run_ReaderFailure_IsReportedAfterTheRowsReadBeforeIt()
        {
            // The reader keeps its failure, as the connector's reader does.
            var failure = new SourceDataReadException("broken", null);
            var writer = new Writer();
            var executive = new LoadDataExecutive(new Reader(Rows) { Failure = failure }, writer, false, null, null);

            executive.Run();

            // Same: the executive must pass on the reader's own exception object, not a wrapper
            // around it.
            Assert.Same(failure, executive.ThreadException);
            // The writer drains the collection until it is marked complete, so Run must complete
            // it even when the reader fails, or this test hangs.
            Assert.Equal(Rows, writer.Rows);
        }

        [Fact]
        public void Run_ThroughThePipeWriter_WritesUnsignedValuesAboveTheSignedRange()
        {
            var fields = new List<QvxField>
            {
                new QvxField("small", QvxFieldType.QVX_UNSIGNED_SMALL_INT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.INTEGER),
                new QvxField("big", QvxFieldType.QVX_UNSIGNED_INTEGER, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.INTEGER)
            };
            var pipe = new MemoryStream();
            // The values are strings. 40000 is above short.MaxValue (32767), and
            // 18446744073709551615 is ulong.MaxValue, above long.MaxValue.
            var executive = new LoadDataExecutive(new Reader(new[] { new object[] { "40000", "18446744073709551615" } }), new QvxDataPipeWriter(pipe, fields), false, null, null);

            executive.Run();

            Assert.Null(executive.ThreadException);
            // Row separator, then per value a 0 null flag and its little-endian bytes; the table separator last.
            Assert.Equal(new byte[] { 0x1E, 0, 0x40, 0x9C, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x1C }, pipe.ToArray());
        }

        private sealed class Reader : IConnectorSourceDataReader
        {
            private readonly IEnumerable<object[]> rows;

            public Reader(IEnumerable<object[]> rows)
            {
                this.rows = rows;
            }

            public Exception Failure { get; set; }
            public Exception ReadException { get; private set; }
            public ISourceConnection SourceConnection => null;

            public void Read(BlockingCollection<object[]> sourceDataRows)
            {
                foreach (var row in rows)
                    sourceDataRows.Add(row);
                // Set only after every row has been added, so the failure comes after the rows, as
                // the first test requires.
                ReadException = Failure;
            }

            public IEnumerable<PreviewDataRow> PreviewData(int rowCount) => throw new NotSupportedException();

            public void CancelAsync()
            {
            }
        }

        private sealed class Writer : IConnectorDataWriter
        {
            public List<object[]> Rows { get; } = new List<object[]>();
            public Exception WriteException => null;

            public void Write(BlockingCollection<object[]> sourceDataRows)
            {
                // GetConsumingEnumerable ends only after CompleteAdding, so this returns only once
                // the reader side has finished.
                Rows.AddRange(sourceDataRows.GetConsumingEnumerable());
            }

            public void CancelAsync()
            {
            }
        }
    }
}
