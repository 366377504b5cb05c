// Stands in for the key server behind the customer key vault of the knowledge-graph indexer: it
// holds the keys it was given (name, tenant, client id and secret), verifies a key vault
// configuration against them and keeps the configuration it was told to use. KeyVaultServer serves
// its keys over HTTP.
using System.Collections.Generic;
using System.Linq;
using CyviRel.ServerBackends.Indexer.Client;

namespace BackendServers.KeyServer
{
	public class KeyServer
	{
		private readonly Dictionary<string, KeyVaultConfigureRequest> keys = new Dictionary<string, KeyVaultConfigureRequest>();

		/// <summary>
		/// The configuration in use, set by the last successful configure request.
		/// </summary>
		public KeyVaultConfigureRequest Configured { get; private set; }

		public void AddKey(string name, string tenant, string clientId, string clientSecret)
		{
			lock (keys)
				keys[name] = new KeyVaultConfigureRequest { Name = name, AzTenant = tenant, ClientId = clientId, ClientSecret = clientSecret, Enabled = true };
		}

		/// <summary>
		/// The name of a key held for these client credentials, or null.
		/// </summary>
		public string NameOf(string tenant, string clientId, string clientSecret)
		{
			lock (keys)
				return keys.Values.FirstOrDefault(k => k.AzTenant == tenant && k.ClientId == clientId && k.ClientSecret == clientSecret)?.Name;
		}

		/// <summary>
		/// The tenant and client ("tenant|client") allowed the key, or null when no such key is held.
		/// </summary>
		public string ClientOf(string name)
		{
			lock (keys)
				return keys.TryGetValue(name, out var key) ? key.AzTenant + "|" + key.ClientId : null;
		}

		public KeyVaultVerificationResponse Verify(KeyVaultConfigureRequest request)
		{
			string error = Check(request);
			return new KeyVaultVerificationResponse { Success = error == null, Message = error ?? (request.Enabled ? $"Key '{request.Name}' verified." : "Key vault disabled.") };
		}

		public KeyVaultConfigureResponse Configure(KeyVaultConfigureRequest request)
		{
			string error = Check(request);
			if (error == null)
				Configured = request.Clone();
			return new KeyVaultConfigureResponse { Success = error == null, Message = error ?? (request.Enabled ? $"Key '{request.Name}' configured." : "Key vault disabled.") };
		}

		private string Check(KeyVaultConfigureRequest request)
		{
			if (!request.Enabled)
				return null;
			KeyVaultConfigureRequest key;
			lock (keys)
				keys.TryGetValue(request.Name ?? string.Empty, out key);
			if (key == null)
				return $"Key '{request.Name}' not found.";
			if (key.AzTenant != request.AzTenant || key.ClientId != request.ClientId || key.ClientSecret != request.ClientSecret)
				return $"Access to key '{request.Name}' denied.";
			return null;
		}
	}
}
