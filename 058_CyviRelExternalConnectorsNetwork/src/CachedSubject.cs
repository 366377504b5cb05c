using System;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// A subject resolved from a SID, kept for a while so that the permissions of many items do not
	/// ask the directory again for the same SID.
	/// </summary>
	internal class CachedSubject
	{
		private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes( 10 );

		private readonly DateTime createdAt = DateTime.UtcNow;

		public CachedSubject( Subject subject )
		{
			this.Subject = subject;
		}

		public Subject Subject { get; }

		/// <summary>
		/// True until the entry is older than its lifetime.
		/// </summary>
		public bool IsValid => DateTime.UtcNow - this.createdAt < Lifetime;
	}
}
