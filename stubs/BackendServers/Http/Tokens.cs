// Stands in for the token service of the cloud AI backends: issues JSON web tokens (RS256-signed
// with a key made for this process, the key the key vault stand-in publishes) naming the stand-in
// as issuer and the client and vault.
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BackendServers.Http
{
	public static class Tokens
	{
		public const string Issuer = "backend-stand-in";

		private static readonly RSA Key = RSA.Create(2048);

		/// <summary>
		/// The public part of the signing key.
		/// </summary>
		public static RSAParameters PublicKey
		{
			get { lock (Key) return Key.ExportParameters(false); }
		}

		public static string Issue(string clientId, string vaultGuid)
		{
			string header = Encode(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
			string payload = Encode(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { iss = Issuer, sub = clientId, vault = vaultGuid, jti = Guid.NewGuid().ToString("N") })));
			// The key is not safe to use from several threads at once.
			lock (Key)
				return header + "." + payload + "." + Encode(Key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		public static string Encode(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}
}
