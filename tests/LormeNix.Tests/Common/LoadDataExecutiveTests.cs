using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LormeNix.Common;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Source;
using Xunit;

namespace LormeNix.Tests.Common
{
    public class LoadDataExecutiveTests
    {
        private static readonly object[][] Rows = Enumerable.Range(0, 500).Select(i => new object[] { i, "v" + i }).ToArray();

        [Fact]
        public void Run_MovesEveryRowFromTheReaderToTheWriter()
        {
            var writer = new Writer();
            var executive = new LoadDataExecutive(new Reader(Rows), writer, false, null, null);

            executive.Run();

            Assert.Null(executive.ThreadException);
            Assert.Equal(Rows, writer.Rows);
        }

        [Fact]
        public void Run_MetadataWithData_SendsTheHeadersBeforeAnyRowIsWritten()
        {
            var writer = new Writer();
            var events = new List<string>();
            var executive = new LoadDataExecutive(new Reader(Rows) { Table = new TableInfo("t", null) }, writer, true,
                table => events.Add("headers " + table.TableName + " after " + writer.Rows.Count + " rows"),
                (name, fields) => events.Add("fields " + name));

            executive.Run();

            Assert.Null(executive.ThreadException);
            Assert.Equal(new[] { "headers t after 0 rows", "fields t" }, events);
            Assert.Equal(Rows, writer.Rows);
        }

        [Fact]
        public void Run_ReaderFailure_IsReportedAfterTheRowsReadBeforeIt()
        {
            // The reader keeps its failure, as the connector's reader does, or throws it.
            foreach (var thrown in new[] { false, true })
            {
                var failure = new SourceDataReadException("broken", null);
                var writer = new Writer();
                var executive = new LoadDataExecutive(new Reader(Rows.Take(2)) { Failure = failure, Throws = thrown }, writer, false, null, null);

                executive.Run();

                Assert.Same(failure, executive.ThreadException);
                Assert.Equal(Rows.Take(2), writer.Rows);
            }
        }

        private sealed class Reader : IConnectorSourceDataReader, IEmbeddedMetadata
        {
            private readonly IEnumerable<object[]> rows;

            public Reader(IEnumerable<object[]> rows)
            {
                this.rows = rows;
            }

            public event EventHandler<MetadataReadCompleteEventArgs> OnMetadataReadComplete;

            public TableInfo Table { get; set; }
            public Exception Failure { get; set; }
            public bool Throws { get; set; }
            public Exception ReadException { get; private set; }
            public ISourceConnection SourceConnection => null;

            public void Read(BlockingCollection<object[]> sourceDataRows)
            {
                if (Table != null)
                    OnMetadataReadComplete?.Invoke(this, new MetadataReadCompleteEventArgs(Table));
                foreach (var row in rows)
                    sourceDataRows.Add(row);
                if (Throws)
                    throw Failure;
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
                Rows.AddRange(sourceDataRows.GetConsumingEnumerable());
            }

            public void CancelAsync()
            {
            }
        }
    }
}
