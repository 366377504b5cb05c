// Stands in for EncryptorLib, the library the product uses to keep stored passwords (such as the
// LDAP synchronization's LdapPassword setting) encrypted. Encrypt gives the text to store; Decrypt
// turns it back. AES-256 in CBC mode with a fresh IV per value, prefixed to the cipher text, Base64.
// To store a password: run the host's "sync-encrypt PASSWORD" and put the printed text in the setting.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EncryptorLib
{
	public static class Encryptor
	{
		private static readonly byte[] Salt = Encoding.UTF8.GetBytes( "EncryptorLib.Encryptor" );

		private static byte[] Key()
		{
			using( var kdf = new Rfc2898DeriveBytes( "EncryptorLib stored password key", Salt, 10000 ) )
				return kdf.GetBytes( 32 );
		}

		/// <summary>Encrypts a password into the form that Decrypt reads.</summary>
		public static string Encrypt( string plainText )
		{
			using( var aes = Aes.Create() )
			{
				aes.Key = Key();
				aes.GenerateIV();
				using( var output = new MemoryStream() )
				{
					output.Write( aes.IV, 0, aes.IV.Length );
					using( var crypto = new CryptoStream( output, aes.CreateEncryptor(), CryptoStreamMode.Write ) )
					{
						var data = Encoding.UTF8.GetBytes( plainText );
						crypto.Write( data, 0, data.Length );
					}
					return Convert.ToBase64String( output.ToArray() );
				}
			}
		}

		/// <summary>Decrypts what Encrypt produced. Anything else throws a FormatException or CryptographicException.</summary>
		public static string Decrypt( string encrypted )
		{
			var data = Convert.FromBase64String( encrypted );
			using( var aes = Aes.Create() )
			{
				if( data.Length < 32 )
					throw new CryptographicException( "The value is not an encrypted password." );
				aes.Key = Key();
				var iv = new byte[ 16 ];
				Array.Copy( data, iv, 16 );
				aes.IV = iv;
				using( var decryptor = aes.CreateDecryptor() )
				{
					var plain = decryptor.TransformFinalBlock( data, 16, data.Length - 16 );
					return Encoding.UTF8.GetString( plain );
				}
			}
		}
	}
}
