/*
 * Generates the random values an OAuth authorization request needs and turns request or JSON data
 * into string dictionaries. CalculateStateParameter returns a state string made only of digits,
 * and CalculatePkce returns a PKCE verifier with its S256 challenge. Both draw on a cryptographic
 * random generator, and B64UrlEncode does the URL-safe encoding for PKCE.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;

namespace CyviRel.AuthenticationProviders.OAuth
{
	internal class OAuthHelper
	{

		/// <summary>
		///     Calculate a state parameter value to be used in an authentication request.
		/// </summary>
		/// <returns></returns>
		public static string CalculateStateParameter()
		{
			try
			{
				var returnCode = string.Empty;
				var rng = new RNGCryptoServiceProvider();
				var bytes = new byte[1];
				// Each pass appends one random byte plus one as 1–3 decimal digits (255 wraps to
				// 0), so byte 41 appends "42". The loop stops at 31 or more characters, giving a
				// 31 to 33 digit string that needs no URL escaping.
				do
				{
					rng.GetBytes( bytes );
					var randomByte = ( byte )( bytes[ 0 ] + 1 );
					returnCode += randomByte;
				} while ( returnCode.Length < 31 );
				return returnCode;
			}
			catch ( Exception e )
			{
				throw e;
			}
		}

		public static void CalculatePkce( out string challenge, out string challengeMethod, out string verifier )
		{
			try
			{
				// 32 bytes encode to 43 base64url characters, and the challenge is the SHA-256 of
				// that verifier text, also 43 characters once encoded.
				var bytes = new byte[32];
				using ( var rng = new RNGCryptoServiceProvider() )
				{
					rng.GetBytes( bytes );
				}

				var verifierB64Url = B64UrlEncode( bytes );
				var asciiBytes = Encoding.ASCII.GetBytes( verifierB64Url );

				byte[] hash;
				using ( var sha256 = SHA256.Create() )
				{
					hash = sha256.ComputeHash( asciiBytes );
				}

				var challengeB64Url = B64UrlEncode( hash );

				challengeMethod = "S256";
				challenge       = challengeB64Url;
				verifier        = verifierB64Url;
			}
			catch ( Exception ex )
			{
				throw ex;
			}
		}



		public static IDictionary<string, string> NamedValueCollectionToDictionary( NameValueCollection namedValueCollection )
		{
			var dictionary = new Dictionary<string, string>();
			// Dictionary.Add throws if AllKeys holds a null key, and a key with several values
			// gets them comma-joined by the indexer.
			foreach ( var key in namedValueCollection.AllKeys ) dictionary.Add( key, namedValueCollection[ key ] );
			return dictionary;
		}

		/// <summary>
		///     Reads a JSON object (e.g. a user info response) into claim names and values. Values
		///     that are not strings keep their JSON text.
		/// </summary>
		public static IDictionary<string, string> DeserializeObject( string json )
		{
			var dictionary = new Dictionary<string, string>();
			foreach ( var property in Newtonsoft.Json.Linq.JObject.Parse( json ).Properties() )
				dictionary.Add( property.Name, property.Value.Type == Newtonsoft.Json.Linq.JTokenType.String ? ( string ) property.Value : property.Value.ToString( Newtonsoft.Json.Formatting.None ) );
			return dictionary;
		}

		/// <summary>
		/// Standard base64 with the '=' padding dropped and '+' and '/' replaced by '-' and '_'.
		/// </summary>
		private static string B64UrlEncode( byte[] bytes )
		{
			return Convert
				.ToBase64String( bytes )
				.TrimEnd( '=' )
				.Replace( '+', '-' )
				.Replace( '/', '_' );
		}
	}
}
