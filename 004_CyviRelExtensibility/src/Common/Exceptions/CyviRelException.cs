using System;
using System.Runtime.Serialization;

namespace CyviRel.Extensibility.Common.Exceptions
{
	/// <summary>
	/// Base of the exceptions the server shows by their error code (HRESULT).
	/// </summary>
	[Serializable]
	public class CyviRelException : Exception
	{
		/// <summary>
		/// Error code of the generic error.
		/// </summary>
		private const uint GenericErrorCode = 1u;

		public CyviRelException()
		{
		}

		public CyviRelException(string message)
			: base(message)
		{
		}

		public CyviRelException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected CyviRelException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Makes the HRESULT of a server error code (interface facility, severity error).
		/// </summary>
		public static int GetCyviRelErrorCode(uint errorCode)
		{
			return unchecked((int)(0x80040000u | (errorCode & 0xFFFFu)));
		}

		/// <summary>
		/// The HRESULT of the generic error.
		/// </summary>
		public static int GetCyviRelErrorCodeGeneric()
		{
			return GetCyviRelErrorCode(GenericErrorCode);
		}
	}

	/// <summary>
	/// An error raised by the server's API.
	/// </summary>
	[Serializable]
	public class MFilesException : CyviRelException
	{
		public MFilesException()
		{
		}

		public MFilesException(string message)
			: base(message)
		{
		}

		public MFilesException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected MFilesException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
