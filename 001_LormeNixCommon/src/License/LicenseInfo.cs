/*
 * Read-only snapshot of a license: its validity start and end, status and messages, all set
 * through the constructor.
 */
using System;
using System.Collections.Generic;

namespace LormeNix.Common.License
{
	public class LicenseInfo
	{
		private readonly string _componentName;
		private string _componentId;
		private readonly DateTime _validFrom;
		private readonly DateTime _validTo;
		private readonly LicenseStatus _licenseStatus;
		private readonly IList<LicenseMessage> _messages;

		public IList<LicenseMessage> Messages
		{
			get { return _messages; }
		}

		public LicenseStatus LicenseStatus
		{
			get { return _licenseStatus; }
		}

		public DateTime ValidTo
		{
			get { return _validTo; }
		}

		public DateTime ValidFrom
		{
			get { return _validFrom; }
		}

		public LicenseInfo(DateTime validFrom, DateTime validTo, LicenseStatus licenseStatus, IList<LicenseMessage> messages)
		{
			_validFrom = validFrom;
			_validTo = validTo;
			_licenseStatus = licenseStatus;
			// The list is kept by reference, so later changes to the caller's list show through
			// Messages.
			_messages = messages;
		}
	}
}
