/*
 * Implements the Google auth library's IDataStore on top of
 * MailSource.Oauth2.TokenCache.ByteArray. Google's token response is therefore stored inside the
 * mail source and not in a file. Tokens are kept as UTF-8 JSON of a TokenResponse. Conversion
 * errors are rethrown as MailSourceException with a token-cache error code. Every method runs
 * synchronously and returns a task that is already finished.
 */
using Google.Apis.Util.Store;
using System;
using System.Text;
using System.Threading.Tasks;
using CyviRel.ExternalMailSources.Types;
using Newtonsoft.Json;
using Google.Apis.Auth.OAuth2.Responses;

namespace CyviRel.ExternalMailSources.Components
{
	/// <summary>
	/// We need a class/interface for the token management needed by Google Mail API. We will just save
	/// a Token Cache as is.
	/// </summary>
    class TokenCacheGoogle : IDataStore
    {
		private MailSource MailSource { get; set; } = new MailSource();
		/// <summary>
		/// This is the only key the store acts on; calls with any other key leave the cache
		/// unchanged.
		/// </summary>
		public string TokenCacheKey { get; } = "user";
		public TokenCacheGoogle(MailSource mailSource_)
        {
			MailSource = mailSource_;
		}

		/// <summary>
		/// A shared, already completed task, returned by the methods that have no result value.
		/// </summary>
		private static readonly Task CompletedTask = Task.FromResult(0);

		public Task ClearAsync()
		{
			MailSource.Oauth2.TokenCache.ByteArray = new byte[0];
			return CompletedTask;
		}


		public Task DeleteAsync<T>(string key)
		{
			if (key == TokenCacheKey)
			{
				MailSource.Oauth2.TokenCache.ByteArray = new byte[0];
			}
			return CompletedTask;
		}

		public Task<T> GetAsync<T>(string key)
		{
			TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
			if (key == TokenCacheKey)
			{
				// An empty byte array gives null, so the caller sees that no token is stored.
				object o = ByteArrayToObject(MailSource.Oauth2.TokenCache.ByteArray);
				tcs.SetResult((T)o);

			}
			return tcs.Task;
		}

		public Task StoreAsync<T>(string key, T value)
		{
			if (key == TokenCacheKey)
			{
				MailSource.Oauth2.TokenCache.ByteArray = new byte[0];
				MailSource.Oauth2.TokenCache.ByteArray = ObjectToByteArray(value);

			}
			return CompletedTask;
		}


		private byte[] ObjectToByteArray(Object obj)
		{
			byte[] array = new byte[0];
			// The cast is to TokenResponse because ByteArrayToObject reads the stored data back as
			// that type.
			TokenResponse response = (TokenResponse)obj;

			if (obj == null)
			{
				return array;
			}

			try
			{
				string data = JsonConvert.SerializeObject(obj);
				array = Encoding.UTF8.GetBytes(data);
			}
			catch (Exception ex)
			{
				throw new MailSourceException(MailSourceError.TokenCacheSerialization, "Error while converting Google tokens to internal token cache.", ex);
			}

			return array;
		}

		private Object ByteArrayToObject(byte[] array)
		{
			Object obj = null;

			// An empty cache returns null without calling the JSON parser.
			if (array.Length == 0)
			{
				return obj;
			}

			try
			{
				string data = Encoding.UTF8.GetString(array, 0, array.Length);
				obj = JsonConvert.DeserializeObject<TokenResponse>(data);
			}
			catch (Exception ex)
			{
				throw new MailSourceException(MailSourceError.TokenCacheDeserialization, "Error while converting internal token cache to Google tokens.", ex);
			}

			return obj;
		}
	}
}
