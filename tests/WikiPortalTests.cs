/*
 * Tests fetch the wiki portal and wiki pages over HTTP as the users Kim and Lee, cut values out of
 * the returned HTML with regular expressions, and compare them with the example site's known
 * pages. Section, IsBest, Click and SetBest work together: Section cuts the HTML between two
 * markers, IsBest reads the portal's best list through it, Click replays the Best Wiki postback,
 * and SetBest clicks only pages whose mark differs. Tests that mark best pages unmark them in
 * finally blocks, so later tests see the same best list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;
using static BlogWiki.Poc.Tests.ExampleSiteClient;

namespace BlogWiki.Poc.Tests
{
    /// <summary>
    /// The wiki portal page (/WikiPortal/: WikiSearch, WikiStatistics, WikiCreated, NewWiki, WikiBestList,
    /// WikiTodayPictures) and a wiki page carrying BestWiki, over HTTP against the running example site.
    /// Tests that mark best pages (web property _BestWiki) unmark them again.
    /// </summary>
    public class WikiPortalTests
    {
        const string Portal = "/WikiPortal/";
        /// <summary>
        /// Expected hrefs are built as Pages + title + ".aspx", with the space kept as a literal
        /// space rather than %20.
        /// </summary>
        const string Pages = "/WikiPortal/Wiki Pages/";

        [Fact]
        public void WikiStatistics_CountsOwnTodaysAndAllWikiPages()
        {
            using (var kim = new ExampleSiteClient(Kim))
            using (var lee = new ExampleSiteClient(Lee))
            {
                // The values are the user's own pages, today's pages and all pages, so Kim's 5 and
                // Lee's 3 share the same total of 8.
                Assert.Equal(new[] { "5", "1", "8" }, Statistics(kim.Get(Portal)));
                Assert.Equal(new[] { "3", "1", "8" }, Statistics(lee.Get(Portal)));
            }
        }

        [Fact]
        public void WikiCreated_LinksAboutQnAAndCreatePageOfWikiPages()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                // Takes the href of every image-map area in document order: the about page, the
                // Q&A page, then the create link.
                string[] areas = Regex.Matches(kim.Get(Portal), "<area [^>]*href=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                Assert.Equal(3, areas.Length);
                Assert.Equal(Pages + "위키란.aspx", areas[0]);
                Assert.Equal(Pages + "묻고 답하기.aspx", areas[1]);
                Assert.Contains("<h1>묻고 답하기</h1>", kim.Get(areas[1]));
                // Unlike the first two, the create link is absolute and carries its root folder
                // URL-encoded; the 36-character group captures the list id.
                Match create = Regex.Match(areas[2], "^" + Regex.Escape(ExampleSiteClient.BaseUrl + "/WikiPortal/_layouts/WikiCreateWebPage.aspx?List=")
                    + "([0-9a-f-]{36})&RootFolderUrl=%2FWikiPortal%2FWiki%20Pages$");
                Assert.True(create.Success, areas[2]);
                // The list id is the Wiki Pages library's: its item 1 is Home.
                Assert.Contains("<h1>Home</h1>", kim.Get("/WikiPortal/wkpstd.aspx?List=" + create.Groups[1].Value + "&ID=1"));
            }
        }

        [Fact]
        public void WikiSearch_ScriptSendsTrimmedWordsToTheWebsSearchResults()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                string html = kim.Get(Portal);
                Assert.Contains("<input name=\"SearchWiki\" type=\"text\"", html);
                // Takes the text between the function header and the closing script tag;
                // Singleline lets the match run across newlines.
                string script = Regex.Match(html, "function WikiSearch\\(\\)(.*?)</script>", RegexOptions.Singleline).Groups[1].Value;
                int refuse = script.IndexOf("if (SearchText.length <= 0 )", StringComparison.Ordinal);
                int trim = script.IndexOf("SearchText = SearchText.replace( /\\s*$/, '' );", StringComparison.Ordinal);
                int go = script.IndexOf("document.location.href = '" + ExampleSiteClient.BaseUrl + "/WikiPortal/SearchResult/SearchResult.aspx?k='"
                    + " + encodeURIComponent(SearchText) + '&type=wiki&pagenum=1';", StringComparison.Ordinal);
                // IndexOf gives -1 for a missing piece, so requiring refuse >= 0 and strictly
                // rising positions proves all three exist in this order: refusal, trailing-space
                // trim, navigation.
                Assert.True(refuse >= 0 && refuse < trim && trim < go, script);
                // The return false must lie between the refusal check and the trim, so empty input
                // stops before any navigation.
                Assert.Contains("return false;", script.Substring(refuse, trim - refuse));
            }
        }

        [Fact]
        public void NewWiki_ShowsTheSevenNewestPagesNewestFirst()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                string part = Section(kim.Get(Portal), "<div id=\"newwiki\">", "</div>");
                // Group 1 is the href, group 2 the MM-dd date in brackets, group 3 the title.
                MatchCollection rows = Regex.Matches(part, "<a href=\"([^\"]*)\">\\[(\\d\\d-\\d\\d)\\]([^<]*)</a>");
                string[] titles = rows.Cast<Match>().Select(m => m.Groups[3].Value).ToArray();
                Assert.Equal(new[] { "SharePoint 시작하기", "세계사 개요", "언어학 입문", "한국어 문법", "Home", "위키 작성 안내", "묻고 답하기" }, titles);
                // Only the first, newest row's date is checked against today's date.
                Assert.Equal(DateTime.Now.ToString("MM-dd"), rows[0].Groups[2].Value);
                foreach (Match row in rows)
                    Assert.Equal(Pages + row.Groups[3].Value + ".aspx", row.Groups[1].Value);
            }
        }

        [Fact]
        public void BestWiki_ClickAddsThePageToTheBestListAndSecondClickRemovesIt()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                Assert.False(IsBest(kim, "세계사 개요"));
                Click(kim, "세계사 개요");
                // The finally block makes the second click run even if the assertion fails, so the
                // page is not left marked.
                try
                {
                    Assert.True(IsBest(kim, "세계사 개요"));
                }
                finally
                {
                    Click(kim, "세계사 개요");
                }
                Assert.False(IsBest(kim, "세계사 개요"));

                // Without its feature (the team wiki has not activated it) the button is not there.
                Assert.Contains("개발팀 위키입니다.", kim.Get("/DevTeam/Wiki/Wiki Pages/Home.aspx"));
                Assert.DoesNotContain("Best Wiki", kim.Html);
            }
        }

        [Fact]
        public void WikiBestList_ShowsLinkLastChangeAndTextWithWikiLinksCutAfter300Characters()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                // The team wiki has no best pages, so its list shows only the empty-list message.
                Assert.Contains("추천 설정된 위키가 없습니다.", Section(kim.Get("/DevTeam/Wiki/"), "<div id=\"WikiBestList\">", "</div>"));
                try
                {
                    SetBest(kim, true, "한국어 문법", "위키란");
                    // The section runs up to the end comment of the list, not the first closing
                    // div.
                    string list = Section(kim.Get(Portal), "<div id=\"WikiBestList\">", "<!-- 추천위키 끝 -->");
                    // Each match is one entry: group 1 the link, group 2 the title, group 3 the
                    // trimmed last-change text from the small cell, group 4 the shortened text up
                    // to the line holding the three dots.
                    MatchCollection entries = Regex.Matches(list,
                        "<a href=\"([^\"]*)\" >([^<]*)</a>.*?class=\"small\">\\s*([^<]*?)\\s*</td>.*?<td>\\r?\\n(.*?)\\.\\.\\.\\r?\\n", RegexOptions.Singleline);
                    Assert.Equal(2, entries.Count);
                    Assert.Equal(Pages + "한국어 문법.aspx", entries[0].Groups[1].Value);
                    Assert.Equal("한국어 문법", entries[0].Groups[2].Value);
                    DateTime modified;
                    Assert.True(DateTime.TryParse(entries[0].Groups[3].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out modified));
                    Assert.InRange(modified, DateTime.Now.AddDays(-1), DateTime.Now);
                    // A reference to another page in the text appears as an anchor to that page's
                    // address under Pages.
                    Assert.Equal("한국어 문법의 기초를 정리합니다.자세한 내용은 <a href=\"" + Pages + "언어학 입문.aspx\">언어학 입문</a>을 보세요.", entries[0].Groups[4].Value);

                    string about = entries[1].Groups[4].Value;
                    Assert.Equal("위키란", entries[1].Groups[2].Value);
                    Assert.StartsWith("위키(Wiki)는 여러 사람이", about);
                    Assert.Contains("<a href=\"" + Pages + "Home.aspx\">첫 페이지</a>", about);
                    Assert.Equal(300, Regex.Replace(about, "\\s*<a\\s[^>]*>", "").Length); // 300 characters, link tags not counted
                    // Text beyond the cut point must not appear.
                    Assert.DoesNotContain("이 문장은", about);
                }
                finally
                {
                    SetBest(kim, false, "한국어 문법", "위키란");
                }
            }
        }

        [Fact]
        public void WikiTodayPictures_TakesUpToThreePicturesOfTheBestPages()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                try
                {
                    SetBest(kim, true, "언어학 입문", "한국어 문법"); // the first has no picture
                    // Every entry is "href|src"; the three slots are always filled, and empty ones
                    // get "#" and the NO_PIC image.
                    Assert.Equal(new[] { Pages + "한국어 문법.aspx|/_layouts/images/example/hangul.gif", "#|/_layouts/Images/NO_PIC.GIF", "#|/_layouts/Images/NO_PIC.GIF" },
                        Pictures(kim.Get(Portal)));

                    // With four best pages the slots hold one picture from 한국어 문법 and two from
                    // 위키란, so one page can fill several slots and nothing past the third appears.
                    SetBest(kim, true, "위키란", "SharePoint 시작하기");
                    Assert.Equal(new[] { Pages + "한국어 문법.aspx|/_layouts/images/example/hangul.gif", Pages + "위키란.aspx|/_layouts/images/example/hangul.gif",
                        Pages + "위키란.aspx|/_layouts/images/example/sharepoint.gif" }, Pictures(kim.Get(Portal)));
                }
                finally
                {
                    SetBest(kim, false, "언어학 입문", "한국어 문법", "위키란", "SharePoint 시작하기");
                }
            }
        }

        /// <summary>Clicks Best Wiki on the wiki page, as the browser's __doPostBack does.</summary>
        static void Click(ExampleSiteClient client, string page)
        {
            // The postback target is read from the HTML-escaped __doPostBack call, where &#39;
            // stands for the apostrophe; an empty capture means the button is missing.
            string target = Regex.Match(client.Get(Pages + page + ".aspx"), "__doPostBack\\(&#39;([^&]*)&#39;").Groups[1].Value;
            Assert.NotEqual("", target);
            client.PostBack(new Dictionary<string, string> { { "__EVENTTARGET", target }, { "__EVENTARGUMENT", "" } });
            Assert.Equal(HttpStatusCode.OK, client.Status);
        }

        /// <summary>Marks or unmarks the pages as best, clicking only where the portal's best list differs.</summary>
        static void SetBest(ExampleSiteClient client, bool best, params string[] pages)
        {
            // Each IsBest call fetches the portal again, so the state is read fresh for every page
            // and pages already in the wanted state are left alone.
            foreach (string page in pages)
                if (IsBest(client, page) != best)
                    Click(client, page);
        }

        static bool IsBest(ExampleSiteClient client, string page)
        {
            // The match includes the space before ">" exactly as the portal writes the link, so a
            // page counts as best only when its link is in the list.
            return Section(client.Get(Portal), "<div id=\"WikiBestList\">", "<!-- 추천위키 끝 -->").Contains("<a href=\"" + Pages + page + ".aspx\" >");
        }

        static string[] Statistics(string html)
        {
            // If the text is not found, all three groups are empty strings and the caller's
            // comparison fails.
            Match m = Regex.Match(html, "내가 작성한 위키 (\\d+)건.*?금일 등록된 위키 (\\d+)건.*?총 등록된 위키 <span class=\"blog_txt3\"><strong>(\\d+)</strong>", RegexOptions.Singleline);
            return new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value };
        }

        static string[] Pictures(string html)
        {
            // Both attributes are HTML-decoded before being joined with "|", so expected values
            // can be written as plain paths.
            return Regex.Matches(html, "<a href=\"([^\"]*)\" >\\s*<IMG height=\"77\" src=\"([^\"]*)\"")
                .Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value) + "|" + WebUtility.HtmlDecode(m.Groups[2].Value)).ToArray();
        }

        static string Section(string html, string start, string end)
        {
            int from = html.IndexOf(start, StringComparison.Ordinal);
            Assert.True(from >= 0, "no " + start);
            // The end is searched for only after the start marker; the result includes the start
            // marker but not the end one, e.g. start at 10 and end at 50 gives the 40 characters
            // from 10.
            int to = html.IndexOf(end, from + start.Length, StringComparison.Ordinal);
            return html.Substring(from, to - from);
        }
    }
}
