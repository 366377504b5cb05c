namespace CyviRel.Crypto {

	using CyviRel.Crypto.Resources;
	using System;
	using System.Text;

    /// <summary>
    /// Provides signature and key management methods for RSA.
    /// </summary>
    public class CryptoRSA
    {
        // Encryption algorithms

		public static string SHA512HashName = typeof( System.Security.Cryptography.SHA512CryptoServiceProvider ).FullName;


		/// <summary>
		/// Test the validity of given key
		/// </summary>
		/// <param name="keyXml">The key XML (private or public)</param>
		/// <returns>True if the key is OK</returns>
		public static bool TestKey( string keyXml )
		{
			var csp = new System.Security.Cryptography.RSACryptoServiceProvider();
			// can be both public and private key
			try
			{
				csp.FromXmlString( keyXml );
			}
			catch ( Exception )
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Signs given JSON content and adds the field
		/// with the specific name.
		/// </summary>
		/// <param name="json">The JSON content.</param>
		/// <param name="privateSignKeyXML">Private key XML</param>
		/// <param name="signatureField">Name of the signature field</param>
		/// <returns>JSON including the signature under the given name. Only works if the private exponent is stored in the xml.</returns>
		/// <exception cref="System.Exception">Invalid key</exception>
		/// <exception cref="System.ArgumentException">signatureField</exception>
		public static string SignJson( string json, string privateSignKeyXML, string signatureField )
		{
			if ( string.IsNullOrWhiteSpace( json ) )
				throw new System.ArgumentException( TextResource.ErrMissingArgument, "json" );
			if ( string.IsNullOrWhiteSpace( privateSignKeyXML ) )
				throw new System.ArgumentException( TextResource.ErrMissingArgument, "privateSignKeyXML" );
			if ( string.IsNullOrWhiteSpace( signatureField ) )
				throw new System.ArgumentException( TextResource.ErrMissingArgument, "signatureField" );

			// Verify that signature field exists.
			Util.ReadJsonKeyStringValue( json, signatureField, true );

			// Sign the data, set it under the given signature field.
			string sigBase64 = Convert.ToBase64String(
				Sign( Util.ChangeJsonKeyStringValue( json, signatureField, "", true ), privateSignKeyXML,
				SHA512HashName )
			);
			return Util.ChangeJsonKeyStringValue( json, signatureField, sigBase64, true );
		}

		/// <summary>
		/// Verify that the signature in the given json is actually signing the
		/// other parts of the JSON.
		/// This implementation uses the regex JSON implementation. It is therefore most useful
		/// in applications where the source of the JSON has been verified.
		/// </summary>
		/// <param name="json">The JSON document</param>
		/// <param name="signKeyXml">The public signing key</param>
		/// <param name="signatureField">Name of the field, which contains the base64-encoded signature. This is not included in the signature.</param>
		/// <returns>True if the signature is valid</returns>
		public static bool VerifyJsonSignature( string json, string signKeyXml, string signatureField )
		{
			string sigBase64 = Util.ReadJsonKeyStringValue( json, signatureField, true );
			return VerifySignature( Util.ChangeJsonKeyStringValue( json, signatureField, "", true ), sigBase64, signKeyXml, SHA512HashName );
		}

		/// <summary>
		/// This method converts the name back to the hash provider in case old deprecated name is used.
		/// </summary>
		/// <param name="hashAlg">Hash algorithm</param>
		/// <returns>The hash algorithm to use</returns>
		private static object CompatibilityHashAlg( object hashAlg )
		{
			if ( hashAlg as string == "SHA512" )
				return SHA512HashName;
			else
				return hashAlg;
		}

		/// <summary>
		/// Create digital RSA signature of the given byte data
		/// </summary>
		/// <param name="input">Input data to sign</param>
		/// <param name="keyXml">RSA key</param>
		/// <param name="hashAlg">Hash algorithm</param>
		/// <returns>The signature</returns>
		public static byte[] Sign( String input, String keyXml, Object hashAlg )
		{
			byte[] inputBytes = Encoding.Unicode.GetBytes( input );

			return Sign( inputBytes, keyXml, CompatibilityHashAlg( hashAlg ) );
		}

		/// <summary>
		/// Create digital RSA signature of the given byte data
		/// </summary>
		/// <param name="data">Input data to sign</param>
		/// <param name="keyXml">RSA key</param>
		/// <param name="hashAlg">Hash algorithm</param>
		/// <returns>The signature</returns>
		public static byte[] Sign( byte[] data, String keyXml, Object hashAlg )
		{
			hashAlg = CompatibilityHashAlg( hashAlg );

			var RSAalg = new System.Security.Cryptography.RSACryptoServiceProvider();

			// Read the key
			RSAalg.FromXmlString( keyXml );

			return RSAalg.SignData( data, hashAlg );
		}

		/// <summary>
		/// Create RSA encryption of the given byte data
		/// </summary>
		/// <param name="data">Data to encrypt</param>
		/// <param name="keyXml">RSA key</param>
		/// <returns>The earlier data encrypted</returns>
		public static byte[] Encrypt( byte[] data, String keyXml )
		{
			var RSAalg = new System.Security.Cryptography.RSACryptoServiceProvider();

			// Read the key
			RSAalg.FromXmlString( keyXml );

			return RSAalg.Encrypt( data, true );
		}
		/// <summary>
		/// Decrypt data using RSA
		/// </summary>
		/// <param name="data">Data to decrypt</param>
		/// <param name="keyXml">RSA key</param>
		/// <returns>Decrypted data</returns>
		public static byte[] Decrypt( byte[] data, String keyXml )
		{
			var RSAalg = new System.Security.Cryptography.RSACryptoServiceProvider();

			// Read the key
			RSAalg.FromXmlString( keyXml );

			return RSAalg.Decrypt( data, true );
		}

		/// <summary>
		/// Verify RSA signature
		/// </summary>
		/// <param name="input">Data whose signature we wish to verify</param>
		/// <param name="signature">Base64-encoded signature data</param>
		/// <param name="keyXml">RSA key used to calculate the signature</param>
		/// <param name="hashAlg">Hash algorithm used to calculate signature</param>
		/// <returns>True if signature is valid</returns>
		/// <exception cref="System.ArgumentException"> signature argument is not base64-encoded</exception>
		public static bool VerifySignature( String input, String signature, String keyXml, Object hashAlg )
		{
			byte[] inputBytes = Encoding.Unicode.GetBytes( input );

			byte[] signatureBytes;
			try
			{
				signatureBytes = Convert.FromBase64String( signature );
			}
			catch ( Exception ex )
			{
				// give sensible hint
				throw new System.ArgumentException( TextResource.ErrSignatureNotBase64, ex );
			}

			return VerifySignature( inputBytes, signatureBytes, keyXml, CompatibilityHashAlg( hashAlg ) );
		}

		/// <summary>
		/// Verify RSA signature
		/// </summary>
		/// <param name="input">Data whose signature we wish to verify</param>
		/// <param name="signature">Byte array of the signature</param>
		/// <param name="keyXml">RSA key used to calculate the signature</param>
		/// <param name="hashAlg">Hash algorithm used to calculate signature</param>
		/// <returns>True if signature is valid</returns>
		public static bool VerifySignature( String input, byte[] signature, String keyXml, Object hashAlg )
		{
			byte[] inputBytes = System.Text.Encoding.Unicode.GetBytes( input );
			return VerifySignature( inputBytes, signature, keyXml, CompatibilityHashAlg( hashAlg ) );
		}

		/// <summary>
		/// Verify RSA signature
		/// </summary>
		/// <param name="data">Data whose signature we wish to verify</param>
		/// <param name="signature">Byte array of the signature</param>
		/// <param name="keyXml">RSA key used to calculate the signature</param>
		/// <param name="hashAlg">Hash algorithm used to calculate signature</param>
		/// <returns>True if signature is valid</returns>
		public static bool VerifySignature( byte[] data, byte[] signature, String keyXml, Object hashAlg )
		{
			hashAlg = CompatibilityHashAlg( hashAlg );

			var RSAalg = new System.Security.Cryptography.RSACryptoServiceProvider();

			// Read the key
			try
			{
				RSAalg.FromXmlString( keyXml );
			}
			catch ( System.Exception ex )
			{
				throw new System.Exception( "Invalid key", ex );
			}

			return RSAalg.VerifyData( data, hashAlg, signature );
		}
	}
}
