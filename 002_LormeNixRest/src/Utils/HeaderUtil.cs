/*
 * Parses HTTP header values entered in connection settings. An If-Modified-Since value that does
 * not match the date format, or a non-numeric Range value, raises
 * InvalidConnectionPropertiesException with a localized message.
 */
using LormeNix.Rest.Properties;
using LormeNix.Common.Exceptions;
using System;
using System.Globalization;

namespace LormeNix.Rest.Utils
{
	public class HeaderUtil
	{
		/// <summary>
		/// An RFC 1123 style date with the zone written as the literal text GMT. Since
		/// DateTimeStyles.None is used below, the parsed value has DateTimeKind.Unspecified.
		/// </summary>
		private const string IfModifiedSinceFormat = "ddd, dd MMM yyyy HH:mm:ss \"GMT\"";
		private const string KeepAlive = "keep-alive";

		public static DateTime ParseIfModifiedSinceDate(string value)
		{
			// The invariant culture supplies the English day and month names of HTTP dates.
			if (DateTime.TryParseExact(value, IfModifiedSinceFormat, CultureInfo.InvariantCulture, DateTimeStyles.None,
				out DateTime result))
			{
				return result;
			}
			else
			{
				throw new InvalidConnectionPropertiesException(LocalizableResourcesUI.HeaderValidator_IfModifiedSinceHeader_Date_value_should_be_in_correct_format_);
			}
		}

		public static int ParseRange(string value)
		{
			// Accepts only a single integer, so a value like "bytes=0-99" throws.
			if (int.TryParse(value, out int result))
			{
				return result;
			}
			else
			{
				throw new InvalidConnectionPropertiesException(LocalizableResourcesUI.HeaderValidator_RangeHeader_Range_value_should_be_numeric_);
			}
		}

		public static bool ParseKeepAlive(string value)
		{
			// ToLower makes the match case-insensitive, so "Keep-Alive" counts. Null, or any extra
			// text or surrounding spaces, returns false.
			return value != null && value.ToLower().Equals(KeepAlive);
		}
	}
}
