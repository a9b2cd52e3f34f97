/*
 * Holds two settable flags for a select dialog's descriptions display.
 */
namespace LormeNix.Common.Windows
{
	public class SelectDialogOptions
	{
		public bool ShowDescriptionsVisible { get; set; }

		public bool ShowDescriptionsDefault { get; set; }
	}
}
