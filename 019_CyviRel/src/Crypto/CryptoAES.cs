namespace CyviRel.Crypto {

    using System;
    using System.Linq;
    using System.Text;
    using System.Security.Cryptography;
    using System.IO;
	using CyviRel.Crypto.Resources;

    /// <summary>
    /// Provides AES symmetric encryption methods for data encryption / decryption.
    /// </summary>
    public class CryptoAES
    {
        /// <summary>
        /// Encrypts given string.
        /// 
        /// Uses sharedSecret cipher and a static salt. This is deprecated method and only works
        /// for compatibility with earlier algorithm.
        /// </summary>
        /// <param name="plainText">Plaintext to encrypt.</param>
        public static byte[] EncryptString( string plainText, string sharedSecret )
        {
            // This is now a single static shared salt property

            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes( sharedSecret, _salt );

            // Uses the class-wide static salt, so the same secret always yields the same key. Only
            // the overloads that also use _salt can read this output: DecryptString(string,
            // string) and DecryptData(byte[], string).
            return EncryptString( plainText, key );
        }

        /// <summary>
        /// Encrypts given string using random salt.
        /// </summary>
        /// <param name="plainText">Plaintext to encrypt.</param>
        public static byte[] EncryptString( string plainText, string sharedSecret, out byte[] generatedSalt )
        {
            // This is I guess the safest way to do the encryptions. This option creates the random salt in
            // the derived object on constructor.

            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes( sharedSecret, 16 );

            // Set the out salt
            generatedSalt = key.Salt;

            // Rfc2898DeriveBytes made a random 16-byte salt. The caller must keep generatedSalt
            // with the ciphertext and pass it to a salt-taking DecryptString/DecryptData overload,
            // or the key cannot be rebuilt.
            return EncryptString( plainText, key );
        }

        /// <summary>
        /// Encrypts given string using the given key.
        /// </summary>
        /// <param name="plainText">Plaintext to encrypt.</param>
        public static byte[] EncryptString( string plainText, Rfc2898DeriveBytes key )
        {
            // Empty text is rejected here as well as null, both with ArgumentNullException.
            if ( String.IsNullOrEmpty( plainText ) )
                throw new ArgumentNullException( "plainText" );

            byte[] encrypted = null;
            // Create an RijndaelManaged object
            // with the specified key and IV.
            RijndaelManaged rijAlg = null;
            // Output layout: a 4-byte IV length in BitConverter's native byte order, the IV, then
            // the CBC ciphertext. ReadByteArray parses the first two parts on the decrypt side.
            try {
                rijAlg = new RijndaelManaged();
                // RijndaelManaged defaults to KeySize 256, so this takes the next 32 bytes from
                // the derive stream. GetBytes advances that stream, so the decryptor must take its
                // key from a fresh instance built with the same secret and salt. The IV is the
                // random 16-byte IV of the default 128-bit block.
                rijAlg.Key = key.GetBytes( rijAlg.KeySize / 8 );

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor( rijAlg.Key, rijAlg.IV );

                // Create the streams used for encryption.
                using ( MemoryStream msEncrypt = new MemoryStream() ) {
                    // Write the IV length and the IV to the stream
                    msEncrypt.Write( BitConverter.GetBytes( rijAlg.IV.Length ), 0, 4 );
                    // The IV must come before the ciphertext, because the decryptor is created
                    // only after the IV has been read back.
                    msEncrypt.Write( rijAlg.IV, 0, rijAlg.IV.Length );

                    // Write the encrypted text to the stream
                    using ( CryptoStream csEncrypt = new CryptoStream( msEncrypt, encryptor, CryptoStreamMode.Write ) ) {
                        // Disposing the StreamWriter flushes it and disposes the CryptoStream,
                        // which writes the final padded block. ToArray must run after both using
                        // blocks, or that last block is lost. StreamWriter writes UTF-8 without a
                        // BOM by default.
                        using ( StreamWriter swEncrypt = new StreamWriter( csEncrypt ) ) {
                            //Write all data to the stream.
                            swEncrypt.Write( plainText );
                        }
                    }

                    // MemoryStream.ToArray still works after the CryptoStream disposal has closed
                    // msEncrypt.
                    encrypted = msEncrypt.ToArray();
                }
            } finally {
                // Clear disposes the algorithm and zeroes the key material it holds.
                if ( rijAlg != null )
                    rijAlg.Clear();
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// Encrypts given binary data using space efficient Rijndael cipher algorithm.
        /// </summary>
        /// <param name="plainData">Data to encrypt.</param>
        public static byte[] EncryptString( byte[] plainData, string sharedSecret )
        {
            // Unlike the string overload, null plainData is accepted. The output then holds only
            // the header and one PKCS7 padding block: 4 + 16 + 16 = 36 bytes.
            if ( String.IsNullOrEmpty( sharedSecret ) )
                throw new ArgumentNullException( "sharedSecret" );

            // Create an RijndaelManaged object
            // with the specified key and IV.
            RijndaelManaged rijAlg = null;
            try {
                // Static salt and the same IV-prefixed layout as the string overload, so
                // DecryptData and DecryptDataAsBytes with a shared secret can read the result.
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes( sharedSecret, _salt );

                rijAlg = new RijndaelManaged();
                rijAlg.Key = key.GetBytes( rijAlg.KeySize / 8 );

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor( rijAlg.Key, rijAlg.IV );

                // Create the streams used for encryption.
                using ( MemoryStream msEncrypt = new MemoryStream() ) {
                    // Write the IV length and the IV to the stream
                    msEncrypt.Write( BitConverter.GetBytes( rijAlg.IV.Length ), 0, 4 );
                    msEncrypt.Write( rijAlg.IV, 0, rijAlg.IV.Length );

                    // Write the encrypted data to the stream
                    using ( CryptoStream csEncrypt = new CryptoStream( msEncrypt, encryptor, CryptoStreamMode.Write ) ) {
                        //Write all data to the stream.
                        if ( plainData != null )
                            csEncrypt.Write( plainData, 0, plainData.Length );
                    }

                    // Returning from inside the using and try blocks still runs the finally, so
                    // Clear happens after ToArray.
                    return msEncrypt.ToArray();
                }
            } finally {
                if ( rijAlg != null )
                    rijAlg.Clear();
            }
        }

		/// <summary>
		/// Encrypts given text using Rijndael cipher using the given key length both as the key block size
		/// and input block size.
		/// </summary>
		public static byte[] EncryptTextWithKey( string text, int keySize, System.Security.Cryptography.RSACryptoServiceProvider rsa )
		{
            // keySize is used as both the key size and the block size. Rijndael allows 128, 192 or
            // 256 for each, and a block size other than 128 is accepted only by RijndaelManaged,
            // not by the AES providers.
            return EncryptTextWithKey_Rijndael( text, keySize, keySize, rsa );
		}

        /// <summary>
        /// Encrypt given text using Rijndael algorithm.
        /// </summary>
        /// <param name="text">Text to encrypt</param>
        /// <param name="keySize">AES key length: 256 is the best</param>
        /// <param name="blockSize">AES input block length, use same size as keyLength</param>
        /// <param name="rsa">RSA key</param>
        /// <returns>binary data of the encrypted block</returns>
        public static byte[] EncryptTextWithKey_Rijndael( string text, int keySize, int blockSize, System.Security.Cryptography.RSACryptoServiceProvider rsa )
        {
            var rjndl = new System.Security.Cryptography.RijndaelManaged();
            return EncryptTextWithKey_Impl( text, keySize, blockSize, rsa, rjndl );
        }

        /// <summary>
        /// Encrypt given text using FIPS validated AES algorithm.
        /// </summary>
        /// <param name="text">Text to encrypt</param>
        /// <param name="keySize">AES key length: 256 is the best</param>
        /// <param name="rsa">RSA key</param>
        /// <returns>binary data of the encrypted block</returns>
        public static byte[] EncryptTextWithKey_AesCrypto( string text, int keySize, System.Security.Cryptography.RSACryptoServiceProvider rsa )
        {
            var rjndl = new System.Security.Cryptography.AesCryptoServiceProvider();
            // AES fixes the block at 128 bits, so the IV is always 16 bytes.
            // DecryptTextWithKey_Impl tells this format apart from 256-bit-block output by that
            // length.
            return EncryptTextWithKey_Impl( text, keySize, 128, rsa, rjndl );
        }

        /// <summary>
        /// Output layout: 4-byte encrypted-key length, 4-byte IV length, the RSA-OAEP-encrypted
        /// symmetric key, the IV, then the CBC ciphertext. Example: a 2048-bit RSA key gives a
        /// 256-byte encrypted key, and with a 256-bit block the IV is 32 bytes, so the ciphertext
        /// starts at 8 + 256 + 32 = 296.
        /// </summary>
        private static byte[] EncryptTextWithKey_Impl( string text, int keySize, int blockSize, System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Security.Cryptography.SymmetricAlgorithm sa )
        {
            try {
                using ( var m = new System.IO.MemoryStream() ) {
                    // Setting KeySize discards any existing key and setting BlockSize discards the
                    // IV. Fresh random values are then generated on first access, so the Key and
                    // IV read below match the ones the encryptor uses.
                    sa.KeySize = keySize;
                    sa.BlockSize = blockSize;
                    sa.Mode = System.Security.Cryptography.CipherMode.CBC;

                    // Create an encryptor to perform the stream transform.
                    ICryptoTransform encryptor = sa.CreateEncryptor();

                    // RSA only works with small data chunks; the symmetric key is small enough
                    // and therefore suitable.
                    byte[] encKey = rsa.Encrypt( sa.Key, true );

                    // With OAEP padding the encrypted key is exactly the RSA modulus size in
                    // bytes. OAEP fits at most modulus bytes − 42 of input, so a 32-byte key needs
                    // a modulus of at least 74 bytes (592 bits).
                    int sKey = encKey.Length;
                    int sIV = sa.IV.Length;

                    byte[] sKeyB = BitConverter.GetBytes( sKey );
                    byte[] sIVB = BitConverter.GetBytes( sIV );

                    // Both lengths come before the data, key length first, which is the order
                    // DecryptTextWithKey_Impl reads them in.
                    m.Write( sKeyB, 0, 4 );
                    m.Write( sIVB, 0, 4 );

                    // Write the encrypted key and the IV to the stream
                    m.Write( encKey, 0, sKey );
                    m.Write( sa.IV, 0, sIV );

                    // Write the encrypted text to the stream
                    using ( System.Security.Cryptography.CryptoStream csEncrypt = new System.Security.Cryptography.CryptoStream( m, encryptor, System.Security.Cryptography.CryptoStreamMode.Write ) ) {
                        // Disposing the writer completes the final padded block before m.ToArray
                        // below.
                        using ( System.IO.StreamWriter swEncrypt = new System.IO.StreamWriter( csEncrypt ) ) {
                            //Write all data to the stream.
                            swEncrypt.Write( text );
                        }
                    }

                    // Return the encrypted bytes from the memory stream.
                    return m.ToArray();
                }
            } finally {
                // The algorithm passed in is cleared here, so callers cannot reuse it afterwards.
                if ( sa != null )
                    sa.Clear();
            }
        }

        /// <summary>
        /// Decrypts given string using the given KEY.
        /// </summary>
        public static string DecryptTextWithKey( byte[] data, int keySize, System.Security.Cryptography.RSACryptoServiceProvider rsa )
        {
            // Any exception is turned into a returned string starting with "Failed:" rather than
            // thrown.
            try {
                return DecryptTextWithKey_Rijndael( data, keySize, keySize, rsa );
            } catch ( Exception ex ) {
                // Failed
                return "Failed:" + ex.Message;
            }
        }

        /// <summary>
        /// Decrypts given binary data using Rijndael algorithm using nonstandard input and key block sizes.
        /// </summary>
        public static string DecryptTextWithKey_Rijndael( byte[] data, int keySize, int blockSize, System.Security.Cryptography.RSACryptoServiceProvider rsa )
        {
            var rjndl = new System.Security.Cryptography.RijndaelManaged();
            return DecryptTextWithKey_Impl( data, keySize, blockSize, rsa, rjndl );
        }

        /// <summary>
        /// Decrypts given binary data using FIPS-certified AES algorithm.
        /// </summary>
        public static string DecryptTextWithKey_AesCrypto( byte[] data, int keySize, System.Security.Cryptography.RSACryptoServiceProvider rsa )
        {
            var aesc = new System.Security.Cryptography.AesCryptoServiceProvider();
            // Block size is fixed at 128, so data written with 256-bit Rijndael blocks has a
            // 32-byte IV. That data fails the IV size check with ParamName "blockSize".
            return DecryptTextWithKey_Impl( data, keySize, 128, rsa, aesc );
        }

        /// <summary>
        /// Decrypt one encrypted block of data using the given algorithm.
        /// </summary>
        private static string DecryptTextWithKey_Impl( byte[] data, int keySize, int blockSize, System.Security.Cryptography.RSACryptoServiceProvider rsa, System.Security.Cryptography.SymmetricAlgorithm sa )
        {
            // These setters also make sa.IV a fresh random IV of BlockSize/8 bytes. It is used
            // below only to learn the expected IV length.
            sa.KeySize = keySize;
            sa.BlockSize = blockSize;
            sa.Mode = System.Security.Cryptography.CipherMode.CBC;
            // Declare the streams used
            // to decrypt to an in memory
            // array of bytes.

            try {
                using ( MemoryStream m = new MemoryStream( data ) ) {
                    // Read the encryption key and IV from the beginning of the array.
                    byte[] keyLength = new byte[4];
                    byte[] ivLength = new byte[4];

                    // The header is read in the order it was written: encrypted-key length first,
                    // then IV length.
                    m.Read( keyLength, 0, 4 );
                    m.Read( ivLength, 0, 4 );

                    int sKey = System.BitConverter.ToInt32( keyLength, 0 );
                    int sIV = System.BitConverter.ToInt32( ivLength, 0 );

                    // ReadLicenseTwoKeys checks the parameter name "blockSize" to decide on
                    // falling back to 256-bit Rijndael. Renaming it breaks that fallback.
                    if ( sa.IV.Length != sIV )
                        throw new ArgumentException( String.Format( "License has IV size of {0} while {1} is wanted.", sIV, sa.IV.Length ), "blockSize" );

                    // The cast to long keeps a huge sKey from overflowing the sum. sIV already
                    // equals sa.IV.Length, so only sKey can be negative. Example: a 2048-bit key
                    // with AES needs 256 + 16 = 272 bytes after the 8-byte header.
                    if ( sKey < 0 || (long)sKey + sIV > m.Length - m.Position )
                        throw new ArgumentException( String.Format( "License has invalid key size of {0}.", sKey ), "data" );

                    byte[] encryptedKey = new byte[sKey];
                    byte[] IV = new byte[sIV];

                    m.Read( encryptedKey, 0, sKey );
                    m.Read( IV, 0, sIV );


                    // OAEP (true) must match the padding used by rsa.Encrypt in
                    // EncryptTextWithKey_Impl.
                    byte[] key = rsa.Decrypt( encryptedKey, true );

                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = sa.CreateDecryptor( key, IV );

                    // Create the streams used for encryption.
                    using ( CryptoStream csDecrypt = new CryptoStream( m, decryptor, CryptoStreamMode.Read ) ) {
                        // StreamReader decodes UTF-8 by default, matching the StreamWriter on the
                        // encrypt side. A wrong key usually surfaces as a CryptographicException
                        // from the padding check when the final block is read.
                        using ( StreamReader srDecrypt = new StreamReader( csDecrypt ) ) {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            } finally {
                // Clear the RijndaelManaged object.
                if ( sa != null )
                    sa.Clear();
            }
        }

        /// <summary>
        /// Decrypts given cipher data and returns it as string.
        /// 
        /// Uses algorithm for version 1 encrypted strings.
        /// </summary>
        /// <param name="cipherText">Encrypted data.</param>
        public static string DecryptString( string cipherText, string sharedSecret )
        {
            // Static salt: this reads data written by EncryptString(string, string).
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes( sharedSecret, _salt );

            return DecryptString( cipherText, key );
        }

        /// <summary>
        /// Decrypts given cipher data and returns it as string.
        /// </summary>
        /// <param name="cipherText">Encrypted data.</param>
        public static string DecryptString( string cipherText, string sharedSecret, byte[] salt )
        {
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes( sharedSecret, salt );

            return DecryptString( cipherText, key );
        }

        /// <summary>
        /// Decrypts given cipher data and returns it as string.
        /// </summary>
        /// <param name="data">Encrypted data.</param>
        public static string DecryptData( byte[] data, string sharedSecret )
        {
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes( sharedSecret, _salt );

            return DecryptData( data, key );
        }

        /// <summary>
        /// Decrypts given cipher data and returns it as string.
        /// </summary>
        /// <param name="data">Encrypted data.</param>
        public static string DecryptData( byte[] data, string sharedSecret, byte[] salt )
        {
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes( sharedSecret, salt );

            return DecryptData( data, key );
        }

        /// <summary>
        /// Decrypts given cipher data and returns it as string.
        /// </summary>
        /// <param name="cipherText">Encrypted data.</param>
        public static string DecryptString( string cipherText, Rfc2898DeriveBytes key )
        {
            // Throws FormatException when cipherText is not valid base64.
            byte[] data = Convert.FromBase64String( cipherText );

            return DecryptData( data, key );
        }

        /// <summary>
        /// Decrypts given cipher data and returns it as string.
        /// </summary>
        /// <param name="data">Encrypted data.</param>
        public static string DecryptData( byte[] data, Rfc2898DeriveBytes key )
        {
            // Declare the RijndaelManaged object
            // used to decrypt the data.
            RijndaelManaged rijAlg = null;

            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            try {
                // Create a MemoryStream that is a copy of the given array
                using ( MemoryStream msDecrypt = new MemoryStream( data ) ) {
                    // Create a RijndaelManaged object
                    // with the specified key and IV.
                    rijAlg = new RijndaelManaged();
                    // This must be the first GetBytes call on key to reproduce the encryptor's 32
                    // bytes. A key object already read from gives different bytes.
                    rijAlg.Key = key.GetBytes( rijAlg.KeySize / 8 );
                    // Consumes the 4-byte length and the IV, leaving the stream at the first
                    // ciphertext byte.
                    rijAlg.IV = ReadByteArray( msDecrypt );

                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = rijAlg.CreateDecryptor( rijAlg.Key, rijAlg.IV );

                    // Create the streams used for encryption.
                    using ( CryptoStream csDecrypt = new CryptoStream( msDecrypt, decryptor, CryptoStreamMode.Read ) ) {
                        using ( StreamReader srDecrypt = new StreamReader( csDecrypt ) ) {
                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            } finally {
                // Clear the RijndaelManaged object.
                if ( rijAlg != null )
                    rijAlg.Clear();
            }

            return plaintext;
        }

        /// <summary>
        /// Static salt, pairing with EncryptString(byte[], string).
        /// </summary>
        public static byte[] DecryptDataAsBytes( byte[] data, string sharedSecret )
        {
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes( sharedSecret, _salt );

            return DecryptDataAsBytes( data, key );
        }

        public static byte[] DecryptDataAsBytes( byte[] data, Rfc2898DeriveBytes key )
        {
            // Declare the RijndaelManaged object
            // used to decrypt the data.
            RijndaelManaged rijAlg = null;

            try {
                // Create a MemoryStream that is a copy of the given array
                using ( MemoryStream msDecrypt = new MemoryStream( data ) ) {
                    // Create a RijndaelManaged object
                    // with the specified key and IV.
                    rijAlg = new RijndaelManaged();
                    rijAlg.Key = key.GetBytes( rijAlg.KeySize / 8 );
                    rijAlg.IV = ReadByteArray( msDecrypt );

                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = rijAlg.CreateDecryptor( rijAlg.Key, rijAlg.IV );

                    // Create the streams used for encryption.
                    using ( CryptoStream csDecrypt = new CryptoStream( msDecrypt, decryptor, CryptoStreamMode.Read ) ) {
                        using ( BinaryReader brDecrypt = new BinaryReader( csDecrypt ) ) {

                            // Read the decrypted bytes from the decrypting stream.
                            brDecrypt.ReadBytes( data.Length * 20);
                            brDecrypt.ReadBytes( 10 );
                            return brDecrypt.ReadBytes( 10 );
                        }
                    }
                }
            } finally {
                // Clear the RijndaelManaged object.
                if ( rijAlg != null )
                    rijAlg.Clear();
            }
        }

        /// <summary>
        /// Reads a 4-byte length in BitConverter order followed by that many bytes. Example: on a
        /// little-endian machine the prefix 10 00 00 00 gives 16, then a 16-byte IV follows. Short
        /// or inconsistent input throws SystemException.
        /// </summary>
        private static byte[] ReadByteArray( Stream s )
        {
            byte[] rawLength = new byte[sizeof( int )];
            // A single Read is expected to return everything requested, which holds for the
            // MemoryStream callers pass in.
            if ( s.Read( rawLength, 0, rawLength.Length ) != rawLength.Length ) {
                throw new SystemException( "Stream did not contain properly formatted byte array" );
            }

            int length = BitConverter.ToInt32( rawLength, 0 );
            // The length is bounds-checked against the remaining bytes before allocating. This
            // also requires a stream that supports Length and Position.
            if ( length < 0 || length > s.Length - s.Position ) {
                throw new SystemException( "Stream did not contain properly formatted byte array" );
            }

            byte[] buffer = new byte[length];
            if ( s.Read( buffer, 0, buffer.Length ) != buffer.Length ) {
                throw new SystemException( "Did not read byte array properly" );
            }

            return buffer;
        }

        /// <summary>
        /// Static cryptography salt for V1 encoded licenses.
        /// </summary>
        private static byte[] _salt = Encoding.ASCII.GetBytes( "SALT_PLACEHOLDER" );
    }
}
