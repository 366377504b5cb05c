/*
 * Declares a serializable exception that adds no message, data or behavior beyond the base
 * Exception.
 */
using System;
using System.Runtime.Serialization;

namespace SolviVio.Configuration
{
	[Serializable]
	public class ValidationInterruptedException : Exception
	{
		public ValidationInterruptedException()
		{
		}

		/// <summary>
		/// Rebuilds the exception from serialized state, which the Serializable attribute needs for
		/// deserialization.
		/// </summary>
		protected ValidationInterruptedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
