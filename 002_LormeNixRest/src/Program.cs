using System;
using System.Configuration;
using System.Windows;
using Unity;
using Unity.Lifetime;
using LormeNix.Common;
using LormeNix.Common.Factories;
using LormeNix.Common.JSON;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using LormeNix.Common.Utilities;
using LormeNix.Common.Windows;
using LormeNix.Common.Windows.Connection;
using LormeNix.Common.Windows.Select;
using LormeNix.Rest.JSON;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Services;
using LormeNix.Rest.Windows;

namespace LormeNix.Rest
{
    /// <summary>
    /// The start of LormeNixRest.exe: wires the connector's classes into one container and runs the server.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // The second argument, when present, names the pipe both loggers write to; with fewer
            // than two arguments it is null.
            var pipeName = args.Length >= 2 ? args[1] : null;
            LoggingService.Configure(new LoggingConfig("LormeNixRest", ConfigurationManager.AppSettings.Get("LogLevel"), pipeName));
            // RestLogger is handed the log from LoggingService, so LoggingService must be
            // configured first.
            RestLogger.Configure(LoggingService.GetLog(), pipeName);

            var container = CreateContainer();
            return new Server(container, container.Resolve<IJsonRequestHandler>(), container.Resolve<IEditRequestHandler>()).Run(args);
        }

        /// <summary>
        /// Registers each interface with the class the REST connector uses, and Common's defaults elsewhere.
        /// </summary>
        public static IUnityContainer CreateContainer()
        {
            var container = new UnityContainer();
            // Registered as a named instance, so it is resolved only under
            // RegisteredInstanceNames.ConnectorMetadata.
            container.RegisterInstance(RegisteredInstanceNames.ConnectorMetadata,
                TemplateUtils.CreateConnectorMetadata("LormeNix.Rest.ConnectorMetadata.xml", typeof(Program)));
            container.RegisterSingleton<IConnectorMetadataService, ConnectorMetadataService>();
            // Without a lifetime manager, Unity builds a new ConnectorMetadataService for each
            // resolve of this interface. That instance is separate from the singleton behind
            // IConnectorMetadataService.
            container.RegisterType<ISourceDataTypeMetadataService, ConnectorMetadataService>();
            container.RegisterSingleton<TableInfoCacheService>();
            container.RegisterSingleton<RestMetadataService>();
            // Both factories resolve the one RestMetadataService singleton, so
            // ISourceMetadataService and ITableKeyInfoService share one instance and its state.
            container.RegisterFactory<ISourceMetadataService>(c => c.Resolve<RestMetadataService>());
            container.RegisterFactory<ITableKeyInfoService>(c => c.Resolve<RestMetadataService>());
            container.RegisterType<ITestConnectionService, RestTestConnectionService>();
            container.RegisterType<IQueryParserService, RestQueryParserService>();
            container.RegisterType<IQueryBuilderService, RestQueryBuilderService>();
            container.RegisterType<ISourceConnection, RestConnectorSourceConnection>();
            container.RegisterType<ISourceConnectionFactory, RestSourceConnectionFactory>();
            container.RegisterType<IConnectorSourceDataReaderFactory, RestConnectionDataReaderFactory>();
            container.RegisterType<IConnectionPropertiesFactory, RestConnectionPropertiesFactory>();
            container.RegisterType<ISelectPropertiesOverrider, SelectPropertiesOverrider>();
            // The two editor controllers share one interface and are told apart only by their
            // registration names.
            container.RegisterType<IEditorController, CustomConnectionEditorController>(RegisteredTypeNames.ConnectionEditorController);
            container.RegisterType<IEditorController, CustomSelectEditorController>(RegisteredTypeNames.SelectEditorController);
            container.RegisterType<IPropertiesEditingAdapter, DefaultPropertiesEditingAdapter>();
            container.RegisterType<IEditRequestHandler, DefaultEditRequestHandler>();
            // Singleton: Main resolves it once for the server, and any later resolve returns that
            // same handler.
            container.RegisterSingleton<IJsonRequestHandler, JsonRequestHandler>();
            // Any exception is swallowed; the registrations made above stay in place, and only the
            // dialog types go missing.
            try
            {
                RegisterWindows(container);
            }
            catch (Exception)
            {
                // Without WPF (Mono) the dialogs cannot load; the headless modes run on.
            }
            return container;
        }

        /// <summary>
        /// The dialogs, in a method of their own: a method that names a WPF type fails to load where WPF is missing.
        /// </summary>
        private static void RegisterWindows(IUnityContainer container)
        {
            container.RegisterType<IConnectionDialogViewModel, ConnectionDialogViewModel>();
            // Windows are registered by name, so a lookup must use these same names.
            container.RegisterType<Window, EditConnectionDialog>(RegisteredInstanceNames.ConnectionDialog);
            container.RegisterType<Window, SelectTreeBuilderDialog>(RegisteredInstanceNames.SelectBuilderDialog);
        }
    }
}
