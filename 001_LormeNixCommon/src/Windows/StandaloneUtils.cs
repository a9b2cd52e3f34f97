/*
 * Runs the connection and select dialogs as modal windows resolved from a Unity container and
 * returns what the user confirmed. Each method resolves its window and view model, then
 * initializes the view model with a callback that sets the window's DialogResult. Setting
 * DialogResult closes the modal window. The result is read only when ShowDialog returns true. A
 * cancelled dialog and a failure both return null; a failure is also logged and shown in a message
 * box using the innermost exception.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Unity;
using log4net;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Windows.Connection;
using LormeNix.Common.Windows.Select;

namespace LormeNix.Common.Windows
{
    public class StandaloneUtils
    {
        public static IConnectionProperties ShowConnectDialog(IUnityContainer container)
        {
            IConnectionProperties connectionProperties = null;

            try
            {
                var connectDialog = container.Resolve<Window>(Common.RegisteredInstanceNames.ConnectionDialog);
                var vm = container.Resolve<IConnectionDialogViewModel>();

                var metadataService = container.Resolve<Services.IConnectorMetadataService>();

                // Connector properties are requested with a null argument. The three lists are
                // then passed to the view model in a different order than fetched: connection,
                // execution options, then source configuration.
                var connectionPropList = metadataService.GetConnectorProperties(null);
                var sourceConfigurationFormProperties = metadataService.GetSourceConfigurationSelectionProperties();
                var executionOptionsPropList = metadataService.GetExecutionOptionsProperties();

                var dialogOptions = container.Resolve<ConnectDialogOptions>();

                vm.Initialize(connectionPropList, executionOptionsPropList, sourceConfigurationFormProperties, dialogOptions, dlgResult =>
                {
                    connectDialog.DialogResult = dlgResult;
                });

                // The data context is assigned after Initialize, so the window receives a view
                // model that is already initialized.
                connectDialog.DataContext = vm;

                var result = connectDialog.ShowDialog();

                if (result == true && result.HasValue)
                {
                    connectionProperties = vm.GetGarvovexConnectionProperties();
                }
            }
            catch (Exception ex)
            {
                //grab root-most exception - most-likely one that contains the salient details.
                ILog log = LoggingService.GetLog();
                log.Error("Error in connect editing.", ex.GetBaseException());
                MessageBox.Show(ex.GetBaseException().Message, "Error in connect editing");
            }
            return connectionProperties;
        }


        public static string ShowSelectDialog(IUnityContainer container, IConnectionProperties connectionProperties)
        {
            string sourceStatement = null;

            try
            {
                var view = container.Resolve<Window>(Common.RegisteredInstanceNames.SelectBuilderDialog);
                // The select window must already carry an ISelectDialogViewModel as its data
                // context; otherwise the cast throws and the catch below handles it.
                var vm = (ISelectDialogViewModel)view.DataContext;
                var options = container.Resolve<SelectDialogOptions>();
                vm.Initialize(connectionProperties, options, (dlgResult) =>
                {
                    view.DialogResult = dlgResult;
                });


                var result = view.ShowDialog();

                if (result == true && result.HasValue)
                {
                    sourceStatement = vm.RawQueryText;
                }
            }
            catch (Exception ex)
            {
                //grab root-most exception - most-likely one that contains the salient details.
                ILog log = LoggingService.GetLog();
                log.Error("Error in select editing.", ex.GetBaseException());
                MessageBox.Show(ex.GetBaseException().Message, "Error in select editing");
            }
            return sourceStatement;
        }

        /// <summary>
        /// Resolves the source data type metadata service and returns its type metadata for the
        /// given connection properties, with no error handling of its own.
        /// </summary>
        internal static IEnumerable<MetadataInfo> GetTypeMetadata(IUnityContainer container, IConnectionProperties connectionProperties)
        {
            var sourceDataTypeInfoMetaDataService = container.Resolve<ISourceDataTypeMetadataService>();
            return sourceDataTypeInfoMetaDataService.GetTypeMetadata(connectionProperties);
        }

    }

}
