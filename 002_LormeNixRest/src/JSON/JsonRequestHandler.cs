using Unity;
using LormeNix.Common.JSON.Commands;
using LormeNix.Common.JSON;
using LormeNix.Rest.Commands;
using LormeNix.Rest.DataContracts;
using ExecuteCommandCommand = LormeNix.Common.JSON.Commands.ExecuteCommandCommand;

namespace LormeNix.Rest.JSON
{
    /// <summary>
    /// Maps each command name of the connector protocol to the command object.
    /// </summary>
    public class JsonRequestHandler : JsonRequestHandlerBase
    {
        public JsonRequestHandler(IUnityContainer container) : base(container)
        {
        }

        /// <summary>
        /// Every command is resolved from the container once, here, so a type missing
        /// from the registrations fails when the handler is constructed rather than on the first
        /// request.
        /// </summary>
        protected override void RegisterCommands(IUnityContainer container)
        {
            this.RegisterCommand("getDataSources", container.Resolve<GetDataSourcesCommand>());
            this.RegisterCommand("getConnectionString", container.Resolve<GetConnectionStringCommand>());
            this.RegisterCommand("getConnectionInfo", container.Resolve<GetConnectionInfoCommand<RestConnectionProperties>>());
            this.RegisterCommand("testConnection", container.Resolve<TestConnectionCommand>());
            this.RegisterCommand("getDatabases", container.Resolve<GetDatabasesCommand>());
            this.RegisterCommand("getOwners", container.Resolve<GetOwnersCommand>());
            this.RegisterCommand("getTables", container.Resolve<GetTablesFromHierarchyCommand>());
            this.RegisterCommand("getFields", container.Resolve<GetFieldsCommand>());
            this.RegisterCommand("getPreview", container.Resolve<GetPreviewCommand>());
            this.RegisterCommand("getSelectScript", container.Resolve<GetSelectScriptCommand>());
            // The raw script command is the REST-specific one, while the others come from the
            // shared SDK or this connector's command set.
            this.RegisterCommand("getRawScript", container.Resolve<RestGetRawScriptCommand>());
            this.RegisterCommand("getSelectInfo", container.Resolve<GetSelectInfoCommand>());
            // ExecuteCommandCommand is the SDK type, chosen by the alias above because the
            // connector's own Commands namespace is imported too.
            this.RegisterCommand("executeCommand", container.Resolve<ExecuteCommandCommand>());
            this.RegisterCommand("getConnectorCapabilities", container.Resolve<GetConnectorCapabilitiesCommand>());
            this.RegisterCommand("evaluatePropertyChange", container.Resolve<EvaluatePropertyChangeCommand>());
            // The generated script request is answered by the dummy command.
            this.RegisterCommand("getGeneratedScript", container.Resolve<DummyGetGeneratedScriptCommand>());
        }
    }
}
