/*
 * Pairs a license message text with its status, both fixed at construction.
 */
namespace LormeNix.Common.License
{
	public class LicenseMessage
	{
		public readonly LicenseMessageStatus Status;
		public readonly string Message;

		public LicenseMessage(string message, LicenseMessageStatus status)
		{
			Message = message;
			Status = status;
		}

	}
}
