/*
 * Round-trips Util's RSA string encryption with a fresh key, and checks that its URL-safe Base64
 * swaps '+' and '/' while keeping padding.
 */
using System.Security.Cryptography;
using SSO.Utility;
using Xunit;

namespace SSO.Tests
{
    /// <summary>
    /// Util's calls that need no HttpContext
    /// </summary>
    public class UtilTests
    {
        [Fact]
        public void EncryptedTextOfSeveralBlocksDecrypts()
        {
            string key = new RSACryptoServiceProvider( 1024 ).ToXmlString( true );
            // Forty CJK characters plus the ASCII parts make the input long enough to span several
            // blocks.
            string text = new string( '單', 40 ) + "#127.0.0.1#localhost#" + new string( 'x', 60 );
            Assert.Equal( text, Util.DecryptString( Util.EncryptString( text, 1024, key ), 1024, key ) );
        }

        [Fact]
        public void UrlSafeBase64HasNoPlusOrSlash()
        {
            byte[] bytes = { 0xfb, 0xff, 0xbf, 0x01 };
            string safe = Util.ToUrlSafeBase64( bytes );
            // Standard Base64 of fb ff bf is "+/+/", so "-_-_" shows both swaps and "AQ==" shows
            // the padding is kept.
            Assert.Equal( "-_-_AQ==", safe );
            Assert.Equal( bytes, Util.FromUrlSafeBase64( safe ) );
        }
    }
}
