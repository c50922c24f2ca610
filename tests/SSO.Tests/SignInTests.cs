using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace SSO.Tests
{
    /// <summary>
    /// Single sign-on between Default.aspx (localhost:8080) and the stand-in SSO server (localhost:8081), as a browser runs it
    /// </summary>
    public class SignInTests
    {
        private const string Page = "http://localhost:8080/Default.aspx";
        /// <summary>
        /// A new SignInTests instance starts with an empty jar, so it behaves as a different
        /// browser.
        /// </summary>
        private readonly CookieContainer cookies = new CookieContainer();

        private HttpClient Browser(bool followRedirects)
        {
            return new HttpClient( new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = followRedirects } );
        }

        private async Task<string> Text(string url)
        {
            return await Browser( true ).GetStringAsync( url );
        }

        private async Task<string> Location(string url)
        {
            return (await Browser( false ).GetAsync( url )).Headers.Location.ToString();
        }

        /// <summary>the client page's address with the token and sign that the stand-in hands back for user</summary>
        private async Task<string> TokenUrl(string user)
        {
            var form = new FormUrlEncodedContent( new Dictionary<string, string> { { "user", user } } );
            return (await Browser( false ).PostAsync( await Location( Page ), form )).Headers.Location.ToString();
        }

        private static string ChangeOneCharacter(string url, string name)
        {
            // Lands on the value's tenth character: for "sign=0123456789", IndexOf gives 0, adding
            // 4 reaches "=", and adding 10 more reaches '9'.
            int at = url.IndexOf( name + "=" ) + name.Length + 10;
            return url.Substring( 0, at ) + (url[ at ] == 'A' ? 'B' : 'A') + url.Substring( at + 1 );
        }

        [Fact]
        public async Task SignsInAndOutThroughTheSSOServer()
        {
            Assert.Contains( "<form", await Text( Page ) );
            Assert.Contains( "Signed in as alice", await Text( await TokenUrl( "alice" ) ) );

            await Text( "http://localhost:8080/SSOAgent.ashx" );
            Assert.StartsWith( "http://localhost:8081/Login.ashx?", await Location( Page ) );
            Assert.Contains( "Signed in as alice", await Text( Page ) );

            // Location does not follow this hop, so the next line checks only that the client
            // dropped its own sign-in.
            Assert.Equal( "http://localhost:8081/Logout.ashx", await Location( Page + "?logout=1" ) );
            Assert.StartsWith( "http://localhost:8081/Login.ashx?", await Location( Page ) );

            string pageWithQuery = Page + "?next=my-page_1&lang=en";
            Assert.StartsWith( pageWithQuery + "&token=", await Location( await Location( pageWithQuery ) ) );
        }

        [Fact]
        public async Task RefusesChangedSignAndOtherSessionsToken()
        {
            string tokenUrl = await TokenUrl( "alice" );
            Assert.Contains( "Not signed in", await Text( ChangeOneCharacter( tokenUrl, "sign" ) ) );
            Assert.Contains( "Not signed in", await new SignInTests().Text( tokenUrl ) );
        }

        [Fact]
        public async Task SSOServerChecksSignAndDomain()
        {
            string loginUrl = await Location( Page );
            var response = await Browser( true ).GetAsync( ChangeOneCharacter( loginUrl, "sign" ) );
            Assert.Equal( HttpStatusCode.Forbidden, response.StatusCode );
            Assert.Contains( "<form", await Text( loginUrl.Replace( "domain=localhost", "domain=www.localhost" ) ) );
        }
    }
}
