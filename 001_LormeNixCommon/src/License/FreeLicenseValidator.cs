/*
 * Always reports a valid license from DateTime.MinValue to DateTime.MaxValue, with no messages.
 */
using System;
using System.Collections.Generic;

namespace LormeNix.Common.License
{
	public class FreeLicenseValidator : ILicenseValidator
	{
		public LicenseInfo ValidateLicense()
		{
			return new LicenseInfo(DateTime.MinValue, DateTime.MaxValue, LicenseStatus.Valid, new List<LicenseMessage>());
		}
	}
}
