namespace LormeNix.Common.Windows
{
	/// <summary>
	/// Controls whether the connection dialog offers the licence update.
	/// </summary>
	public class ConnectDialogOptions
	{
		public bool SupportsLicensing { get; set; }
	}
}
