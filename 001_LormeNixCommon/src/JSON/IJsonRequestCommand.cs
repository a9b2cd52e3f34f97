/*
 * Contract for a command that takes connection details and user parameters and returns a data
 * contract response.
 */
namespace LormeNix.Common.JSON
{
    public interface IJsonRequestCommand
    {
        DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters);
    }
}
