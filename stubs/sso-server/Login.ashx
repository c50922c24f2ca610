<%@ WebHandler Language="C#" Class="Login" %>
// Stand-in for the SSO server's sign-in page (a sign-in service, not rebuilt here): it calls Util's server-side half.
using System.Configuration;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using SSO.Utility;

/// <summary>
/// SSO server stand-in: checks the client's request, signs the user in and hands the client a token
/// </summary>
public class Login : IHttpHandler
{
    #region IHttpHandler Members

    public void ProcessRequest(HttpContext context)
    {
        if (context.Cache[ "System_SSO_PublicKey_All" ] == null)
        {
            var table = new DataTable();
            table.Columns.Add( "Domain" );
            table.Columns.Add( "PublicKey" );
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                if (key.StartsWith( "PublicKey:" ))
                {
                    table.Rows.Add( key.Substring( "PublicKey:".Length ), ConfigurationManager.AppSettings[ key ] );
                }
            }
            context.Cache[ "System_SSO_PublicKey_All" ] = table;
        }

        string req = context.Request[ "req" ];
        RSACryptoServiceProvider cryptoService = new RSACryptoServiceProvider();
        cryptoService.FromXmlString( Util.GetPublicKeyByDomain() );
        if (!cryptoService.VerifyData( Encoding.UTF8.GetBytes( req ), new SHA1CryptoServiceProvider(), Util.FromUrlSafeBase64( context.Request[ "sign" ] ) ))
        {
            context.Response.StatusCode = 403;
            return;
        }

        #region session#address#host#page
        string strSSOPrivateKey = ConfigurationManager.AppSettings[ "SSOPrivateKey" ];
        string[] data = Util.DecryptString( Util.FromUrlSafe( req ), 1024, strSSOPrivateKey ).Split( '#' );
        #endregion

        HttpCookie cookie = context.Request.Cookies[ "SSOAuth" ];
        string user = cookie != null ? Util.DecryptString( Util.FromUrlSafe( cookie.Value ), 1024, strSSOPrivateKey ) : context.Request.Form[ "user" ];
        if (string.IsNullOrEmpty( user ))
        {
            context.Response.Write( "<form method=\"post\"><input name=\"user\" /><input type=\"submit\" value=\"Sign in\" /></form>" );
            return;
        }
        context.Response.Cookies.Add( new HttpCookie( "SSOAuth", Util.GenerateAuthDataCookie( user ) ) );
        string page = context.Request[ "continue" ];
        context.Response.Redirect( page + (page.Contains( "?" ) ? "&" : "?") + Util.GenerateTokenLogin( data[ 0 ] + "#" + data[ 1 ] + "#" + user ).Substring( 1 ) );
    }

    public bool IsReusable
    {
        get { return false; }
    }

    #endregion
}
