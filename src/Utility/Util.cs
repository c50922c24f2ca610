/*
 * Builds and checks the RSA-based query strings of a single sign-on exchange. Keys are read as RSA
 * XML from appSettings, or, for client keys, from a cached table, and ciphertext and signatures
 * are made URL-friendly by swapping '+' and '/' for '-' and '_'. GenerateSSOLoginUrl appends the
 * encrypted, signed request from GenerateRequestLogin. GenerateTokenLogin encrypts data for the
 * key that GetPublicKeyByDomain finds and signs it, VerifySSOToken checks such a signature, and
 * SetLocalCookie decrypts a token through DecryptSSOToken before issuing the forms cookie.
 * EncryptString and DecryptString define the chunked RSA text format all of these share, and most
 * members need HttpContext.Current with session, request and cache available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Configuration;
using System.Web.Security;
using System.Web;
using System.Data;
using System.Collections;

namespace SSO.Utility
{
    /// <summary>
    /// SSO Client Utility
    /// </summary>
    public class Util
    {
        #region Method public
        /// <summary> 
        /// 將 byte[] 轉換成 url safe base64 字串
        /// </summary>
        /// <param name="input">byte[]</param>
        /// <returns>url safe base64字串</returns>
        public static string ToUrlSafeBase64(byte[] input)
        {
            // Only '+' and '/' are swapped and '=' padding stays, so FromUrlSafeBase64 reverses
            // the result exactly.
            return Convert.ToBase64String( input ).Replace( '+', '-' ).Replace( '/', '_' );
        }

        /// <summary> 
        /// 將標準字串轉換成url安全的字串
        /// </summary>
        /// <param name="input">標準字串</param>
        /// <returns>返回url safe字串</returns>
        public static string ToUrlSafe(string input)
        {
            // Applied to text that is already Base64, such as EncryptString output; FromUrlSafe
            // undoes it.
            return input.Replace( '+', '-' ).Replace( '/', '_' );
        }

        /// <summary> 
        /// 將url safe base64 字串轉回byte[]
        /// </summary>
        /// <param name="input">url safe base64 字串</param>
        /// <returns>返回byte[]</returns>
        public static byte[] FromUrlSafeBase64(string input)
        {
            return Convert.FromBase64String( input.Replace( '-', '+' ).Replace( '_', '/' ) );
        }

        /// <summary> 
        /// 將url safe 字串轉回標準字串
        /// </summary>
        /// <param name="input">url safe 字串</param>
        /// <returns>標準字串</returns>
        public static string FromUrlSafe(string input)
        {
            return input.Replace( '-', '+' ).Replace( '_', '/' );
        }

        /// <summary>
        /// 生成登入請求字串
        /// </summary>
        /// <returns>請求字串參數</returns>
        public static string GenerateRequestLogin()
        {
            // The plain payload has four '#'-separated fields: session ID, client address, host,
            // and the current absolute URI in url-safe form.
            string key = HttpContext.Current.Session.SessionID
                + "#" + HttpContext.Current.Request.UserHostAddress
                + "#" + HttpContext.Current.Request.Url.Host
                + "#" + Util.ToUrlSafe(HttpContext.Current.Request.Url.AbsoluteUri);

            string strUrl;
            string strResult;
            string strSSOPrivateKey;
            string strSSOPublicKeyPair;
            strResult = string.Empty;
            strSSOPrivateKey = System.Configuration.ConfigurationManager.AppSettings[ "EncryptionPrivateKey" ];
            strSSOPublicKeyPair = System.Configuration.ConfigurationManager.AppSettings[ "SSOPublicKey" ];
            // Encrypted with the SSOPublicKey setting, while the signature below uses the separate
            // EncryptionPrivateKey setting.
            strUrl = ToUrlSafe( EncryptString( key, 1024, strSSOPublicKeyPair ) );
            strResult = "&req=" + strUrl;
            System.Security.Cryptography.RSACryptoServiceProvider cryptoService = new System.Security.Cryptography.RSACryptoServiceProvider();
            cryptoService.FromXmlString( strSSOPrivateKey );
            // The signature covers the UTF-8 bytes of the url-safe ciphertext text, not the raw
            // ciphertext, so a verifier must check it against the req value exactly as received.
            strResult = strResult + "&sign=" + Util.ToUrlSafeBase64( cryptoService.SignData( System.Text.Encoding.UTF8.GetBytes( strUrl ), new SHA1CryptoServiceProvider() ) );
            // The result starts with '&', so it follows an existing query parameter, as in
            // GenerateSSOLoginUrl.
            strResult = strResult + "&domain=" + HttpContext.Current.Request.Url.Host;
            return strResult;
        }

        /// <summary>
        /// 透過 domain 值取得對應 PublicKey
        /// </summary>
        public static string GetPublicKeyByDomain()
        {
            // Expects a DataTable with Domain and PublicKey columns under this cache key; every
            // empty-string return below means no key was found.
            var tempData = HttpContext.Current.Cache[ "System_SSO_PublicKey_All" ] as DataTable;
            if (tempData == null)
            {
                return string.Empty;
            }
            else
            {
                var domain = HttpContext.Current.Request[ "domain" ];
                if (string.IsNullOrEmpty( domain ))
                {
                    return string.Empty;
                }
                else
                {
                    if (domain.StartsWith( "www." ))
                    {
                        domain = domain.Replace( "www.", "" );
                    }
                    // Single quotes are doubled because the value sits inside a DataTable.Select
                    // string literal; with duplicate domains only the first row is used.
                    var foundedRow = tempData.Select( string.Format( "Domain = '{0}'", domain.Replace( "'", "''" ) ) );
                    if (foundedRow.Length > 0)
                    {
                        return foundedRow[ 0 ][ "PublicKey" ].ToString();
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
        }

        /// <summary> 
        /// 生成SSO登入的驗證字串
        /// </summary>
        /// <param name="clientData">要加密的字串</param>
        public static string GenerateTokenLogin(string clientData)
        {
            // The key depends on the request's domain parameter, so the token can be decrypted
            // only with the private key matching that domain's row.
            string strSSOClientPublicKeyPair = GetPublicKeyByDomain();
            string strSSOPrivateKey;
            string strSSOToken;
            strSSOPrivateKey = System.Configuration.ConfigurationManager.AppSettings[ "SSOPrivateKey" ];
            strSSOToken = string.Empty;
            var encryptToken = ToUrlSafe( EncryptString( clientData, 1024, strSSOClientPublicKeyPair ) );
            strSSOToken = "&token=" + encryptToken;
            System.Security.Cryptography.RSACryptoServiceProvider cryptoService = new System.Security.Cryptography.RSACryptoServiceProvider();
            cryptoService.FromXmlString( strSSOPrivateKey );
            // Signed with SSOPrivateKey over the url-safe ciphertext text, the same form
            // VerifySSOToken hashes.
            strSSOToken = strSSOToken + "&sign=" + ToUrlSafeBase64( cryptoService.SignData( System.Text.Encoding.UTF8.GetBytes( encryptToken ), new SHA1CryptoServiceProvider() ) );
            return strSSOToken;
        }

        public static string GenerateAuthDataCookie(string clientData)
        {
            string strSSOPrivateKey = System.Configuration.ConfigurationManager.AppSettings[ "SSOPrivateKey" ];
            // Encrypts under the SSOPrivateKey XML; RSA encryption uses only its public part, and
            // no signature is added.
            return ToUrlSafe( EncryptString( clientData, 1024, strSSOPrivateKey ) );
        }
        /// <summary>
        /// 驗證Token - Sender的Data與Sender的Sign檢查
        /// </summary>
        /// <param name="strToken">Sender SSOToken</param>
        /// <param name="strSign">來源 Client 端程式私鑰簽署的 SSOToken</param>
        /// <returns>true / false</returns>
        public static bool VerifySSOToken(string strToken, string strSign)
        {
            System.Security.Cryptography.RSACryptoServiceProvider cryptoService = new System.Security.Cryptography.RSACryptoServiceProvider();
            // The token is hashed as UTF-8 of its url-safe text, matching how the Generate methods
            // sign; only the signature is turned back into bytes.
            byte[] bToken = System.Text.Encoding.UTF8.GetBytes( strToken );
            byte[] bSign = FromUrlSafeBase64( strSign );
            string strSSOPublicKey = System.Configuration.ConfigurationManager.AppSettings[ "SSOPublicKey" ];

            cryptoService.FromXmlString( strSSOPublicKey );

            // A mismatched signature returns false, while a malformed sign value makes
            // Convert.FromBase64String throw earlier.
            return cryptoService.VerifyData( bToken, new SHA1CryptoServiceProvider(), bSign );
        }

        /// <summary>
        /// 解密SSOToken字串
        /// </summary>
        /// <param name="strToken">要解密的Token</param> 
        /// <returns>返回包含使用者ID的字串</returns>
        public static string DecryptSSOToken(string strToken)
        {
            string strSSOPrivateKey;
            strSSOPrivateKey = System.Configuration.ConfigurationManager.AppSettings[ "EncryptionPrivateKey" ];
            // Undoes the url-safe swap, then decrypts with EncryptionPrivateKey.
            return DecryptString( FromUrlSafe( strToken ), 1024, strSSOPrivateKey );
        }

        /// <summary>
        /// 設定Cookie
        /// </summary>
        /// <param name="strToken">SSO Sever回傳的驗證字串</param>
        /// <returns>是否為合法的驗證字串</returns>
        public static bool SetLocalCookie(string strToken)
        {
            string[] data = DecryptSSOToken( strToken ).Split( '#' );
            // Requires at least three '#' fields and a first field equal to this session's ID; for
            // example "abc#x#alice" signs in "alice" only when the session ID is "abc".
            if (data.Length >= 3 && data[ 0 ].Equals( HttpContext.Current.Session.SessionID ))
            {
                // false makes the forms authentication cookie non-persistent.
                FormsAuthentication.SetAuthCookie( data[ 2 ], false );
                return true;
            }
            return false;
        }

        /// <summary>
        /// 產生SSO登入的Url連結
        /// </summary>
        /// <returns>返回登入Url</returns>
        public static string GenerateSSOLoginUrl()
        {
            // The current URL goes URL-encoded into continue, followed by the req, sign and domain
            // parameters from GenerateRequestLogin.
            return ConfigurationManager.AppSettings[ "SSOLoginUrl" ] + "?continue=" + HttpUtility.UrlEncode( System.Web.HttpContext.Current.Request.Url.AbsoluteUri ) + Util.GenerateRequestLogin();
        }

        /// <summary>
        /// 驗證使用者是否登入
        /// </summary>
        /// <value>驗證使用者是否登入</value>
        public static bool IsUserLoggedIn
        {
            get
            {
                return HttpContext.Current.User.Identity.IsAuthenticated;
            }
        }

        /// <summary>
        /// 登出SSO server
        /// </summary>
        /// <returns>登出SSO server</returns>
        public static bool SignOut()
        {
            FormsAuthentication.SignOut();
            // Session data is cleared before the redirect because Redirect with true ends the
            // response.
            HttpContext.Current.Session.Clear();

            HttpContext.Current.Response.Redirect( ConfigurationManager.AppSettings[ "SSOLogoutUrl" ], true );
            return true;
        }
        #endregion

        #region Encryption|Decryption methods
        /// <summary>
        /// 加密字串
        /// </summary>
        /// <param name="inputString">要加密的字串</param>
        /// <param name="dwKeySize">金鑰格式</param>
        /// <param name="xmlString">xml建構資訊</param>
        public static string EncryptString(string inputString, int dwKeySize, string xmlString)
        {
            RSACryptoServiceProvider csp = new RSACryptoServiceProvider( dwKeySize );
            csp.FromXmlString( xmlString );
            // At 1024 bits each RSA block is 128 bytes.
            int rsaBufferSize = dwKeySize / 8;
            byte[] inputBuffer = Encoding.UTF8.GetBytes( inputString );
            // OAEP with SHA-1 takes 2 × 20 + 2 = 42 bytes, leaving 86 plaintext bytes per block.
            int bufferSize = rsaBufferSize - 42;
            int totalInputBufferSize = inputBuffer.Length;
            // The loop runs iterations + 1 times: 200 bytes gives 200 / 86 = 2, so chunks of 86,
            // 86 and 28. A length of zero or an exact multiple such as 172 leaves a last empty
            // chunk that is still encrypted into a block.
            int iterations = totalInputBufferSize / bufferSize;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i <= iterations; i++)
            {
                byte[] tempBytes = new byte[(totalInputBufferSize - bufferSize * i) > bufferSize ? bufferSize : totalInputBufferSize - bufferSize * i];
                Buffer.BlockCopy( inputBuffer, bufferSize * i, tempBytes, 0, tempBytes.Length );
                byte[] encryptBytes = csp.Encrypt( tempBytes, true );
                // Each ciphertext block is byte-reversed before Base64 and DecryptString reverses
                // it back, so both must change together.
                Array.Reverse( encryptBytes );
                // Each 128-byte block becomes 172 Base64 characters, and blocks are joined with no
                // separator.
                sb.Append( Convert.ToBase64String( encryptBytes ) );
            }
            return sb.ToString();
        }

        /// <summary>
        /// 解密字串
        /// </summary>
        /// <param name="inputString">要解密的字串</param>
        /// <param name="dwKeySize">金鑰格式</param>
        /// <param name="xmlString">xml建構資訊</param>
        public static string DecryptString(string inputString, int dwKeySize, string xmlString)
        {
            RSACryptoServiceProvider csp = new RSACryptoServiceProvider( dwKeySize );
            csp.FromXmlString( xmlString );
            // 128 is not a multiple of 3, so 128 / 3 = 42 and 42 × 4 + 4 = 172 characters,
            // matching one EncryptString block.
            int base64BlockSize = ((dwKeySize / 8) % 3 != 0) ?
              (((dwKeySize / 8) / 3) * 4) + 4 : ((dwKeySize / 8) / 3) * 4;
            // Any characters past the last full 172-character block are ignored.
            int iterations = inputString.Length / base64BlockSize;
            ArrayList arrayList = new ArrayList();
            for (int i = 0; i < iterations; i++)
            {
                byte[] encryptedBytes = Convert.FromBase64String( inputString.Substring( base64BlockSize * i, base64BlockSize ) );
                Array.Reverse( encryptedBytes );
                arrayList.AddRange( csp.Decrypt( encryptedBytes, true ) );
            }
            // Chunks are joined before UTF-8 decoding, so a character split across a chunk
            // boundary comes back whole.
            return Encoding.UTF8.GetString( arrayList.ToArray( Type.GetType( "System.Byte" ) ) as byte[] );
        }
        #endregion
    }
}
