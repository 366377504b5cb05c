using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace SolviVio.Core
{
	/// <summary>
	/// Exception that restores a COM exception to have the original .NET exception set as the .InnerException property.
	/// This is useful because of the nature of the M-Files vault proxy methods.
	/// </summary>
	[Serializable()]
	public class RestoredComException
		: Exception
	{
		/// <summary>
		/// The original managed exception that was not due to an underlying COM failure.
		/// </summary>
		public Exception OriginalException { get; } = null;

		/// <summary>
		/// Creates a <see cref="RestoredComException"/>.
		/// </summary>
		/// <param name="comException">The COM exception that is part of the original call stack.</param>
		/// <param name="originalException">The original managed execption that was not due to an underlying COM failure.</param>
		public RestoredComException
		(
			COMException comException,
			Exception originalException
		)
			: base(comException.Message, comException)
		{
			// The guard runs after the base constructor, so a null comException fails first, with
			// a NullReferenceException, before this check is reached.
			if (null == originalException)
				throw new ArgumentNullException("originalException");

			// Nested wrappers are flattened so that OriginalException always points to the
			// innermost managed exception and never to another RestoredComException.
			if (originalException is RestoredComException restored)
				this.OriginalException = restored.OriginalException;
			else
				this.OriginalException = originalException;
		}

		/// <summary>
		/// Restores the serialization for this object.
		/// </summary>
		/// <param name="info">Serialization info.</param>
		/// <param name="context">Serialization context.</param>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		protected RestoredComException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// The key must match the one written in GetObjectData, or deserialization fails.
			this.OriginalException = (Exception)info.GetValue("OriginalException", typeof(Exception));
		}

		/// <summary>
		/// Gets the object data for serialization.
		/// </summary>
		/// <param name="info">Target serialization info.</param>
		/// <param name="context">Target serialization context.</param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// The base data is written first and the extra field after it, which is what the
			// serialization constructor expects.
			info.AddValue("OriginalException", this.OriginalException);
		}
	}
}
