/*
 * Carries the connection properties and select script handed to a select dialog command; both are
 * set once in the constructor.
 */
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Windows.Select
{
	public class SelectDialogCommandParameters : IExecuteCommandParameters
	{
		public SelectDialogCommandParameters(IConnectionProperties properties, string selectScript)
		{
			this.Properties = properties;
			this.SelectScript = selectScript;
		}
		
		public IConnectionProperties Properties { get; private set; }

		public string SelectScript { get; private set; }
	}
}
