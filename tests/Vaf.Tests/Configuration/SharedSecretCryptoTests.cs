using System;
using CyviRel.Crypto;
using Xunit;

namespace Vaf.Tests.Configuration
{
	public class SharedSecretCryptoTests
	{
		[Fact]
		public void LicenceDataOpensOnlyWithItsSecretAndSalt()
		{
			var sealedData = CryptoAES.EncryptString( "{\"licensedTo\":\"Sample Ltd\"}", "shared secret", out var salt );

			Assert.Equal( "{\"licensedTo\":\"Sample Ltd\"}", CryptoAES.DecryptData( sealedData, "shared secret", salt ) );
			string opened = null;
			try { opened = CryptoAES.DecryptData( sealedData, "another secret", salt ); }
			catch( Exception ) { }
			Assert.NotEqual( "{\"licensedTo\":\"Sample Ltd\"}", opened );
			Assert.ThrowsAny<Exception>( () => CryptoAES.EncryptString( "", "shared secret", out salt ) );
			Assert.False( CryptoRSA.TestKey( "<RSAKeyValue><Modulus>" ) );
		}
	}
}
