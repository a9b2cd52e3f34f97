using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LormeNix.Common;
using LormeNix.Common.DataContracts;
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

            Assert.Same(failure, executive.ThreadException);
            Assert.Equal(Rows, writer.Rows);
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
