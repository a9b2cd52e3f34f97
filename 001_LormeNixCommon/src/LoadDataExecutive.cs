using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Source;

namespace LormeNix.Common
{
    /// <summary>
    /// Moves the rows of one load from a source reader to a data writer through one blocking
    /// collection: the reader fills it on the calling thread while the writer drains it on a
    /// worker. When the metadata comes with the data, the writer starts only after the reader has
    /// announced the table, its headers are sent and the writer knows the fields. A failure is
    /// reported in ThreadException rather than thrown.
    /// </summary>
    public class LoadDataExecutive
    {
        private readonly IConnectorSourceDataReader reader;
        private readonly IConnectorDataWriter writer;
        private readonly bool metadataLoadedWithData;
        private readonly Action<TableInfo> sendHeaders;
        private readonly Action<string, FieldInfo[]> initFieldMetadata;
        private readonly BlockingCollection<object[]> sourceDataRows = new BlockingCollection<object[]>();
        private volatile Task writerTask;
        private Exception metadataException;

        public LoadDataExecutive(IConnectorSourceDataReader reader, IConnectorDataWriter writer, bool metadataLoadedWithData,
            Action<TableInfo> sendHeaders, Action<string, FieldInfo[]> initFieldMetadata)
        {
            this.reader = reader;
            this.writer = writer;
            this.metadataLoadedWithData = metadataLoadedWithData;
            this.sendHeaders = sendHeaders;
            this.initFieldMetadata = initFieldMetadata;
        }

        /// <summary>
        /// The writer's failure comes first, since a failed writer completes the collection and so
        /// makes the reader fail too.
        /// </summary>
        public Exception ThreadException { get; private set; }

        public void Run()
        {
            var embeddedMetadata = reader as IEmbeddedMetadata;
            if (!metadataLoadedWithData)
                StartWriter();
            else if (embeddedMetadata != null)
                embeddedMetadata.OnMetadataReadComplete += OnMetadataReadComplete;

            Exception readException = null;
            try
            {
                reader.Read(sourceDataRows);
            }
            catch (Exception ex)
            {
                readException = ex;
            }
            finally
            {
                // The writer stops once the collection is completed and empty.
                sourceDataRows.CompleteAdding();
                if (metadataLoadedWithData && embeddedMetadata != null)
                    embeddedMetadata.OnMetadataReadComplete -= OnMetadataReadComplete;
            }

            writerTask?.Wait();

            ThreadException = writer.WriteException ?? metadataException ?? reader.ReadException ?? readException;
            if (ThreadException == null && writerTask == null)
                ThreadException = new SourceDataReadException("The source sent no table metadata with its data.", null);
        }

        public void CancelAsync()
        {
            reader.CancelAsync();
            writer.CancelAsync();
        }

        private void StartWriter()
        {
            writerTask = Task.Factory.StartNew(() => writer.Write(sourceDataRows), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Runs on the reader's thread before it adds rows: the headers go out before any row.
        /// </summary>
        private void OnMetadataReadComplete(object sender, MetadataReadCompleteEventArgs e)
        {
            try
            {
                sendHeaders(e.TableInfo);
                initFieldMetadata(e.TableInfo.TableName, e.TableInfo.Fields);
                StartWriter();
            }
            catch (Exception ex)
            {
                metadataException = ex;
                reader.CancelAsync();
            }
        }
    }
}
