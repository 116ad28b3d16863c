/*
 * Checks the page helpers of TrackerViewClass against fixed text and a local TestServer.
 * ReplaceUnicode decodes entities, and when a page only sets document.cookie it stores the cookie
 * and loads the page again. GetCapchaLink finds the captcha image and fills the hidden logon
 * fields as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using Xunit;

namespace tor2.Tests
{
    public class PageHelpersTests
    {
        [Fact]
        public void ReplaceUnicodeDecodesTheEntities()
        {
            CookieCollection cookies = new CookieCollection();
            // &nbsp; becomes a space, the dash becomes '-', <wbr> is removed, and the numeric
            // entities decode to letters.
            Assert.Equal("\"Фильм\" 1-2 & Пр",
                TrackerViewClass.ReplaceUnicode("&quot;Фильм&quot;&nbsp;1–<wbr>2 &amp; &#1055;&#1088;", cookies, "http://127.0.0.1/", false));
            // A page with no cookie script leaves the collection untouched.
            Assert.Empty(cookies);
        }

        [Fact]
        public void DocumentCookieIsSetAndThePageLoadedAgain()
        {
            // The server returns the content only to requests carrying guard=ok; any other request
            // gets a script that sets it.
            using (TestServer server = new TestServer((request, response) =>
                (request.Headers["Cookie"] ?? "").Contains("guard=ok")
                    ? "<p>page &amp; content</p>"
                    : "<script>document.cookie='guard=ok; max-age=3600; path=/';</script>"))
            {
                CookieCollection cookies = new CookieCollection();
                // The first download lacks the cookie, so it returns the script page.
                string guard = new WebClient_fixed(cookies, false).DownloadString(server.Url + "list");

                // ReplaceUnicode stores the cookie and fetches the url again, which is the
                // server's second request.
                Assert.Equal("<p>page & content</p>", TrackerViewClass.ReplaceUnicode(guard, cookies, server.Url + "list", false));

                Cookie cookie = cookies["guard"];
                Assert.Equal("ok", cookie.Value);
                Assert.Equal("127.0.0.1", cookie.Domain);
                Assert.Equal("/", cookie.Path);
                // max-age=3600 sets expiry about an hour ahead; 50 minutes leaves room for a slow
                // run.
                Assert.True(cookie.Expires > DateTime.Now.AddMinutes(50));
                Assert.Equal(2, server.Requests.Count);
            }
        }

        [Fact]
        public void CapchaLinkAndHiddenFieldsComeFromTheLogonPage()
        {
            TrackerViewClass tracker = new TrackerViewClass("rutor");
            tracker.setLogon.Url = "http://rutor.test/login";
            tracker.setLogon.capcha_key = "name=\"(?<param>cap_[a-z]+)\" value=\"(?<value>[^\"]*)\"";
            tracker.setLogon.capcha_regex = "<img src=\"(?<url>[^\"]+captcha[^\"]+)\"";
            byte[] page = Encoding.UTF8.GetBytes("<form>\r\n<input type=\"hidden\" name=\"cap_sid\" value=\"xyz\">\r\n<input name=\"cap_code\" value=\"\">"
                + "<img src=\"/logo.png\"><img src=\"http://rutor.test/captcha/1.jpg?s=2\"></form>");
            // The private list is read through reflection to check the fields collected for the
            // logon form.
            List<string[]> hidden = (List<string[]>)typeof(TrackerViewClass).GetField("_uploadParams", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tracker);

            // The logo image does not match the captcha pattern, so the second image is returned.
            Assert.Equal("http://rutor.test/captcha/1.jpg?s=2", tracker.GetCapchaLink(page));
            // Both cap_ inputs are collected, including the one with an empty value.
            Assert.Equal(new[] { new[] { "cap_sid", "xyz" }, new[] { "cap_code", "" } }, hidden);

            // An empty page gives "" and clears the fields found earlier.
            Assert.Equal("", tracker.GetCapchaLink(new byte[0]));
            Assert.Empty(hidden);
            tracker.setLogon.capcha_regex = "";
            // An empty captcha pattern gives "" even for a page that contains a captcha.
            Assert.Equal("", tracker.GetCapchaLink(page));
        }
    }
}
