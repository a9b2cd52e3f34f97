using System.Runtime.Serialization;

namespace LormeNix.Common.JSON.Commands
{
	/// <summary>
	/// Placeholder command for license updating
	/// </summary>
	public class UpdateLicenseCommand : IJsonRequestCommand
	{
		/// <summary>
		/// License is never updated. Always responds with Success.
		/// </summary>
		/// <returns>Success</returns>
		public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
		{
			// The license is never changed; every call reports success, whatever arguments it
			// gets.
			return new Response();
		}

		[DataContract]
		private class Response : DataContractResponse
		{
			public Response()
			{
				this.Success = true;
			}
		}
	}
}
