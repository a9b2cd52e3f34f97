/*
 * Runs a data connector process in one of four modes picked from the command line: printed help, a
 * service mode that writes a QVX file from a given connect and select string, an interactive mode
 * driven by dialogs, or a pipe mode that reads requests from a QvxCommandPipe and answers each one
 * until QVX_TERMINATE arrives. The service and interactive modes build a QVX_STANDALONE request
 * and pass it to HandleRequest, the same dispatcher the pipe loop uses, so licensing and
 * connection handling work the same way in every mode. HandleRequest checks the license before
 * connect, execute, edit and standalone commands, then routes to one handler per command. The
 * Connection property holds the single open source connection: Connect and HandleStandalone set
 * it, CloseConnection clears it, HandleConnect refuses while it is set, and HandleExecute requires
 * it. Errors raised while an execute runs are stored through callbacks in MExecuteError, which a
 * later QVX_GET_EXECUTE_ERROR reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics;

using Unity;
using Unity.Lifetime;

using GarvovexView.Qvx.QvxLibrary;

using LormeNix.Common.DataContracts;
using LormeNix.Common.JSON;
using LormeNix.Common.License;
using LormeNix.Common.Metadata;
using LormeNix.Common.Qvx;
using LormeNix.Common.Services;
using LormeNix.Common.Windows;

using log4net;
using System.Runtime.InteropServices;
using LormeNix.Common.Properties;
using System.Text;

namespace LormeNix.Common
{
    /// <summary>
    /// Keeps at most one open connection at a time. It also keeps the command pipe and the parent
    /// window handle that the pipe-mode loop needs.
    /// </summary>
    public class Server
    {
        // ReSharper disable once InconsistentNaming
        private static readonly ILog Log = LoggingService.GetLog();

        /// <summary>
        /// Resolves EnvironmentManager, QvxPipeConnection and ILicenseValidator. IsLicenseValid may
        /// also add a registration to it at run time.
        /// </summary>
        private readonly IUnityContainer container;
        private readonly IJsonRequestHandler jsonRequestHandler;
        private readonly IEditRequestHandler editRequestHandler;

        /// <summary>
        /// Null means not connected. Only one connection exists at a time, and CloseConnection or a
        /// failed connect resets it to null.
        /// </summary>
        internal QvxPipeConnection Connection { get; private set; }
        /// <summary>
        /// Set only by the pipe-mode Run. GetRequest reads from it, so GetRequest works only in
        /// that mode.
        /// </summary>
        private QvxCommandPipe commandPipe;
        /// <summary>
        /// Window handle taken from the first positional argument in pipe mode. It is passed to the
        /// edit dialogs as their parent.
        /// </summary>
        private string parentWindow;

        private readonly object _mExecuteErrorLocker = new object();
        /// <summary>
        /// The reply from the last failed execute, or null after a clean one. The field is static,
        /// so every Server instance shares the same value.
        /// </summary>
        private static QvxReply _mExecuteError;
        /// <summary>
        /// Reads and writes go through the lock because the callbacks given to Connection.Execute
        /// set this value while the command loop may read it.
        /// </summary>
        private QvxReply MExecuteError
        {
            get
            {
                lock (_mExecuteErrorLocker)
                {
                    return _mExecuteError;
                }
            }
            set
            {
                lock (_mExecuteErrorLocker)
                {
                    _mExecuteError = value;
                }
            }
        }

        /// <summary>
        /// Only stores the dependencies. Nothing is resolved or connected until Run is called.
        /// </summary>
        public Server(IUnityContainer container, IJsonRequestHandler jsonRequestHandler, IEditRequestHandler editRequestHandler)
        {
            this.container = container;
            this.jsonRequestHandler = jsonRequestHandler;
            this.editRequestHandler = editRequestHandler;
        }


        // a dummy server class so that we can instantiate a QvxCommandPipe
        private class DummyServer : QvxServer
        {
            /// <summary>
            /// Nothing in this class calls either factory method. QvxCommandPipe.Connect only needs
            /// some QvxServer instance, and these throw if anything tries to use the dummy as a
            /// real server.
            /// </summary>
            public override string CreateConnectionString()
            {
                throw new NotSupportedException();
            }

            public override QvxConnection CreateConnection()
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Picks the mode, checks the arguments service mode needs, sets up the environment and
        /// hands off to the mode's runner. For example, "-mode service -connectstring X" lacks
        /// selectstring, so a message is printed and 1 is returned before the environment is set
        /// up.
        /// </summary>
        public int Run(string[] args)
        {
            Dictionary<string, string> namedArgs;
            var serverType = GetExecutionInfo(args, out namedArgs);

            if (serverType == ExecutionMode.Service)
            {
                var argsAreInvalid = false;

                // Keys are matched exactly as GetNamedArguments stored them, without the leading
                // dash or slash.
                if (namedArgs.ContainsKey("connectstring") == false)
                {
                    Console.WriteLine(LocalizableResourcesUI.CommandLineConnectStringMustBeSpecified);
                    argsAreInvalid = true;
                }

                if(namedArgs.ContainsKey("selectstring") == false)
                {
                    Console.WriteLine(LocalizableResourcesUI.CommandLineSelectStringMustBeSpecified);
                    argsAreInvalid = true;
                }

                // A missing filepath only prints a notice and does not set argsAreInvalid.
                // RunService then falls back to a generated temporary path.
                if (namedArgs.ContainsKey("filepath") == false)
                {
                    Console.WriteLine(LocalizableResourcesUI.CommandLineFilePathMustBeSpecified);
                    // we can run without a filepath, a temporary one is used
                }

                // Returning here skips InitEnvironment, so a bad command line has no side effects
                // beyond console output.
                if(argsAreInvalid)
                {
                    // exit with an error code
                    return 1;
                }
            }

            // setup the environment for error reporting
            var environmentManager = container.Resolve<EnvironmentManager>();
            // Runs for every mode once the arguments have passed the checks.
            environmentManager.InitEnvironment();


            // The first two raw arguments are read by position and are only used by the default
            // branch. There they are the parent window handle and the pipe name.
            var parentWindow = args.Length >= 1 ? args[0] : null;
            var pipeName = args.Length >= 2 ? args[1] : null;

            int returnCode = 0;

            switch (serverType)
            {
                case ExecutionMode.Interactive:
                    returnCode = RunInteractive(namedArgs);
                    break;
                case ExecutionMode.Service:
                    returnCode = RunService(namedArgs);
                    break;
                case ExecutionMode.Help:
                    returnCode = RunHelp();
                    break;
                // Covers AppClient and any other mode value, which all run the request loop over
                // the named pipe.
                default:
                    returnCode = Run(parentWindow, pipeName);
                    break;
            }

            return returnCode;
        }

        /// <summary>
        /// Win32 console calls, used only by RunHelp to send the help text to the console that
        /// launched the process.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processId);

        [DllImport("Kernel32.dll")]
        public static extern bool FreeConsole();

        /// <summary>
        /// These unbound extern calls are outside the normal .NET workflow, but we are a command line script library
        /// </summary>
        /// <returns>0 once the help has been written</returns>
        private int RunHelp()
        {
            // The value -1 attaches to the parent process's console, so the help text reaches the
            // shell that started this process. Kernel32 exists on Windows only; elsewhere the
            // console is already the parent's.
            var hasKernel32 = Environment.OSVersion.Platform == PlatformID.Win32NT;
            if (hasKernel32)
                AttachConsole(-1);

            // write the help to the standard output, or system out in a HELP usage format
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_Usage, Environment.NewLine);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_Header);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_AppClient, Environment.NewLine);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_Service, Environment.NewLine);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_Interactive, Environment.NewLine);
            Console.WriteLine(Environment.NewLine);
            Console.WriteLine(LocalizableResourcesUI.CommandLineHelp_PressEnter);

            if (hasKernel32)
                FreeConsole();
            // Always returns 0, whether or not a console was attached.
            return 0;
        }

        /// <summary>
        /// Builds a standalone request from the named arguments and writes the QVX file. Exit code
        /// 1 is returned only when an exception escapes. If the reply carries an error message, it
        /// is printed and 0 is still returned.
        /// </summary>
        private int RunService(Dictionary<string, string> namedArgs)
        {
            // Indexing without a check relies on Run having already confirmed both keys for
            // service mode.
            var connectString = namedArgs["connectstring"];
            var selectString = namedArgs["selectstring"];

            // A temporary path such as one in C:\Temp with a .qvx extension is made up front and
            // replaced if filepath was given.
            var filepath = GenerateTempFilePath(string.Empty);
            if (namedArgs.ContainsKey("filepath"))
            {
                filepath = namedArgs["filepath"];
            }

            try
            {
                // An empty pipe name is passed because standalone output goes to a file, not a
                // pipe.
                var result = this.RunStandalone(string.Empty, connectString, filepath, selectString);
                // HandleStandalone always replies QVX_OK, so an error message is the only sign
                // that extraction failed.
                if (string.IsNullOrEmpty(result.ErrorMessage))
                {
                    Console.WriteLine(LocalizableResourcesUI.QvxFileCreationComplete + Environment.NewLine + filepath);
                }
                else
                {
                    Console.WriteLine(LocalizableResourcesUI.QvxFileCreationError, result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost exception, which is usually the actual
                // cause, not a wrapper.
                Console.WriteLine(LocalizableResourcesUI.QvxFileCreationException, ex.GetBaseException().Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Shows the connect dialog and then either writes a metadata CSV or shows the select
        /// dialog and writes a QVX file. Results and exceptions are shown in message boxes, and the
        /// return value is always 0.
        /// </summary>
        private int RunInteractive(Dictionary<string, string> namedArgs)
        {
            try
            {
                var connectionString = StandaloneUtils.ShowConnectDialog(this.container);
                // A null connection string from the dialog ends the method without doing any work.
                if (connectionString != null)
                {
                    // The converted string is used for the standalone run. The original object
                    // still feeds the metadata lookup and the select dialog.
                    var garvovexConnectionString = connectionString.ToGarvovexConnectionString();

                    // The key exists only when "-metadata" was followed by another argument, since
                    // GetNamedArguments drops a flag that has no value.
                    if (namedArgs.ContainsKey("metadata"))
                    {
                        // Only generate the Data Type Mapping File with a specific command line flag (doesn't work with an App Connector)
                        var metadata = StandaloneUtils.GetTypeMetadata(this.container, connectionString);

                        var filepath = GenerateTempFilePath(string.Empty, "csv");
                        WriteMetadataToDisk(metadata, filepath);

                        System.Windows.MessageBox.Show(string.Format("The generated data type metadata file can be found here:{0}{0}{1}", Environment.NewLine, filepath), "Connector Data Type Metadata Creation Complete");
                    }
                    else
                    {
                        // An empty or null query from the dialog skips the run without a message.
                        var queryString = StandaloneUtils.ShowSelectDialog(this.container, connectionString);

                        if (string.IsNullOrEmpty(queryString) == false)
                        {
                            DateTime start = DateTime.Now;

                            var filepath = GenerateTempFilePath(string.Empty);
                            // Standalone output QVX from connectorId
                            var result = this.RunStandalone(string.Empty, garvovexConnectionString, filepath, queryString);

                            if (string.IsNullOrEmpty(result.ErrorMessage))
                            {
                                // The tick difference gives the elapsed wall-clock time. For
                                // example, 25,000,000 ticks prints as 00:00:02.5000000.
                                TimeSpan span = new TimeSpan(System.DateTime.Now.Ticks - start.Ticks);

                                var timeMessage = string.Format("Run executed in {0}", span);
                                Trace.WriteLine(timeMessage);

                                System.Windows.MessageBox.Show(string.Format("The generated QVX file can be found here:{0}{0}{1}{0}{0} The {2} ", Environment.NewLine, filepath, timeMessage), "QVX File Creation Complete");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show(string.Format("An error occurred generating the QVX file: {0}{0}Result: {1}{0}{0}{2}", Environment.NewLine, result.Result, result.ErrorMessage));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(string.Format("An exception occurred generating the QVX file: {0}{0}{1}", Environment.NewLine, ex.GetBaseException().Message));
            }

            return 0;
        }

        /// <summary>
        /// Writes a CSV file whose header is the custom property keys of the first item, followed
        /// by one row of quoted values per item, with every cell followed by a comma. For example,
        /// the property set {Name: A, Type: int} gives the lines Name,Type, and "A","int",. An
        /// empty sequence writes an empty file.
        /// </summary>
        private void WriteMetadataToDisk(IEnumerable<MetadataInfo> metadataInfos, string filePath)
        {
            // The metadataInfo CustomProperties is mutable
            // so there is no guarantee that the ordering of this list is the same as the initial enumeration
            // so we will write the header row only after we have identified the first metadataInfo class
            StringBuilder sb = new StringBuilder();

            var delimiter = ",";

            // The sequence is enumerated here and again in the loop below, once for the header and
            // once for the rows.
            var firstMetadataInfo = metadataInfos.FirstOrDefault();
            if (firstMetadataInfo != null)
            {
                foreach (var customProperty in firstMetadataInfo.CustomProperties)
                {
                    sb.Append(customProperty.Key);
                    sb.Append(delimiter);
                }
                sb.AppendLine();
            }

            foreach (var metadataInfo in metadataInfos)
            {
                foreach (var customProperty in metadataInfo.CustomProperties)
                {
                    sb.AppendFormat("\"{0}\"", customProperty.Value);
                    sb.Append(delimiter);
                }
                sb.AppendLine();
            }

            // WriteAllText replaces any existing file at the path.
            File.WriteAllText(filePath, sb.ToString());
        }

        /// <summary>
        /// Request loop for pipe mode. It reads a request, handles it, and sends exactly one reply
        /// per request. The loop ends with 0 when the pipe can no longer be read, or after the
        /// reply to QVX_TERMINATE has been sent.
        /// </summary>
        private int Run(string theParentWindow, string pipeName)
        {
            this.parentWindow = theParentWindow;

            // DummyServer only satisfies the parameter type of Connect. All requests are handled
            // by HandleRequest below.
            commandPipe = QvxCommandPipe.Connect(new DummyServer(), pipeName);
            Log.Info("Command pipe connected...");

            while (true)
            {
                var request = GetRequest();
                // GetRequest has already sent a QVX_PIPE_ERROR reply before returning null, so
                // exiting here sends nothing more.
                if (request == null)
                {
                    // Reading XML from the pipe failed. This is not likely to be a QVX
                    // request, since we apparently can't communicate with the client!
                    return 0;
                }

                Log.InfoFormat("RECEIVED: {0}", request.Format());

                // Handler exceptions are turned into replies here, so one failing request does not
                // end the loop.
                var reply = HandleRequestAndException(request);

                Log.InfoFormat("SENDING: {0}", reply.Format());

                commandPipe.SendReply(reply);

                // The check comes after SendReply so that the client still receives the reply to
                // the terminate request.
                if (request.Command == QvxCommand.QVX_TERMINATE)
                {
                    break;
                }
            }

            Log.Info("TERMINATING");

            return 0;
        }

        private QvxRequest GetStandaloneRequest()
        {
            GarvovexView.Qvx.QvxLibrary.QvxLog.Log(GarvovexView.Qvx.QvxLibrary.QvxLogFacility.Application, GarvovexView.Qvx.QvxLibrary.QvxLogSeverity.Information, "GetStandaloneRequest()");
            var request = new QvxRequest();
            request.InitializeStandaloneRequest();
            return request;
        }

        /// <summary>
        /// Fills the standalone parameter slots in the layout HandleStandalone reads: 0 is the
        /// query, 1 the pipe name, 2 the connect string and 3 the target path. HandleRequest is
        /// called without the exception wrapper, so failures to connect reach the caller.
        /// </summary>
        private QvxReply RunStandalone(string pipeName, string connectString, string targetPath, string standaloneQuery)
        {
            var request = this.GetStandaloneRequest();
            request.Parameters[0] = standaloneQuery;
            request.Parameters[1] = pipeName;
            request.Parameters[2] = connectString;
            request.Parameters[3] = targetPath;

            return HandleRequest(request);
        }

        /// <summary>
        /// Never throws for a handler failure. A QvxPleaseSendReplyException supplies its own
        /// prepared reply, and any other exception becomes QVX_SYSTEM_ERROR with the exception
        /// message.
        /// </summary>
        internal QvxReply HandleRequestAndException(QvxRequest request)
        {
            try
            {
                return HandleRequest(request);
            }
            catch (Exception e) // Yes, want to catch all exceptions here.
            {
                Log.Error("Error handling request.", e);

                QvxPleaseSendReplyException pleaseSendReplyException = (e as QvxPleaseSendReplyException);
                if (pleaseSendReplyException != null)
                    return pleaseSendReplyException.QvxReply;

                return new QvxReply() {
                    Result = QvxResult.QVX_SYSTEM_ERROR,
                    ErrorMessage = e.Message,
                    OutputValues = null,
                };
            }
        }

        /// <summary>
        /// Error callback for Connection.Execute. It turns the exception into a reply, prefixes the
        /// message with the result name, and stores it for QVX_GET_EXECUTE_ERROR. For example, a
        /// plain exception with message "x" is stored as "QVX_SYSTEM_ERROR: x".
        /// </summary>
        private void OnError(Exception e)
        {
            QvxReply reply;
            // A QvxPleaseSendReplyException reply object is reused, so the prefix below is also
            // written into that exception's reply.
            if (e is QvxPleaseSendReplyException)
                reply = ((QvxPleaseSendReplyException)e).QvxReply;
            else
            {
                reply = new QvxReply {
                    Result = QvxResult.QVX_SYSTEM_ERROR,
                    OutputValues = null,
                    ErrorMessage = e.Message
                };

                // The full exception text, stack included, is logged only for exceptions that are
                // not replies.
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, e.ToString());
            }

            reply.ErrorMessage = reply.Result + ": " + reply.ErrorMessage;
            this.MExecuteError = reply;
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, reply.ErrorMessage);
        }

        /// <summary>
        /// Success callback for Connection.Execute. It clears the stored error so that
        /// QVX_GET_EXECUTE_ERROR reports nothing after a clean run.
        /// </summary>
        private void OnClearExecuteError()
        {
            this.MExecuteError = null;
        }

        /// <summary>
        /// Reads one packet and parses it into a request. Pipe and parse failures are answered with
        /// QVX_PIPE_ERROR and give null, which ends the Run loop. Any other exception is rethrown
        /// out of Run.
        /// </summary>
        private QvxRequest GetRequest()
        {
            try
            {
                var document = commandPipe.ReadPacket();

                return new QvxRequest(document);
            }
            catch (Exception exception)
            {
                Log.Error("Error getting request.", exception);

                // These exception types mean the pipe is broken or closed, so no further request
                // can be read.
                if ((exception is IOException) || (exception is ObjectDisposedException) || (exception is InvalidOperationException))
                {
                    commandPipe.SendReply(QvxResult.QVX_PIPE_ERROR, null, exception.Message);
                    return null;
                }
                
                if (exception is QvxMalformedPacketException)
                {
                    commandPipe.SendReply(QvxResult.QVX_PIPE_ERROR, null, "Received malformed packet.");
                    return null;
                }
                
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Returns true with a null reply when the license is valid. Otherwise it returns false
        /// with a QVX_UNEXPECTED_COMMAND reply that carries the first error message. When no
        /// ILicenseValidator is registered, FreeLicenseValidator is registered as a container-wide
        /// singleton first, so later calls reuse it.
        /// </summary>
        private bool IsLicenseValid(out QvxReply qvxLicenseReply)
        {
            if (container.Registrations.Any(x => x.RegisteredType == typeof(ILicenseValidator)) == false)
            {
                this.container.RegisterType<ILicenseValidator, FreeLicenseValidator>(new ContainerControlledLifetimeManager());
            }

            var licenseValidator = this.container.Resolve<ILicenseValidator>();
            var validationResult = licenseValidator.ValidateLicense();
            if (validationResult.LicenseStatus != LicenseStatus.Valid)
            {
                // Only the first message with Error status is reported. Any other messages are
                // dropped.
                qvxLicenseReply = new QvxReply(QvxResult.QVX_UNEXPECTED_COMMAND, "License error occured", validationResult.Messages.FirstOrDefault(x => x.Status == LicenseMessageStatus.Error).Message);
                return false;
            }

            qvxLicenseReply = null;
            return true;
        }

        /// <summary>
        /// Dispatches one request. The first switch rejects connect, execute, edit and standalone
        /// commands when the license is invalid, and the second routes to a handler.
        /// GET_EXECUTE_ERROR, GENERIC_COMMAND, DISCONNECT and TERMINATE skip the license check.
        /// </summary>
        internal QvxReply HandleRequest(QvxRequest request)
        {
            switch (request.Command)
            {
                // for the next group of calls we wish to validate the license first
                case QvxCommand.QVX_CONNECT: case QvxCommand.QVX_EXECUTE: case QvxCommand.QVX_EDIT_CONNECT: case QvxCommand.QVX_EDIT_SELECT: case QvxCommand.QVX_STANDALONE:
                    {
                        // The new reply is replaced by the out argument, which is set on both
                        // paths of IsLicenseValid.
                        var qvxLicenseReply = new QvxReply();
                        if (!this.IsLicenseValid(out qvxLicenseReply))
                        {
                            return qvxLicenseReply;
                        }
                        break;
                    }
            }

            switch (request.Command)
            {
                case QvxCommand.QVX_CONNECT:
                    return this.HandleConnect(request);
                case QvxCommand.QVX_EXECUTE:
                    return this.HandleExecuteAndException(request);
                case QvxCommand.QVX_GET_EXECUTE_ERROR:
                    return this.HandleGetExecuteError();
                case QvxCommand.QVX_GENERIC_COMMAND:
                    return this.HandleGenericCommand(request);
                case QvxCommand.QVX_DISCONNECT:
                    return this.HandleDisconnect();
                case QvxCommand.QVX_TERMINATE:
                    return this.HandleTerminate();
                case QvxCommand.QVX_EDIT_CONNECT:
                    return this.HandleEditConnect(request);
                case QvxCommand.QVX_EDIT_SELECT:
                    return this.HandleEditSelect(request);
                case QvxCommand.QVX_STANDALONE:
                    return this.HandleStandalone(request);
                // PROGRESS and ABORT are known commands and get QVX_UNSUPPORTED_COMMAND. Unknown
                // commands fall to the default case and get QVX_UNEXPECTED_COMMAND.
                case QvxCommand.QVX_PROGRESS:
                    return new QvxReply(QvxResult.QVX_UNSUPPORTED_COMMAND, null, "QVX_PROGRESS is not supported.");
                case QvxCommand.QVX_ABORT:
                    return new QvxReply(QvxResult.QVX_UNSUPPORTED_COMMAND, null, "QVX_ABORT is not supported.");

                default:
                    return new QvxReply(QvxResult.QVX_UNEXPECTED_COMMAND, null, request.Command + " is not implemented.");
            }
        }

        /// <summary>
        /// Replaces any open connection, connects, writes the query result to a file as a QVX table
        /// header and items, then closes and clears the connection. Connect failures propagate to
        /// the caller. Failures while writing become the reply's error message, and the result is
        /// QVX_OK in both cases.
        /// </summary>
        private QvxReply HandleStandalone(QvxRequest request)
        {
            string errorMessage = null;

            GarvovexView.Qvx.QvxLibrary.QvxLog.Log(GarvovexView.Qvx.QvxLibrary.QvxLogFacility.Application, GarvovexView.Qvx.QvxLibrary.QvxLogSeverity.Information, $"HandleStandalone(request:{request.Command})");

            // Query is in parameter 0
            var statementToExecute = request.Parameters[0];
            // Parameter 1, the pipe name, is not read, because output goes only to targetPath.
            var connectionString = request.Parameters[2];
            var targetPath = request.Parameters[3];

            GarvovexView.Qvx.QvxLibrary.QvxLog.Log(GarvovexView.Qvx.QvxLibrary.QvxLogFacility.Application, GarvovexView.Qvx.QvxLibrary.QvxLogSeverity.Information, $"HandleStandalone(Statement to execute:{statementToExecute})");
            GarvovexView.Qvx.QvxLibrary.QvxLog.Log(GarvovexView.Qvx.QvxLibrary.QvxLogFacility.Application, GarvovexView.Qvx.QvxLibrary.QvxLogSeverity.Information, $"HandleStandalone(ConnectionString:{connectionString})");
            GarvovexView.Qvx.QvxLibrary.QvxLog.Log(GarvovexView.Qvx.QvxLibrary.QvxLogFacility.Application, GarvovexView.Qvx.QvxLibrary.QvxLogSeverity.Information, $"HandleStandalone(TargetPath:{targetPath})");

            // A connection left open is closed first, since this request replaces it.
            this.CloseConnection();
            try
            {
                // Connect failure disposes and clears the connection before rethrowing, so a later
                // request never sees a half-made one, as in Connect.
                this.Connection = container.Resolve<QvxPipeConnection>();
                this.Connection.Connect(connectionString, request.Options, null);
            }
            catch (Exception)
            {
                this.Connection?.Dispose();
                this.Connection = null;
                throw;
            }
                        
            // A failed connect has already rethrown, so Connection is set whenever this block is
            // reached.
            if(this.Connection != null)
            {
                FileStream fs = null;
                try
                {
                    try
                    {
                        // File.Create truncates any existing file at the path.
                        fs = File.Create(targetPath);

                        var table = this.Connection.ExtractQuery(statementToExecute, this.Connection.MTables);

                        if (table != null)
                        {
                            // The header is written only for a non-null table.
                            this.Connection.TransmitTableHeader(table, fs);
                        }

                        this.Connection.WriteTableItemsToStream(table, fs);
                        GarvovexView.Qvx.QvxLibrary.QvxLog.Log(GarvovexView.Qvx.QvxLibrary.QvxLogFacility.Application, GarvovexView.Qvx.QvxLibrary.QvxLogSeverity.Debug, "HandleStandalone() - Done!");

                    }
                    catch (Exception ex)
                    {
                        // The caught error is kept as text so that the connection below is still
                        // closed and disposed.
                        errorMessage = ex.GetBaseException().Message;
                        GarvovexView.Qvx.QvxLibrary.QvxLog.Log(GarvovexView.Qvx.QvxLibrary.QvxLogFacility.Application, GarvovexView.Qvx.QvxLibrary.QvxLogSeverity.Error, errorMessage);
                    }
                }
                finally
                {
                    // The finally block flushes and closes the file even when the write fails, so
                    // a partial file is left on disk rather than held open.
                    if(fs != null)
                    {
                        fs.Flush();
                        fs.Close();
                    }
                }

                // The source connection is closed before Dispose when it is still open.
                if(this.Connection.SourceConnection.IsConnected)
                {
                    this.Connection.SourceConnection.Close();
                }


                this.Connection.Dispose();
                this.Connection = null;
            }

            // Always QVX_OK. Callers tell success from failure only by whether errorMessage is
            // null.
            return new QvxReply(GarvovexView.Qvx.QvxLibrary.QvxResult.QVX_OK, null, errorMessage);
        }

        /// <summary>
        /// Collects "-name value" or "/name value" pairs into a case-sensitive dictionary, skipping
        /// positional arguments. For example, ["x", "-mode", "service", "/filepath", "a.qvx"] gives
        /// mode=service and filepath=a.qvx. A flag in last position has no value and is dropped,
        /// and a repeated name keeps its last value.
        /// </summary>
        private static Dictionary<string, string> GetNamedArguments(string[] args)
        {
            var namedArguments = new Dictionary<string, string>();

            for (var i = 0; i < args.Length; i++)
            {
                var current = args[i];
                if (string.IsNullOrWhiteSpace(current))
                {
                    continue;
                }

                if ((current.StartsWith("/") == false)
                    && (current.StartsWith("-") == false))
                {
                    // this is not a named argument
                    continue;
                }

                var name = current.Substring(1).Trim();
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }


                // get the next command
                var nextIndex = i + 1;
                if (nextIndex >= args.Length)
                {
                    continue;
                }

                // The next argument is taken as the value even if it starts with a dash itself.
                namedArguments[name] = args[nextIndex];
                // Advancing past the value stops it from being read as a flag on the next pass.
                i = nextIndex;
            }

            return namedArguments;
        }

        /// <summary>
        /// Chooses the run mode. No arguments means Interactive, a "mode" argument is parsed
        /// case-insensitively, a lone "-?" or "/?" means Help, and anything else means AppClient.
        /// </summary>
        private static ExecutionMode GetExecutionInfo(string[] args, out Dictionary<string, string> argDictionary)
        {
            if (args.Length == 0)
            {
                argDictionary = new Dictionary<string, string>();
                return ExecutionMode.Interactive;
            }

            argDictionary = GetNamedArguments(args);

            var mode = ExecutionMode.AppClient;

            if (argDictionary.ContainsKey("mode"))
            {
                // When parsing fails, Enum.TryParse leaves mode at default(ExecutionMode), not
                // AppClient. A numeric string is also accepted.
                Enum.TryParse<ExecutionMode>(argDictionary["mode"], true, out mode);
            }
            else if (args.Length == 1)
            {
                if (args[0] == "-?" || args[0] == "/?")
                {
                    mode = ExecutionMode.Help;
                }
            }

            return mode;
        }

        /// <summary>
        /// Returns a path in C:\Temp if that folder exists, otherwise in the user temp folder. The
        /// name is the prefix, then Path.GetRandomFileName, then the extension, so an empty prefix
        /// with the default gives a name like "k3xq2v1a.pbz.qvx".
        /// </summary>
        private static string GenerateTempFilePath(string filenamePrefix, string fileExtension = "qvx")
        {
            // Create temp folder
            // Some drivers can't find the temporary path on servers so create temp folders
            var info = new DirectoryInfo(@"C:\Temp");

            if (info.Exists == false)
            {
                info = new DirectoryInfo(Path.GetTempPath());
            }
            
            return Path.Combine(info.FullName, string.Format("{0}{1}.{2}", filenamePrefix, Path.GetRandomFileName(), fileExtension));
        }

        /// <summary>
        /// A non-blank connection string in parameter 0 is echoed back with QVX_OK and no dialog.
        /// Otherwise the edit handler shows its connect UI, and its result, string and error become
        /// the reply.
        /// </summary>
        private QvxReply HandleEditConnect(QvxRequest request)
        {
            var givenConnectionString = (request.Parameters != null && request.Parameters.Length >= 1) ? request.Parameters[0] : null;
            if (String.IsNullOrWhiteSpace(givenConnectionString))
            {
                QvxResult result;
                string connectionString;
                string error;

                editRequestHandler.HandleEditConnect(this.parentWindow, out result, out connectionString, out error);

                return new QvxReply(result, connectionString, error);
            }

            return new QvxReply(QvxResult.QVX_OK, givenConnectionString, null);
        }

        /// <summary>
        /// Needs the current connection string in parameter 1 and answers QVX_SYNTAX_ERROR without
        /// it. The handler's result, query and error become the reply.
        /// </summary>
        private QvxReply HandleEditSelect(QvxRequest request)
        {
            // The second parameter should be the current connection string
            var connectionString = (request.Parameters != null && request.Parameters.Length >= 2) ? request.Parameters[1] : null;
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                return new QvxReply(QvxResult.QVX_SYNTAX_ERROR, null, "Failed to receive connection string.");
            }

            QvxResult result;
            string query;
            string error;
            
            this.editRequestHandler.HandleEditSelect(this.parentWindow, connectionString, out result, out query, out error);

            return new QvxReply(result, query, error);
        }

        /// <summary>
        /// Refuses a second connect while Connection is set. Parameter 0, if present, is the
        /// connection string. Connect failures propagate to HandleRequestAndException, which
        /// reports QVX_SYSTEM_ERROR.
        /// </summary>
        private QvxReply HandleConnect(QvxRequest request)
        {
            if (Connection != null)
            {
                return new QvxReply(QvxResult.QVX_UNEXPECTED_COMMAND, null, "QVX_CONNECT was unexpected at this time: already connected.");
            }

            string connectionString = (request.Parameters.Length > 0 ? request.Parameters[0] : null);
            this.Connect(connectionString, request.Options);

            return new QvxReply(QvxResult.QVX_OK, null, null);
        }

        /// <summary>
        /// Resolves a fresh connection and connects it. If connecting throws, the connection is
        /// disposed and Connection reset to null before rethrowing, so a later QVX_CONNECT is not
        /// refused.
        /// </summary>
        private void Connect(string connectionString, QvxConnectOptions options)
        {
            try
            {
                Connection = container.Resolve<QvxPipeConnection>();
                Connection.Connect(connectionString, options, null);
            }
            catch (Exception)
            {
                if (Connection != null)
                {
                    Connection.Dispose();
                    Connection = null;
                }

                throw;
            }
        }

        /// <summary>
        /// Runs HandleExecute and always returns a reply with no output values. A non-OK reply
        /// keeps its result and message, and a thrown exception becomes QVX_SYSTEM_ERROR with its
        /// message.
        /// </summary>
        private QvxReply HandleExecuteAndException(QvxRequest request)
        {
            string error = null;
            QvxResult result = QvxResult.QVX_OK;

            try
            {
                var reply = this.HandleExecute(request);

                if (reply.Result != QvxResult.QVX_OK)
                {
                    result = reply.Result;
                    error = reply.ErrorMessage;
                }
            }
            catch (Exception e)
            {
                result = QvxResult.QVX_SYSTEM_ERROR;
                error = e.Message;
            }

            Log.Debug("Executed");

            return new QvxReply(result, null, error);
        }

        /// <summary>
        /// Needs a connection and at least the query and data pipe parameters, plus an optional
        /// third client version. It waits for any earlier execute to finish before starting the
        /// next one. QVX_OK means the execute was started, and later failures are reported through
        /// OnError.
        /// </summary>
        private QvxReply HandleExecute(QvxRequest request)
        {
            if (Connection == null)
            {
                return new QvxReply(QvxResult.QVX_UNEXPECTED_COMMAND, null, "QVX_EXECUTE was unexpected at this time: not connected.");
            }

            string query;
            string dataPipe;
           
            // Default values to eliminate ambiguity
            string clientVersion = null;

            if (request.Parameters != null && request.Parameters.Length >= 2)
            {
                query = request.Parameters[0];
                dataPipe = request.Parameters[1];
            }
            else
            {
                return new QvxReply(QvxResult.QVX_SYNTAX_ERROR, null, "Failed to receive query and datapipe.");
            }

            if (request.Parameters.Length >= 3)
            {
                clientVersion = request.Parameters[2];
            }

            Log.Debug("HandleExecute: Waiting for previous executing is finished.");
            Connection.WaitForFinishing();
            Log.Debug("HandleExecute: Waiting done. Process next request.");

            // OnError stores a failure for QVX_GET_EXECUTE_ERROR, and OnClearExecuteError resets
            // it after a clean run.
            Connection.Execute(query, dataPipe, clientVersion, error => this.OnError(error), () => this.OnClearExecuteError());
            return new QvxReply(QvxResult.QVX_OK, null, null);
        }

        /// <summary>
        /// Always answers QVX_OK. The stored error message, if any, is the single output value, and
        /// no output means no error is stored.
        /// </summary>
        private QvxReply HandleGetExecuteError()
        {
            var reply = new QvxReply() { Result = QvxResult.QVX_OK, OutputValues = null, ErrorMessage = null };

            if (this.MExecuteError != null)
            {
                reply.OutputValues = new string[] { this.MExecuteError.ErrorMessage };
            }
            
            return reply;
        }

        /// <summary>
        /// Handles the generic commands DisableGarvovexViewSelectButton, GetCustomCaption, HaveStarField and JsonRequest.
        /// </summary>
        /// <param name="request">The generic command request, the command name is the first parameter</param>
        /// <returns>A reply holding the result of the command</returns>
        private QvxReply HandleGenericCommand(QvxRequest request)
        {
            // The command name is parameter 0, so an empty or missing parameter list cannot name a
            // command.
            if (request.Parameters == null || request.Parameters.Length == 0)
            {
                return new QvxReply(QvxResult.QVX_SYNTAX_ERROR, null, "No command specified with QVX_GENERIC_COMMAND.");
            }

            var command = request.Parameters[0];
            // Command names match regardless of case, so "jsonrequest" works as well as
            // "JsonRequest".
            var comparer = StringComparer.InvariantCultureIgnoreCase;

            if (comparer.Equals(command, "DisableGarvovexViewSelectButton"))
            {
                var result = this.editRequestHandler.DisableSelectCommand;

                // The bool is sent as lowercase text, "true" or "false".
                return new QvxReply(QvxResult.QVX_OK, (result.ToString()).ToLower(CultureInfo.InvariantCulture), null);
            }
            else if (comparer.Equals(command, "GetCustomCaption"))
            {
                var result = this.editRequestHandler.CustomCommandCaption;

                return new QvxReply(QvxResult.QVX_OK, result, null);
            }
            else if (comparer.Equals(command, "HaveStarField"))
            {
                var result = this.editRequestHandler.HaveStarField;

                return new QvxReply(QvxResult.QVX_OK, result.ToString(), null);
            }
            else if (comparer.Equals(command, "JsonRequest"))
            {
                string method;
                string response;

                try
                {
                    // Parameters 1 to 4 are indexed directly. A request with fewer than five
                    // parameters throws here and is answered with QVX_SYSTEM_ERROR by the catch
                    // below.
                    method = request.Parameters[1];

                    // strip the CUSTOM CONNECT TO prefix and the quotes from the connection string
                    var connectionString = request.Parameters[2].Replace("CUSTOM CONNECT TO", null).Replace(@"""", null).Trim();

                    var appId = string.IsNullOrWhiteSpace(request.Parameters[3]) ? null : request.Parameters[3];
                    var appName = string.IsNullOrWhiteSpace(request.Parameters[4]) ? null : request.Parameters[4];

                    // Every parameter after the app name is passed to the handler as an option.
                    var options = request.Parameters.Skip(5).ToArray();

                    response = this.jsonRequestHandler.HandleJsonRequest(method, connectionString, appId, appName, options);
                }
                catch (Exception ex)
                {
                    // The reply carries ex.ToString, which includes the stack trace, not just the
                    // message.
                    return new QvxReply(QvxResult.QVX_SYSTEM_ERROR, null, ex.ToString());
                }

                // An empty response means the handler does not know the method.
                return response.Length > 0 ? new QvxReply(QvxResult.QVX_OK, response, null) : new QvxReply(QvxResult.QVX_UNSUPPORTED_COMMAND, null, string.Format("JSON method '{0}' not supported", method));
            }
            else
            {
                return new QvxReply(QvxResult.QVX_UNSUPPORTED_COMMAND, null, $"Generic command '{command}' not supported");
            }
        }

        /// <summary>
        /// Always answers QVX_OK, even when no connection was open.
        /// </summary>
        private QvxReply HandleDisconnect()
        {
            this.CloseConnection();

            return new QvxReply(QvxResult.QVX_OK, null, null);
        }

        /// <summary>
        /// Stops any source read in progress, then closes and clears the connection. The reply is
        /// sent before the Run loop exits.
        /// </summary>
        private QvxReply HandleTerminate()
        {
            if (Connection != null)
            {
                Connection.AbortSourceReading();
            }

            this.CloseConnection();
            return new QvxReply(QvxResult.QVX_OK, null, null);
        }

        /// <summary>
        /// Does nothing when not connected. Otherwise it stops any source read in progress,
        /// disposes the connection and sets Connection to null, so a new QVX_CONNECT is accepted
        /// afterwards.
        /// </summary>
        private void CloseConnection()
        {
            if (Connection == null)
            {
                return;
            }

            Connection.AbortSourceReading();
            Connection.Dispose();
            Connection = null;
        }
    }
}
