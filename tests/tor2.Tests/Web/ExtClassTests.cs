/*
 * Checks two string helpers: CutHTML, which trims text between marks, and ReplaceMatch, which
 * fills the ::match placeholder of a url template.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace tor2.Tests
{
    public class ExtClassTests
    {
        [Fact]
        public void CutHTMLKeepsTheSideWhoseMarkIsMissing()
        {
            // The start mark is kept and the end mark is cut off, along with everything outside
            // them.
            Assert.Equal("<b>body", "head<b>body</b>tail".CutHTML("<b>", "</b>"));
            // A missing or empty mark leaves that side uncut, so both empty marks return the whole
            // text.
            Assert.Equal("head<b>body", "head<b>body</b>tail".CutHTML("<i>", "</b>"));
            Assert.Equal("<b>body</b>tail", "head<b>body</b>tail".CutHTML("<b>", "</i>"));
            Assert.Equal("head<b>body</b>tail", "head<b>body</b>tail".CutHTML("", ""));
        }

        [Fact]
        public void ReplaceMatchFillsTheTemplate()
        {
            // An empty template returns the value itself.
            Assert.Equal("dune", "".ReplaceMatch("dune"));
            Assert.Equal("http://rutor.test/search/dune/", "http://rutor.test/search/::match/".ReplaceMatch("dune"));

            // The torrent group matched "5", so its value fills the template.
            Match first = Regex.Match("id=5", @"id=(?<torrent>\d+)|(?<match>x)");
            Assert.Equal("http://rutor.test/dl/5", "http://rutor.test/dl/::match".ReplaceMatch(first.Groups["torrent"], first.Groups["match"], "none"));
            // The torrent group is unmatched here, so the match group's "abc" is used, and the
            // empty template returns it as is.
            Match second = Regex.Match("abc", @"(?<torrent>\d+)|(?<match>abc)");
            Assert.Equal("abc", "".ReplaceMatch(second.Groups["torrent"], second.Groups["match"], "none"));
            Match neither = Regex.Match("zz", @"(?<torrent>\d+)?(?<match>q)?");
            // With neither group matched, the whole result is the fallback, not the template with
            // the fallback inserted.
            Assert.Equal("none", "http://rutor.test/dl/::match".ReplaceMatch(neither.Groups["torrent"], neither.Groups["match"], "none"));
        }
    }
}
