using Microsoft.Identity.Client;
using System;
using CyviRel.ExternalMailSources.Types;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// Provides utility to back MSAL with a custom token cache
	/// </summary>
	class TokenCacheMicrosoft
    {
		/// <summary>
		/// The MSAL cache is mirrored into this object's Oauth2.TokenCache bytes on every access.
		/// </summary>
		public MailSource mailSource { get; set; } = new MailSource();
		/// <summary>
		/// Lock to be used in the session store
		/// </summary>
		private readonly object resourceLock = new object();

		public TokenCacheMicrosoft(MailSource mailSource)
		{
			this.mailSource = mailSource;
		}

		/// <summary>
		/// Notification raised before token cache access
		/// </summary>
		/// <param name="args">Contains parameters used by the MSAL call accessing
		/// the cache.</param>
		public void BeforeAccessNotification(TokenCacheNotificationArgs args)
		{
			// The lock serializes reads and writes of the shared byte array when several MSAL
			// calls run at once.
			lock (resourceLock)
			{
				try {
					// reflect changes in the persistent store into the in-memory one
					byte[] rawTokenCache = mailSource.Oauth2.TokenCache.ByteArray;

					// Passing null for an empty store loads nothing and, with
					// shouldClearExistingCache false, keeps what MSAL already holds in memory.
					if (rawTokenCache.Length != 0)
					{
						args.TokenCache.DeserializeMsalV3(rawTokenCache, shouldClearExistingCache: false);
					}
					else
					{
						args.TokenCache.DeserializeMsalV3(null, shouldClearExistingCache: false);
					}
				}
				catch (Exception ex)
				{
					// Failure here is reading the stored bytes into MSAL.
					throw new MailSourceException(MailSourceError.TokenCacheDeserialization, "Error while converting internal token cache to Microsoft tokens.", ex);
				}
			}
		}

		/// <summary>
		/// Notification raised after token cache access
		/// </summary>
		/// <param name="args">Contains parameters used by the MSAL call accessing
		/// the cache.</param>
		public void AfterAccessNotification(TokenCacheNotificationArgs args)
		{
			// if the access operation resulted in a cache update
			if (args.HasStateChanged)
			{
				// Writes only when MSAL reports a change, so unchanged reads never rewrite the
				// stored cache.
				lock (resourceLock)
				{
					try {
						// reflect changes in the persistent store
						byte[] rawTokenCache = args.TokenCache.SerializeMsalV3();

						// Emptying first means a failed serialize leaves an empty cache rather
						// than stale tokens.
						mailSource.Oauth2.TokenCache.ByteArray = new byte[0];
						mailSource.Oauth2.TokenCache.ByteArray = rawTokenCache;
					}
					catch(Exception ex)
					{
						// Failure here is writing the MSAL state out.
						throw new MailSourceException(MailSourceError.TokenCacheSerialization, "Error while converting Microsoft tokens to internal token cache.", ex);
					}
				}
			}
		}

		/// <summary>
		/// Adds a handler to raise before and after token cache access events.
		/// </summary>
		/// <param name="tokenCache">The token cache to attach a custom handler 
		/// (i.e. custom storage) to</param>
		internal void EnableSerialization(ITokenCache tokenCache)
		{
			// Both handlers must be set before the first token request, or the stored cache is
			// neither loaded nor saved.
			tokenCache.SetBeforeAccess(BeforeAccessNotification);
			tokenCache.SetAfterAccess(AfterAccessNotification);
		}
	}
}
