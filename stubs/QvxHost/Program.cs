// Stand-in for the host: starts a connector, sends it the requests of a file over the command
// pipe and prints each reply, and for an execute the table that comes over the data pipe.
// Usage: mono QvxHost.exe <connector exe> <requests file>
// Each line of the file is a command name and its parameters, tab-separated; blank lines and
// lines starting with # are skipped. An execute gets the data pipe's name as its second parameter.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using GarvovexView.Qvx.QvxLibrary;

namespace QvxHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: mono QvxHost.exe <connector exe> <requests file>");
                return 2;
            }

            var lines = File.ReadAllLines(args[1]);
            var pipeName = "qvxhost_" + Guid.NewGuid().ToString("N");
            var commandPipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1);
            var connector = Process.Start(new ProcessStartInfo("mono", "\"" + args[0] + "\" 0 " + pipeName) { UseShellExecute = false });

            // Gives up if the connector ends without connecting.
            var connected = commandPipe.WaitForConnectionAsync();
            while (!connected.Wait(100))
            {
                if (connector.HasExited)
                {
                    Console.WriteLine("Connector exited with code {0} before connecting.", connector.ExitCode);
                    return 1;
                }
            }

            try
            {
                foreach (var line in lines.Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
                {
                    var parts = line.Split('\t');
                    var request = new QvxRequest
                    {
                        Command = (QvxCommand)Enum.Parse(typeof(QvxCommand), parts[0].Trim()),
                        Parameters = parts.Skip(1).ToArray()
                    };
                    NamedPipeServerStream dataPipe = null;
                    if (request.Command == QvxCommand.QVX_EXECUTE)
                    {
                        var dataPipeName = "qvxdata_" + Guid.NewGuid().ToString("N");
                        dataPipe = new NamedPipeServerStream(dataPipeName, PipeDirection.InOut, 1);
                        var parameters = request.Parameters.ToList();
                        parameters.Insert(Math.Min(1, parameters.Count), dataPipeName);
                        request.Parameters = parameters.ToArray();
                    }

                    Console.WriteLine(">> {0}", line);
                    QvxCommandPipe.WritePacket(commandPipe, request.Format());
                    var reply = new QvxReply(QvxCommandPipe.ReadPacket(commandPipe));
                    PrintReply(reply);

                    if (dataPipe != null)
                    {
                        if (reply.Result == QvxResult.QVX_OK)
                        {
                            dataPipe.WaitForConnection();
                            try
                            {
                                PrintTable(QvxTableReader.Read(dataPipe));
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Data pipe failed: {0}", e.Message);
                            }
                            // Reads on to the end, so that an error is stored before the next request.
                            dataPipe.CopyTo(Stream.Null);
                        }
                        dataPipe.Dispose();
                    }

                    if (request.Command == QvxCommand.QVX_TERMINATE)
                    {
                        break;
                    }
                }
            }
            catch (IOException e)
            {
                Console.WriteLine("Command pipe failed: {0}", e.Message);
            }

            commandPipe.Dispose();
            connector.WaitForExit();
            Console.WriteLine("Connector exit code: {0}", connector.ExitCode);
            return connector.ExitCode;
        }

        private static void PrintReply(QvxReply reply)
        {
            Console.WriteLine("Result: {0}", reply.Result);
            foreach (var output in reply.OutputValues ?? new string[0])
            {
                Console.WriteLine("Output: {0}", output);
            }
            if (reply.ErrorMessage != null)
            {
                Console.WriteLine("Error: {0}", reply.ErrorMessage);
            }
        }

        /// <summary>
        /// The table name, the field names, then one line per row; a missing value prints as (null).
        /// </summary>
        private static void PrintTable(QvxTableReader table)
        {
            if (table == null)
            {
                Console.WriteLine("No table");
                return;
            }
            Console.WriteLine("Table: {0}", table.TableName);
            Console.WriteLine(string.Join("\t", table.FieldNames));
            foreach (var row in table.Rows)
            {
                Console.WriteLine(string.Join("\t", row.Select(value => value ?? "(null)")));
            }
            Console.WriteLine(table.Complete ? "({0} rows)" : "({0} rows; the data ended before the end of the table)", table.Rows.Count);
        }
    }
}
