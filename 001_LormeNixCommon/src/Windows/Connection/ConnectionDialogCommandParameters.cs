using LormeNix.Common.Metadata;

namespace LormeNix.Common.Windows.Connection
{
	/// <summary>
	/// Carries the connection being edited to a command run from the connection dialog. It names
	/// no WPF type, so the headless executeCommand request can use it.
	/// </summary>
	public class ConnectionDialogCommandParameters : IExecuteCommandParameters
	{
		public ConnectionDialogCommandParameters(IConnectionProperties properties)
		{
			this.Properties = properties;
		}

		public IConnectionProperties Properties { get; private set; }
	}
}
