// Stands in for the token service of the cloud AI backends: issues JSON web tokens (HMAC-signed
// with a key made for this process) naming the stand-in as issuer and the client and vault.
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BackendServers.Http
{
	public static class Tokens
	{
		public const string Issuer = "backend-stand-in";

		private static readonly byte[] Key = Guid.NewGuid().ToByteArray();

		public static string Issue(string clientId, string vaultGuid)
		{
			string header = Encode(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
			string payload = Encode(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { iss = Issuer, sub = clientId, vault = vaultGuid, jti = Guid.NewGuid().ToString("N") })));
			using (var hmac = new HMACSHA256(Key))
				return header + "." + payload + "." + Encode(hmac.ComputeHash(Encoding.ASCII.GetBytes(header + "." + payload)));
		}

		private static string Encode(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}
}
