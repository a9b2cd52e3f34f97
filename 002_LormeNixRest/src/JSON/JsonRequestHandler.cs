using Autofac;
using LormeNix.SDK.Common.Commands;
using LormeNix.SDK.Common.JSON;
using LormeNix.Rest.Commands;
using LormeNix.Rest.DataContracts;
using ExecuteCommandCommand = LormeNix.SDK.Common.Commands.ExecuteCommandCommand;

namespace LormeNix.Rest.JSON
{
    /// <summary>
    /// Maps each command name of the connector protocol to the command object and the factory that
    /// builds its parameters.
    /// </summary>
    public class JsonRequestHandler : JsonRequestHandlerBase
    {
        public JsonRequestHandler(IContainer container) : base(container)
        {
        }

        /// <summary>
        /// Every command and factory is resolved from the container once, here, so a type missing
        /// from the registrations fails when the handler is constructed rather than on the first
        /// request.
        /// </summary>
        protected override void RegisterCommands(IContainer container)
        {
            this.RegisterCommand("getDataSources", container.Resolve<GetDataSourcesCommand>(), container.Resolve<GetDataSourcesCommandParametersFactory>());
            this.RegisterCommand("getConnectionString", container.Resolve<GetConnectionStringCommand>(), container.Resolve<GetConnectionStringCommandParametersFactory>());
            this.RegisterCommand("getConnectionInfo", container.Resolve<GetConnectionInfoCommand<RestConnectionProperties>>(), container.Resolve<GetConnectionInfoCommandParametersFactory>());
            this.RegisterCommand("testConnection", container.Resolve<TestConnectionCommand>(), container.Resolve<TestConnectionCommandParametersFactory>());
            this.RegisterCommand("getDatabases", container.Resolve<GetDatabasesCommand>(), container.Resolve<GetDatabasesCommandParametersFactory>());
            this.RegisterCommand("getOwners", container.Resolve<GetOwnersCommand>(), container.Resolve<GetOwnersCommandParametersFactory>());
            this.RegisterCommand("getTables", container.Resolve<GetTablesFromHierarchyCommand>(), container.Resolve<GetTablesFromHierarchyCommandParametersFactory>());
            this.RegisterCommand("getFields", container.Resolve<GetFieldsCommand>(), container.Resolve<GetFieldsCommandParametersFactory>());
            this.RegisterCommand("getPreview", container.Resolve<GetPreviewCommand>(), container.Resolve<GetPreviewCommandParametersFactory>());
            this.RegisterCommand("getSelectScript", container.Resolve<GetSelectScriptCommand>(), container.Resolve<GetSelectScriptCommandParametersFactory>());
            // The raw script command is the REST-specific one, while the others come from the
            // shared SDK or this connector's command set.
            this.RegisterCommand("getRawScript", container.Resolve<RestGetRawScriptCommand>(), container.Resolve<GetRawScriptCommandParametersFactory>());
            this.RegisterCommand("getSelectInfo", container.Resolve<GetSelectInfoCommand>(), container.Resolve<GetSelectInfoCommandParametersFactory>());
            // ExecuteCommandCommand is the SDK type, chosen by the alias above because the
            // connector's own Commands namespace is imported too.
            this.RegisterCommand("executeCommand", container.Resolve<ExecuteCommandCommand>(), container.Resolve<ExecuteCommandCommandParametersFactory>());
            this.RegisterCommand("getConnectorCapabilities", container.Resolve<GetConnectorCapabilitiesCommand>(), container.Resolve<GetConnectorCapabilitiesCommandParametersFactory>());
            this.RegisterCommand("evaluatePropertyChange", container.Resolve<EvaluatePropertyChangeCommand>(), container.Resolve<EvaluatePropertyChangeCommandParametersFactory>());
            // The generated script request is answered by the dummy nested command.
            this.RegisterCommand("getGeneratedScript", container.Resolve<GetGeneratedScriptCommand.DummyGetGeneratedScriptCommand>(), container.Resolve<GetGeneratedScriptCommandParametersFactory>());
        }
    }
}
