<%@ WebHandler Language="C#" Class="Logout" %>
// Stand-in for the SSO server's sign-out page (a sign-in service, not rebuilt here).
using System;
using System.Web;

/// <summary>
/// SSO server stand-in: ends its own sign-in and signs each client site out through its SSOAgent.ashx
/// </summary>
public class Logout : IHttpHandler
{
    #region IHttpHandler Members

    public void ProcessRequest(HttpContext context)
    {
        context.Response.Cookies.Add( new HttpCookie( "SSOAuth" ) { Expires = DateTime.Now.AddYears( -1 ) } );
        context.Response.Write( "<p>Signed out</p><img src=\"http://localhost:8080/SSOAgent.ashx\" />" );
    }

    public bool IsReusable
    {
        get { return false; }
    }

    #endregion
}
