using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using GarvovexView.Qvx.QvxLibrary;
using LormeNix.Common.Qvx;
using Xunit;

namespace LormeNix.Tests.Common
{
    public class HostSessionTests
    {
        /// <summary>
        /// Each request waits for its reply, so a connector that never answers blocks this call.
        /// </summary>
        private static QvxReply Send(Stream pipe, QvxCommand command, params string[] parameters)
        {
            QvxCommandPipe.WritePacket(pipe, new QvxRequest { Command = command, Parameters = parameters }.Format());
            return new QvxReply(QvxCommandPipe.ReadPacket(pipe));
        }

        [Fact]
        public void DynamicQvxTable_FieldsLoadedOnFirstRead_ReachTheTableTheHostReads()
        {
            var fields = new[] { new QvxField("id", QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII) };
            var table = new DynamicQvxTable { TableName = "root", GetFields = t => fields };

            Assert.Same(fields, table.Fields);
            Assert.Same(fields, new QvxDataTable(table).Fields);
        }

        [Fact]
        public async Task HostSession_OverTheCommandPipe_ConnectsAnswersAJsonRequestRefusesAnUnknownOneAndTerminates()
        {
            // A fresh name keeps parallel runs from meeting on one pipe. Only one client may
            // connect.
            var pipeName = "hostsession_" + Guid.NewGuid().ToString("N");
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
            using (var connector = Process.Start(new ProcessStartInfo("mono", "\"" + ConnectorProcess.ExePath + "\" 0 " + pipeName) { UseShellExecute = false }))
            {
                try
                {
                    var connected = pipe.WaitForConnectionAsync();
                    // WaitForConnectionAsync has no timeout of its own. The 60 s delay bounds the
                    // wait, and Assert.Same fails if the delay finished first.
                    Assert.Same(connected, await Task.WhenAny(connected, Task.Delay(60000)));

                    // No server is started at this address, so QVX_OK means connecting does not
                    // fetch the URL.
                    Assert.Equal(QvxResult.QVX_OK, Send(pipe, QvxCommand.QVX_CONNECT, "url=http://127.0.0.1:1/data.json;").Result);

                    var info = Send(pipe, QvxCommand.QVX_GENERIC_COMMAND, "JsonRequest", "getConnectionInfo",
                        "CUSTOM CONNECT TO \"url=http://127.0.0.1:1/data.json;\"", "app", "Session", "url=http://127.0.0.1:1/data.json;");
                    Assert.Equal(QvxResult.QVX_OK, info.Result);
                    // The URL comes back as a bare value, without the trailing ';' of the pair.
                    Assert.Contains("\"value\":\"http://127.0.0.1:1/data.json\"", info.OutputValues[0]);
                    // An unknown JSON request gets a reply with this result instead of ending the
                    // session, so the terminate below is still answered.
                    Assert.Equal(QvxResult.QVX_UNSUPPORTED_COMMAND, Send(pipe, QvxCommand.QVX_GENERIC_COMMAND, "JsonRequest", "getTable", "", "app", "Session").Result);

                    Assert.Equal(QvxResult.QVX_OK, Send(pipe, QvxCommand.QVX_TERMINATE).Result);
                    Assert.True(connector.WaitForExit(30000), "the connector did not exit after QVX_TERMINATE");
                    Assert.Equal(0, connector.ExitCode);
                }
                finally
                {
                    // Killed here so that a failed assertion doesn't leave the mono process
                    // running and holding the pipe.
                    if (!connector.HasExited)
                        connector.Kill();
                }
            }
        }
    }
}
