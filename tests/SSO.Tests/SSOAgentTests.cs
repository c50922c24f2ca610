/*
 * Sends a cookieless GET to the client site's SSOAgent.ashx and expects a one-byte JPEG whose
 * Set-Cookie empties .MONOAUTH with an expiry already past, so loading the image signs the browser
 * out.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace SSO.Tests
{
    /// <summary>
    /// SSOAgent.ashx, over HTTP against the client site that start.sh runs
    /// </summary>
    public class SSOAgentTests
    {
        [Fact]
        public async Task SignsOutWithOneByteImage()
        {
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync( "http://localhost:8080/SSOAgent.ashx" );
                Assert.Equal( 200, (int)response.StatusCode );
                Assert.Equal( "image/jpeg", response.Content.Headers.ContentType.MediaType );
                Assert.Single( await response.Content.ReadAsByteArrayAsync() );
                var cookie = response.Headers.GetValues( "Set-Cookie" ).Single( c => c.StartsWith( ".MONOAUTH=;" ) );
                // Takes the expires attribute up to the next semicolon; if it is absent, the value
                // is empty and DateTime.Parse throws, which fails the test.
                var expires = Regex.Match( cookie, "expires=([^;]+)" ).Groups[ 1 ].Value;
                Assert.True( DateTime.Parse( expires ) < DateTime.Now );
            }
        }
    }
}
