/*
 * Checks that WebClient_fixed sends the cookies given to its constructor, stores cookies set by a
 * response in Cookies, and reports the final address in ResponseUrl. It also checks that both
 * cookies are carried through a 302 redirect. The server echoes back the Cookie header it
 * received, so each downloaded string shows what was sent.
 */
using System.Net;
using Xunit;

namespace tor2.Tests
{
    public class WebClientFixedTests
    {
        [Fact]
        public void CookiesComeBackGoOutAndFollowTheRedirect()
        {
            using (TestServer server = new TestServer((request, response) =>
            {
                if (request.Url.AbsolutePath == "/logon")
                    response.Headers.Add("Set-Cookie", "token=abc; path=/");
                if (request.Url.AbsolutePath == "/old")
                {
                    response.StatusCode = 302;
                    response.RedirectLocation = "/new";
                }
                return request.Headers["Cookie"] ?? "";
            }))
            {
                WebClient_fixed web = new WebClient_fixed(new CookieCollection { new Cookie("sid", "42", "/", "127.0.0.1") }, false);

                // The first request echoes only sid, because token is set by this response.
                Assert.Equal("sid=42", web.DownloadString(server.Url + "logon"));
                Assert.Equal("abc", web.Cookies["token"].Value);
                Assert.Equal(server.Url + "logon", web.ResponseUrl);

                // The server answers /old with a redirect to /new; the echoed string comes from
                // the /new request.
                string sent = web.DownloadString(server.Url + "old");
                Assert.Equal(server.Url + "new", web.ResponseUrl);
                Assert.Contains("sid=42", sent);
                Assert.Contains("token=abc", sent);
            }
        }
    }
}
