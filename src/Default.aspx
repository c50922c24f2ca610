<%@ Page Language="C#" %>
<%@ Import Namespace="SSO.Utility" %>
<script runat="server">
    /// <summary>
    /// SSO client example: signs in through the SSO server
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        string token = Request[ "token" ];
        string sign = Request[ "sign" ];
        if (Request[ "logout" ] == "1")
        {
            Util.SignOut();
        }
        else if (token != null && sign != null)
        {
            if (Util.VerifySSOToken( token, sign ) && Util.SetLocalCookie( token ))
            {
                Response.Redirect( Request.Url.AbsolutePath );
            }
        }
        else if (!Util.IsUserLoggedIn)
        {
            Response.Redirect( Util.GenerateSSOLoginUrl() );
        }
    }
</script>
<html>
<body>
    <p><%= Util.IsUserLoggedIn ? "Signed in as " + HttpUtility.HtmlEncode( User.Identity.Name ) : "Not signed in" %></p>
    <a href="Default.aspx?logout=1">Sign out</a>
</body>
</html>
