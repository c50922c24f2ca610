/*
 * Signs the caller out of forms authentication, then answers with a one-byte image/jpeg body and
 * ends the response; IsReusable is false, so ASP.NET does not share an instance between requests.
 */
using System.Web;
using System.Web.Security;

namespace SSO
{
    /// <summary>
    /// SSO
    /// </summary>
    public class SSOAgent : IHttpHandler
    {
        #region IHttpHandler Members

        public void ProcessRequest(HttpContext context)
        {
            #region 退出登入
            FormsAuthentication.SignOut();
            #endregion
            context.Response.Clear();
            context.Response.ContentType = "image/jpeg";
            context.Response.BinaryWrite(new byte[1]);
            context.Response.End();
        }

        public bool IsReusable
        {
            get { return false; }
        }

        #endregion
    }
}
