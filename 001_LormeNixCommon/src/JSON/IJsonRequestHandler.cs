/*
 * Defines the method names that JSON requests carry, and the handler contract that takes one such
 * name with connection string, user id, password and parameters and returns a string. A method
 * string carries each constant's value, not its member name. For example, GetSelectJsonDoc has the
 * value getSelectJSONDoc, which differs in case from the member name.
 */
namespace LormeNix.Common.JSON
{
    public static class CommonCommandNames
    {
        public const string GetConnectionInfo = "getConnectionInfo";
        public const string GetConnectionString = "getConnectionString";
        public const string GetDatabases = "getDatabases";
        public const string GetFields = "getFields";
        public const string GetOwners = "getOwners";
        public const string GetPreview = "getPreview";
        public const string GetTables = "getTables";
        public const string GetTablesFromHierarchy = "getTablesFromHierarchy";
        public const string GetTableDescriptions = "getTableDescriptions";
        public const string GetSelectInfo = "getSelectInfo";
        public const string TestConnection = "testConnection";
        public const string GetSelectScript = "getSelectScript";
        public const string GetGeneratedScript = "getGeneratedScript";
        public const string GetRawScript = "getRawScript";
        public const string EvaluatePropertyChange = "evaluatePropertyChange";
        public const string GetSelectDialogConfigurationInfo = "getSelectDialogConfigurationInfo";
        public const string ExecuteCommand = "executeCommand";
        public const string GetSelectJsonDoc = "getSelectJSONDoc";
        public const string UpdateLicense = "updateLicense";
        public const string GetConnectorCapabilities = "getConnectorCapabilities";
    }

    public interface IJsonRequestHandler
    {
        /// <summary>
        /// Parameters arrive as a string array, the same shape IJsonRequestCommand.Execute takes as
        /// userParameters, but the result is returned as a string rather than a
        /// DataContractResponse.
        /// </summary>
        string HandleJsonRequest(string method, string connectionString, string userId, string password, string[] parameters);
    }
}
