namespace CyviRel.Crypto {
	using System;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Security.Cryptography;
	using CyviRel.Crypto.Resources;

    /// <summary>
    /// Cryptography utilities for generating valid software license keys.
    /// </summary>
    public class LicenseHelper
    {
		/// <summary>
		/// Remove the possible hyphen header from the license.
		/// </summary>
		public static string RemoveHeader( string license )
		{
			// Substring throws for input shorter than 3 characters, and a null license throws.
			// Neither is a FormatException, so UnpackLicense does not catch them.
			if ( license.Substring( 0, 3 ) == "---" )
			{
				// The opening "---" at index 0 has no line break before it, so the first match is
				// the closing header line.
				var match = Regex.Match( license, "[\n\r]---", RegexOptions.IgnoreCase | RegexOptions.Multiline );
				if ( match.Success )
				{
					// +4 skips the line break character and the three hyphens, and TrimStart
					// removes the rest of that line ending. Example: "---\nX\n---\nABC" matches at
					// 5, headerEnd is 9, and "\nABC" becomes "ABC".
					int headerEnd = match.Index + 4;
					license = license.Substring( headerEnd ).TrimStart();
				}
			}
			return license;
		}

        /// <summary>
        /// Sign and encode a XML license sign document.
        /// </summary>
        public static string CreateLicenseSharedSecret( string data, string header, byte versionID, string signingKeyXML, string shared )
        {
            try {
                // Set the license headers.
                StringBuilder keyBuilder = new StringBuilder();
                if ( !string.IsNullOrEmpty( header ) )
                {
                    keyBuilder.AppendLine( "---" );
                    keyBuilder.AppendLine( header );
                    keyBuilder.AppendLine( "---" );
                }

                // Encrypt the data
                byte[] saltOut;
                // The random salt is stored inside the license, so the reader needs only the
                // shared secret.
                byte[] encdata = CryptoAES.EncryptString( data, shared, out saltOut );

                // Sign the encrypted data
                byte[] signdata = CryptoRSA.Sign( encdata, signingKeyXML, CryptoRSA.SHA512HashName );

                // Pack the data in the license
                byte[] licensebytes = new byte[7 +
                    // SALT
                    saltOut.Length +
                    // RSA SIGNATURE
                    4 + signdata.Length +
                    // ENCRYPTED DATA
                    encdata.Length
                    ];

                // Layout: 2-byte marker, 1-byte version, 4-byte salt length, salt, 4-byte
                // signature length, signature, then ciphertext. The signature covers the
                // ciphertext, not the plaintext. Example: a 16-byte salt and a 2048-bit signing
                // key put the ciphertext at 7 + 16 + 4 + 256 = 283.
                int offset = 0;
                System.Buffer.BlockCopy( BitConverter.GetBytes( (short)0x5230 /* R&Sig, formerly 'R0' */), 0, licensebytes, offset, 2 );
                offset += 2;

                // Only the first byte of the short is copied; on little-endian platforms that byte
                // is versionID.
                System.Buffer.BlockCopy( BitConverter.GetBytes( (short)versionID ), 0, licensebytes, offset, 1 );
                offset += 1;
                    
                System.Buffer.BlockCopy( BitConverter.GetBytes( saltOut.Length ), 0, licensebytes, offset, 4 );
                offset += 4;

                System.Buffer.BlockCopy( saltOut, 0, licensebytes, offset, saltOut.Length );
                offset += saltOut.Length;

                System.Buffer.BlockCopy( BitConverter.GetBytes( signdata.Length ), 0, licensebytes, offset, 4 );
                offset += 4;

                // Block copy of the signature: signdata.Length bytes
                System.Buffer.BlockCopy( signdata, 0, licensebytes, offset, signdata.Length );
                offset += signdata.Length;

                // Block copy of the encrypted data. 
                System.Buffer.BlockCopy( encdata, 0, licensebytes, offset, encdata.Length );

                // Base64 encode the whole data
                keyBuilder.Append( Convert.ToBase64String( licensebytes ) );


                // Return the license string
                return keyBuilder.ToString();
            }
            catch ( Exception ex )
            {
                // Failures are returned as a string starting with "Error:" rather than thrown.
                return "Error:" + ex.Message;
            }
        }

		/// <summary>
		/// Read a license file with a shared secret.
		/// </summary>
		/// <param name="license">Base64-encoded license, possibly with a header</param>
		/// <param name="keyXML">The XML public key of the license issuer.</param>
		/// <param name="shared">The shared secret to read the license.</param>
		/// <param name="data">The verified data part of the license, or the error message.</param>
		/// <returns>True if the license was ok</returns>
		public static bool ReadLicenseSharedSecret( string license, string keyXML, string shared, out string data )
        {
			byte[] rawlicense = UnpackLicense( license );

			return ReadLicenseSharedSecret( rawlicense, keyXML, shared, out data );
        }

		/// <summary>
		/// Read licensefiles with a shared secret.
		/// </summary>
		/// <param name="license">Data encoded: see CreateLicenseSharedSecret for format.</param>
		/// <param name="keyXML">The XML public key of the license issuer.</param>
		/// <param name="shared">The shared secret to read the license.</param>
		/// <param name="data">The verified data part of the license, or the error message.</param>
		/// <returns>True if the license was ok</returns>
		public static bool ReadLicenseSharedSecret( byte[] license, string keyXML, string shared, out string data )
		{
			try {
				// The marker and version bytes are skipped without checking.
				int offset = 2 + 1; // version is ignored here.

				int saltLength = System.BitConverter.ToInt32( license, offset );
				offset += 4;

				// ToInt32 throws if fewer than 4 bytes remain, and that exception is caught below
				// like this one.
				if ( saltLength < 0 || saltLength > license.Length - offset )
					throw new ArgumentException( "Invalid salt length.", "license" );

				byte[] salt = new byte[saltLength];
				System.Buffer.BlockCopy( license, offset, salt, 0, saltLength );
				offset += saltLength;

				int signLength = System.BitConverter.ToInt32( license, offset );
				offset += 4;

				if ( signLength < 0 || signLength > license.Length - offset )
					throw new ArgumentException( "Invalid signature length.", "license" );

				byte[] signature = new byte[signLength];
				System.Buffer.BlockCopy( license, offset, signature, 0, signLength );
				offset += signLength;



				// Put the rest into field to decrypt
				byte[] encbytes = new byte[license.Length - offset];
				System.Buffer.BlockCopy( license, offset, encbytes, 0, license.Length - offset );

				// Decode the data.
				data = string.Empty;
				// Decryption failures throw and are reported through the catch. data receives the
				// plaintext only after the signature check passes.
				string decdata = CryptoAES.DecryptData( encbytes, shared, salt );

				// Verify the signature
				if ( CryptoRSA.VerifySignature( encbytes, signature, keyXML, CryptoRSA.SHA512HashName ) )
				{
					data = decdata;
					return true;
				}
				data = string.Format( TextResource.ErrIncorrectLicenseWithReason, TextResource.ErrReasonSignatureDoesNotMatch );
				return false;
			}
			catch ( System.Exception ex ) {
				data = string.Format( TextResource.ErrIncorrectLicenseWithException, ex.GetType().Name, ex.Message );
				return false;
			}
		}

        /// <summary>
        /// Create a license composed of encrypted data part and signature, can be unencrypted 
        /// using the secondary public RSA key and shared secret.
        /// </summary>
        /// <param name="text">Sign data</param>
        /// <param name="header">Header of the key</param>
        /// <param name="versionID">Version of the license</param>
        /// <param name="publicEncKeyXML">Public RSA key component of the private key handled by the license issuer</param>
        /// <param name="privateSignKeyXML">Private component of the license issuer</param>
        /// <returns>String license</returns>
        public static string CreateLicenseTwoKeys(string text, string header, byte versionID, string publicEncKeyXML, string privateSignKeyXML, bool FIPS = false )
        {
            try
            {

                // Set the license headers.
                StringBuilder keyBuilder = new StringBuilder();
                if (!string.IsNullOrEmpty(header))
                {
                    keyBuilder.AppendLine("---");
                    keyBuilder.AppendLine(header);
                    keyBuilder.AppendLine("---");
                }

                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                // Only the public key is needed, because it encrypts just the random symmetric
                // key.
                rsa.FromXmlString( publicEncKeyXML );

                // Rijndael
                byte[] encdata;
                // Non-FIPS output uses 256-bit Rijndael blocks (32-byte IV) and FIPS output uses
                // AES (16-byte IV). ReadLicenseTwoKeys tells them apart by that IV length.
                if ( FIPS == false )
                    encdata = CryptoAES.EncryptTextWithKey_Rijndael( text, 256, 256, rsa );
                else
                    encdata = CryptoAES.EncryptTextWithKey_AesCrypto( text, 256, rsa );

                // Sign the encrypted data
                byte[] signdata = CryptoRSA.Sign(encdata, privateSignKeyXML, CryptoRSA.SHA512HashName);
                // Layout: the same 7-byte header as the shared-secret format but with no salt, so
                // the signature length sits at offset 3. Example: a 2048-bit signing key puts the
                // ciphertext at 7 + 256 = 263.
                int signLength = signdata.Length;

                // Header = Signature algorithm ID (2bytes) + License version ID (1 byte) + Sig size (4
                // bytes)
                byte[] licensebytes = new byte[7 +
                    // RSA SIGNATURE
                    signdata.Length +
                    // ENCRYPTED DATA
                    encdata.Length
                    ];

                int offset = 0;
                System.Buffer.BlockCopy( BitConverter.GetBytes( (short)0x5230 /* R&Sig, formerly 'R0' */ ), 0, licensebytes, offset, 2 );
                offset += 2;

                System.Buffer.BlockCopy(BitConverter.GetBytes((short)versionID), 0, licensebytes, offset, 1);
                offset += 1;
                    
                System.Buffer.BlockCopy(BitConverter.GetBytes(signLength), 0, licensebytes, offset, 4);
                offset += 4;

                // Block copy of the signature: signdata.Length bytes
                System.Buffer.BlockCopy(signdata, 0, licensebytes, offset, signLength );
                offset += signLength;

                // Block copy of the encrypted data. 
                System.Buffer.BlockCopy(encdata, 0, licensebytes, offset, encdata.Length);

                // Base64 encode the whole data
                keyBuilder.Append(Convert.ToBase64String(licensebytes));


                // Return the license string
                return keyBuilder.ToString();
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
        }

        /// <summary>
        /// Read a digitally signed and encrypted license file encoded in two RSA keys.
        /// </summary>
        /// <param name="license">License file to read</param>
        /// <param name="privateDecKeyXML">Private key of the license producer</param>
        /// <param name="publicSignKeyXML">Private key counter part, which should match the private key used to encode the license.</param>
        /// <param name="data">The encrypted and readable license data without any subsequent header or signature data.</param>
        /// <returns>True if successful</returns>
        public static bool ReadLicenseTwoKeys( string license, string privateDecKeyXML, string publicSignKeyXML, out string data )
        {
            byte[] rawlicense = UnpackLicense( license );

			return ReadLicenseTwoKeys( rawlicense, privateDecKeyXML, publicSignKeyXML, out data );
        }

		/// <summary>
		/// Read a digitally signed and encrypted license file encoded in two RSA keys. Both
		/// of the keys (encryption/decryption and signing/verifying) are asymmetric pairs.
		/// </summary>
		/// <param name="license">License file to read</param>
		/// <param name="privateDecKeyXML">Private key of the license producer</param>
		/// <param name="publicSignKeyXML">Private key counter part, which should match the private key used to encode the license.</param>
		/// <param name="data">The encrypted and readable license data without any subsequent header or signature data.</param>
		/// <returns>True if successful</returns>
		public static bool ReadLicenseTwoKeys( byte[] license, string privateDecKeyXML, string publicSignKeyXML, out string data )
		{
			try
			{
				int offset = 2 + 1; // version is ignored here.

				int signLength = System.BitConverter.ToInt32( license, offset );
				offset += 4;

				// Same bounds rule as the shared-secret reader; the remainder after the signature
				// is the ciphertext.
				if ( signLength < 0 || signLength > license.Length - offset )
					throw new ArgumentException( "Invalid signature length.", "license" );

				byte[] signature = new byte[signLength];
				System.Buffer.BlockCopy(license, offset, signature, 0, signLength );
				offset += signLength;

				// Put the rest into field to decrypt
				byte[] encbytes = new byte[license.Length - offset];
				System.Buffer.BlockCopy( license, offset, encbytes, 0, license.Length - offset );

				// The signature over the ciphertext is checked before any RSA decryption is
				// attempted.
				if ( CryptoRSA.VerifySignature( encbytes, signature, publicSignKeyXML, CryptoRSA.SHA512HashName ) )
				{
                    RSACryptoServiceProvider decrypt = new RSACryptoServiceProvider();
                    decrypt.FromXmlString( privateDecKeyXML );

                    // AES is tried first. A 32-byte IV makes it throw ArgumentException with
                    // ParamName "blockSize", which selects the 256-bit Rijndael path; any other
                    // error is rethrown to the outer catch.
                    try {
                        // Test new FIPS validated method first
                        data = CryptoAES.DecryptTextWithKey_AesCrypto(encbytes, 256, decrypt);
                    } catch (ArgumentException ex )
                    {
                        // Fallback to Rijndael if the above wouldn't work
                        if (ex.ParamName == "blockSize")
                            // Decrypt using nonstandard 256 bit input block
                            data = CryptoAES.DecryptTextWithKey_Rijndael(encbytes, 256, 256, decrypt);
                        else
                            throw;
                    }
					return true;
				}
				else
				{
					data = string.Format( TextResource.ErrIncorrectLicenseWithReason, TextResource.ErrReasonSignatureDoesNotMatch );
					return false;
				}
			}
			catch ( Exception ex )
            {
				data = string.Format( TextResource.ErrIncorrectLicenseWithException, ex.GetType().Name, ex.Message );
                return false;
            }
        }

        /// <summary>
        /// Extract raw bytes from license.
        /// </summary>
        /// <param name="license">License, base64-encoded M-files license</param>
        /// <param name="startBytes">The number of bytes to read from start. The data may consist of more data than is actually needed.
		/// The benefit is that we don't need to decode base64 encoded string in its totality, just the start is enough
		/// to determine the license mode and version.</param>
        /// <returns>Byte array</returns>
        public static byte[] UnpackLicense(string license, int startBytes = 0)
        {
			try
			{
				// Get the size of the license without any the headers.
				if (startBytes != 0)
				{
					// Every 3 bytes need 4 base64 characters, rounded up to a whole group so the
					// substring decodes cleanly. Example: 3 bytes → 4 characters, 7 bytes → 12. A
					// license shorter than that makes Substring throw, which is not caught here.
					int base64size = 4 * (1 + (startBytes - 1) / 3);
					return Convert.FromBase64String(RemoveHeader(license).Substring(0, base64size));
				}
				else
					return Convert.FromBase64String(RemoveHeader(license));
			}
			catch ( System.FormatException )
			{
				// Null signals bad base64. The ReadLicense overloads then fail inside their catch
				// and return false.
				return null;
			}
        }
        
        /// <summary>
        /// Extract version ID from the license.
        /// </summary>
        /// <param name="license">License, which should be a signed license - returns 0 if not valid for example.</param>
        /// <returns>Version number</returns>
        public static byte GetLicenseVersionID(string license)
        {
            // 3 bytes cover the marker and version, so only the first 4 base64 characters are
            // decoded.
            return GetLicenseVersionID(UnpackLicense(license, 3));
        }

        /// <summary>
        /// Extract license version ID from the given byte array.
        /// </summary>
        /// <param name="data">Raw decoded data</param>
        /// <returns>Version ID</returns>
        public static byte GetLicenseVersionID(byte[] data)
        {
            // Index 2 is the version byte written by both Create methods. Null or short data
            // throws.
            return data[2];
        }

		/// <summary>
		/// Generate new keys
		/// </summary>
		/// <param name="keyBits">Size of the key</param>
		/// <param name="publicKey">XML string for public key</param>
		/// <param name="secretKey">XML string for a private license signing key</param>
		public static void GenerateNewKeys( int keyBits, out string publicKey, out string secretKey )
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider( keyBits );
            RSAPKCS1SignatureFormatter RSAFormatter = new RSAPKCS1SignatureFormatter( rsa );
            // The public XML holds only the modulus and exponent. The secret XML adds the private
            // parameters needed by Sign and Decrypt.
            publicKey = rsa.ToXmlString( false );
            secretKey = rsa.ToXmlString( true );
        }
    }
}
