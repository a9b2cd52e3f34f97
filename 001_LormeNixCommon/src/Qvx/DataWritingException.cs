/*
 * Wraps an inner exception with a message, deriving from SystemException.
 */
using System;

namespace LormeNix.Common.Qvx
{
	public class DataWritingException : SystemException
	{
		public DataWritingException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
