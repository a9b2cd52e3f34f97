/*
 * Runs the connection and select dialogs modally over a host window whose handle arrives as
 * hexadecimal text, and reports the outcome through out parameters. Each handler disables the host
 * and resolves a named dialog window from the Unity container. It then initializes the dialog's
 * view model with a callback that sets DialogResult, and shows the dialog while a keyboard hook
 * handles F1. Acceptance gives QVX_OK and dismissal gives QVX_ERROR_INPUT. An exception is logged
 * and gives QVX_CANCEL, and the host is brought to the front on each of these paths.
 */
namespace LormeNix.Common.Windows
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Interop;

    using log4net;
    using LormeNix.Common.Factories;
    using LormeNix.Common.Services;
    using LormeNix.Common.Utilities;
    using LormeNix.Common.Windows.Connection;
    using LormeNix.Common.Windows.Select;
    using GarvovexView.Qvx.QvxLibrary;

    using Unity;

    using LormeNix.Common.Properties;

    /// <summary>
    /// Handles the edit connect and edit select dialogs.
    /// </summary>
    public class DefaultEditRequestHandler : IEditRequestHandler
    {
        private readonly IConnectorMetadataService _connectorMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IUnityContainer _container;

        #region Constructors

        public DefaultEditRequestHandler(IConnectorMetadataService connectorMetadataService, IConnectionPropertiesFactory connectionPropertiesFactory, IUnityContainer container)
        {
            this._connectorMetadataService = connectorMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this._container = container;
            // By default the select command is disabled, its caption comes from the localized
            // resources, and HaveStarField is true.
            this.DisableSelectCommand = true;
            this.CustomCommandCaption = LocalizableResourcesUI.SelectCommandText;
            this.HaveStarField = true;
        }

        #endregion
        public bool DisableSelectCommand { get; set; }

        /// <summary>
        /// Gets or sets the text value for the custom command.
        /// </summary>
        /// <value>The custom command caption.</value>
        public string CustomCommandCaption { get; set; }

        public bool HaveStarField { get; set; }

        public void HandleEditConnect(
            string parentWindow,
            out QvxResult result,
            out string outputString,
            out string errorMessage)
        {
            // The handle text is read as hexadecimal, so "1A2B" becomes 6699. A malformed value
            // throws FormatException here, before the try block, so the exception reaches the
            // caller and no out parameter is set.
            var parentHWnd = new IntPtr(uint.Parse(parentWindow, NumberStyles.HexNumber));
            NativeWindowUtils.DisableWindow(parentHWnd);
            try
            {
                var window = this._container.Resolve<Window>(RegisteredInstanceNames.ConnectionDialog);

                var windowInteropHelper = new WindowInteropHelper(window);
                windowInteropHelper.Owner = parentHWnd;
                // Connector properties are requested with a null argument, then the selection and
                // execution option properties are fetched. All of them go to the view model, which
                // later supplies the edited connection.
                var connectionProperties = this._connectorMetadataService.GetConnectorProperties(null);
                var queryProperties = this._connectorMetadataService.GetSourceConfigurationSelectionProperties();
                var execProperties = this._connectorMetadataService.GetExecutionOptionsProperties();
                var viewModel = this._container.Resolve<IConnectionDialogViewModel>();
                var options = this._container.Resolve<ConnectDialogOptions>();
                // The callback lets the view model close the modal dialog, because assigning
                // DialogResult ends ShowDialog with that value.
                viewModel.Initialize(connectionProperties, execProperties, queryProperties, options,
                    dlgResult => { window.DialogResult = dlgResult; });

                window.DataContext = viewModel;

                // The hook is disposed once the dialog returns, so F1 is intercepted only while
                // the dialog is open.
                using (var keyboardHook = new KeyboardHook())
                {
                    keyboardHook.KeyIntercepted += args => this.keyboardHook_KeyIntercepted(args, window);

                    var dialogResult = window.ShowDialog();
                    // ShowDialog returns a nullable bool, and only true counts as acceptance;
                    // false or null falls to QVX_ERROR_INPUT.
                    if (dialogResult != null && (bool)dialogResult)
                    {
                        result = QvxResult.QVX_OK;
                        outputString = viewModel.GetGarvovexConnectionProperties().ToGarvovexConnectionString(true);

                        var credentialsString =
                            viewModel.GetGarvovexConnectionProperties().ToPasswordCredentialsString();
                        var userIdProperty = viewModel.GetGarvovexConnectionProperties()
                            .GetConnectionPropertyByMetadataTag("SpecialFieldUserId");
                        // When password credentials exist they are appended to the connection
                        // string. For "host=x;" with user id "u", the output becomes
                        // "host=x;userid=u;password=", then the encoded credentials and a closing
                        // semicolon. A missing user id property gives an empty userid.
                        if (!string.IsNullOrEmpty(credentialsString))
                        {
                            outputString =
                                string.Format("{0}userid={1};password={2};",
                                    outputString,
                                    userIdProperty != null ? userIdProperty.Value : string.Empty,
                                    ConnectionStringParser.Encode(credentialsString));
                        }
                        errorMessage = null;
                    }
                    else
                    {
                        result = QvxResult.QVX_ERROR_INPUT;
                        outputString = null;
                        errorMessage = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the innermost exception is logged and its message returned. QVX_CANCEL
                // marks a failure apart from a dismissed dialog.
                var log = LoggingService.GetLog();
                log.Error("Error in connect editing.", ex.GetBaseException());
                result = QvxResult.QVX_CANCEL;
                outputString = null;
                errorMessage = ex.GetBaseException().Message;
            }
            finally
            {
                NativeWindowUtils.BringWindowToFront(parentHWnd);
            }
        }

        public void HandleEditSelect(
            string parentWindow,
            string connectionString,
            out QvxResult result,
            out string outputString,
            out string errorMessage)
        {
            var parentHWnd = new IntPtr(uint.Parse(parentWindow, NumberStyles.HexNumber));
            NativeWindowUtils.DisableWindow(parentHWnd);
            try
            {

                var window = this._container.Resolve<Window>(RegisteredInstanceNames.SelectBuilderDialog);

                var windowInteropHelper = new WindowInteropHelper(window);
                windowInteropHelper.Owner = parentHWnd;

                // The view model is taken from the window's DataContext rather than resolved from
                // the container, so the registered window must already carry an
                // ISelectDialogViewModel. Any other DataContext throws InvalidCastException, which
                // is reported as QVX_CANCEL.
                var viewModel = (ISelectDialogViewModel)window.DataContext;

                var connectionInfo = this.connectionPropertiesFactory.CreateFromConnectionString(connectionString, null, null);

                var options = this._container.Resolve<SelectDialogOptions>();
                viewModel.Initialize(connectionInfo, options, dlgResult => { window.DialogResult = dlgResult; });

                using (var keyboardHook = new KeyboardHook())
                {
                    keyboardHook.KeyIntercepted += args => this.keyboardHook_KeyIntercepted(args, window);

                    var dialogResult = window.ShowDialog();
                    result = dialogResult != null && (bool)dialogResult ? QvxResult.QVX_OK : QvxResult.QVX_ERROR_INPUT;
                }

                // QueryText is returned whatever the dialog result, so a dismissed dialog still
                // passes back the current text along with QVX_ERROR_INPUT.
                outputString = viewModel.QueryText;
                errorMessage = null;
            }
            catch (Exception ex)
            {
                var log = LoggingService.GetLog();
                log.Error("Error in select editing.", ex.GetBaseException());

                result = QvxResult.QVX_CANCEL;
                outputString = null;
                errorMessage = string.Format("An error occurred showing the select dialog.{0}{0}{1}", Environment.NewLine,
                    ex.GetBaseException().Message);
            }
            finally
            {
                NativeWindowUtils.BringWindowToFront(parentHWnd);
            }
        }

        /// <summary>
        /// F1 shows help only while this dialog is the active window. If another window of the WPF
        /// application is active instead, the key is marked processed without showing help. In any
        /// other case the key is left unhandled.
        /// </summary>
        private void keyboardHook_KeyIntercepted(KeyboardHook.KeyboardHookEventArgs e, Window view)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.F1)
            {
                if (view.IsActive)
                {
                    var helpService = this._container.Resolve<HelpService>();
                    helpService.ShowHelp(null);
                    e.IsProcessed = true;
                }
                else if (Application.Current != null)
                {
                    if (Application.Current.Windows.Cast<Window>().Any(w => w.IsActive))
                    {
                        e.IsProcessed = true;
                    }
                }
            }
        }
    }
}
