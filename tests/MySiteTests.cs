/*
 * Checks personal sites, profiles and the portal's MyInformation part over HTTP against the
 * running example site, each test with its own signed-in ExampleSiteClient instances. Assertions
 * match exact markup: absolute links built from Base, profile text, drop-down options, web part
 * zones and titles, gallery rows and post links. Visit counters and first-visit behaviour are
 * server state, so some tests first make their own visit to get a stable baseline, or accept
 * either a first or a later visit. Today, Bars and Layout pull the counter, the graph's bars and
 * the page's zone and part order out of HTML with regexes tied to that markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static BlogWiki.Poc.Tests.ExampleSiteClient;

namespace BlogWiki.Poc.Tests
{
    /// <summary>Personal sites and profiles over HTTP: /my/Person.aspx, /personal/&lt;login&gt; (park has no blog;
    /// only one test visits choi's), kim's blog and MyInformation on the portal page.</summary>
    public class MySiteTests
    {
        /// <summary>
        /// The site's absolute root; links on these pages are asserted as absolute URLs built from
        /// it.
        /// </summary>
        const string Base = ExampleSiteClient.BaseUrl;

        [Fact]
        public void MySiteTopMenu_LinksThePortalAndProfile_MakeBlogOnlyOnAWebWithoutSubsites()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                // Without accountname the profile page is the signed-in user's, so its own profile
                // link carries accountname=kim.
                string host = kim.Get("/my/Person.aspx");
                Assert.Contains("href=\"" + Base + "\"", host);
                Assert.Contains("href=\"" + Base + "/WikiPortal\"", host);
                Assert.Contains("href=\"" + Base + "/my/Person.aspx?accountname=kim\"", host);
                Assert.Contains("href=\"" + Base + "/my/_layouts/EditProfile.aspx\"", host);
                Assert.DoesNotContain("make_blog.gif", host); // the MySite host
                Assert.DoesNotContain("make_blog.gif", kim.Get("/personal/kim")); // has its Blog subweb
                // park's personal site has no Blog subweb, so it alone offers the make-blog image,
                // linking to MySite.aspx?Blog=1 under park's site.
                Assert.Contains("<a href=\"" + Base + "/personal/park/_layouts/MySite.aspx?Blog=1\"><img src=\"/_layouts/images/blog_image/make_blog.gif\"",
                    kim.Get("/personal/park"));
            }
        }

        [Fact]
        public void ProfilePage_WithoutAccountName_ShowsTheSignedInUser()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                string html = kim.Get("/my/Person.aspx");
                Assert.Contains("<img src=\"/_layouts/images/example/kim.gif\"", html); // MySiteInformation
                Assert.Contains("my_info_mame\">김민준(kim)", html);
                Assert.Contains("김민준 (kim@blogwiki.local)", html); // MySiteProfileInfo
                Assert.Contains(">03월 14일<", html);
            }
        }

        [Fact]
        public void ProfilePage_WithAccountName_ShowsThatProfile_NoPictureGivesNoPic()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                string html = kim.Get("/my/Person.aspx?accountname=lee");
                // A profile with no picture falls back to NO_PIC.GIF; the last check proves the
                // signed-in user's own profile is not shown instead.
                Assert.Contains("<img src=\"/_layouts/Images/NO_PIC.GIF\"", html);
                Assert.Contains("my_info_mame\">이서연(lee)", html);
                Assert.Contains("이서연 (lee@blogwiki.local)", html);
                Assert.Contains(">11월 02일<", html);
                Assert.DoesNotContain("김민준", html);
            }
        }

        [Fact]
        public void MyInformation_TeamBlogDropDown_ListsTheTeamBlogs_AndRedirectsToTheChosenOne()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                string html = kim.Get("/");
                Assert.Contains("김민준(kim)", html);
                Assert.Contains("<a href=\"" + Base + "/personal/kim\">", html);
                Assert.Contains("<a href=\"" + Base + "/personal/kim/Blog\">", html);
                Assert.Contains("<option value=\"" + Base + "/DevTeam\">개발팀 블로그</option>", html);
                Assert.Contains("<option value=\"" + Base + "/SalesTeam\">영업팀 블로그</option>", html);

                const string list = "MyInformation$ctl00"; // the drop-down (no id)
                // Setting __EVENTTARGET to the drop-down's name is what its autopostback sends;
                // the server answers with a redirect that Send follows by GET, so Url and Html end
                // up at the chosen blog. TrimEnd accepts the URL with or without a trailing slash.
                kim.PostBack(new Dictionary<string, string> { { "__EVENTTARGET", list }, { list, Base + "/SalesTeam" } });
                Assert.Equal(Base + "/SalesTeam", kim.Url.ToString().TrimEnd('/'));
                Assert.Contains("<h1>영업팀 블로그</h1>", kim.Html);
            }
        }

        [Fact]
        public void MyInformation_ReaderWithoutBlog_LinksMySitePage_AndListsTheTeamBlogsTheyMayView()
        {
            using (var park = new ExampleSiteClient(Park))
            {
                string html = park.Get("/");
                Assert.Contains("<img src=\"/_layouts/Images/NO_PIC.GIF\"", html);
                Assert.Contains("박지호(park)", html);
                Assert.Contains("<a href=\"" + Base + "/personal/park\">", html);
                Assert.Contains("<a href=\"" + Base + "/_layouts/MySite.aspx\">", html);
                // The select is cut out first so option counts ignore any other select on the
                // page; Singleline lets .*? span its lines.
                string list = Regex.Match(html, "<select name=\"MyInformation\\$ctl00\".*?</select>", RegexOptions.Singleline).Value;
                Assert.Equal(3, Regex.Matches(list, "<option ").Count); // the placeholder and both team blogs, read rights being enough
                Assert.Contains("<option value=\"" + Base + "/DevTeam\">개발팀 블로그</option>", list);
            }
        }

        [Fact]
        public void SiteVisitCount_CountsALoginOnceADay_ASecondUserRaisesToday()
        {
            using (var kim = new ExampleSiteClient(Kim))
            using (var lee = new ExampleSiteClient(Lee))
            {
                // This first visit makes sure kim is already counted today, so the next read is a
                // stable baseline: kim again leaves TODAY unchanged and lee's visit raises it by
                // one, e.g. 4, 4, then 5.
                kim.Get("/my/Person.aspx?accountname=park");
                int today = Today(kim.Get("/my/Person.aspx?accountname=park"));
                Assert.Equal(today, Today(kim.Get("/my/Person.aspx?accountname=park")));
                lee.Get("/my/Person.aspx?accountname=park");
                Assert.Equal(today + 1, Today(kim.Get("/my/Person.aspx?accountname=park")));
            }
        }

        [Fact]
        public void SiteVisitCountGraph_KeepsFiveDays_ASecondUserRaisesTodaysBar()
        {
            using (var kim = new ExampleSiteClient(Kim))
            using (var park = new ExampleSiteClient(Park))
            {
                // The bars must be the five days ending today, oldest first: Range(-4, 5) gives
                // offsets -4 to 0, so on the 15th the keys are 11 to 15, days[3] is yesterday and
                // days[4] today.
                var days = Bars(kim.Get("/my/Person.aspx?accountname=park"));
                Assert.Equal(Enumerable.Range(-4, 5).Select(d => DateTime.Now.AddDays(d).ToString("dd")), days.Select(b => b.Key));
                Assert.Equal(1, days[3].Value); // kim on the day before
                // park's visit adds a second visitor today after kim, raising the last bar by one.
                var after = Bars(park.Get("/my/Person.aspx?accountname=park"));
                Assert.Equal(days[4].Value + 1, after[4].Value);

                // lee's kept days share their day of the month (the 10th of two months): a bar each.
                Assert.Equal(new[] { "10", "10", DateTime.Now.ToString("dd") }, Bars(kim.Get("/my/Person.aspx?accountname=lee")).Select(b => b.Key));
            }
        }

        [Fact]
        public void MySiteChangeWebParts_FirstVisitRearrangesOnceAndRedirects()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                // Zone ids and part titles in page order, joined by "/" as Layout builds them.
                const string layout = "TopZone/내 프로필 정보/Social Network/MiddleLeftZone/포토 갤러리/SharePoint Sites/"
                    + "MiddleRightZone/팀 블로그 최신글/Colleague Tracker/BottomZone";
                // choi's site is visited only by this test; the first visit rearranges the parts
                // and redirects once, to default.aspx.
                string html = kim.Get("/personal/choi");
                Assert.Equal(1, kim.Redirects);
                Assert.Equal(Base + "/personal/choi/default.aspx", kim.Url.ToString());
                Assert.Equal(layout, Layout(html));
                Assert.Contains("닉네임 :", html); // the added parts rendered
                Assert.Contains("<b>팀 블로그 최신글</b>", html);

                // A second visit finds the parts arranged: no redirect and the same layout, so the
                // rearrangement happens once.
                html = kim.Get("/personal/choi");
                Assert.Equal(0, kim.Redirects);
                Assert.Equal(layout, Layout(html));
            }
        }

        [Fact]
        public void MySitePhoto_NewestTenPicturesInRowsOfThree_WithScroller()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                string html = kim.Get("/personal/kim");
                Assert.Contains("<script src=\"/_layouts/1033/Scroller.js\"", html);
                // Ten pictures in rows of three make four rows (3, 3, 3, 1), one DropHitgallery3
                // div each.
                Assert.Equal(4, Regex.Matches(html, "<div id=DropHitgallery3 ").Count);
                var shown = Regex.Matches(html, "Shared Pictures/(kim_photo\\d+).jpg\"").Cast<Match>().Select(m => m.Groups[1].Value);
                // Range(2, 10).Reverse() yields kim_photo11 down to kim_photo2: the ten newest
                // pictures, newest first.
                Assert.Equal(Enumerable.Range(2, 10).Reverse().Select(i => "kim_photo" + i), shown);
                Assert.Contains("<span>경복궁 야간 개장 ..</span>", html); // title cut at ten characters
                Assert.Contains("<span>kim_photo9</span>", html); // no title: the file name
                Assert.Contains("onclick=\"DirectRightgallery('3');\"", html);
                // The scroller script must define the function the right arrow's onclick calls.
                Assert.Contains("function DirectRightgallery(", kim.Get("/_layouts/1033/Scroller.js"));
            }
        }

        [Fact]
        public void MySiteTeamBlogView_FiveNewestApprovedTeamPosts()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                string html = lee.Get("/personal/kim");
                // Each post link becomes "web/ID title" from the web name, the item's ID and the
                // raw link text, which stays HTML-encoded since nothing decodes it.
                var posts = Regex.Matches(html, "<a href=\"" + Regex.Escape(Base) + "/(\\w+)/Lists/Posts/DispForm.aspx\\?ID=(\\d+)\">([^<]*)</a>")
                    .Cast<Match>().Select(m => m.Groups[1].Value + "/" + m.Groups[2].Value + " " + m.Groups[3].Value);
                Assert.Equal(new[] { "SalesTeam/2 분기 실적 공유", "DevTeam/2 위키 카테고리 기능 소개", "DevTeam/1 SharePoint 개발 환경 구축",
                    "SalesTeam/1 고객 세미나 Q&amp;A 후기", "SalesTeam/3 주간 영업 보고 1주차" }, posts); // the pending post left out
            }
        }

        [Fact]
        public void SocialNetwork_InitParamsCarryTheSiteUrlAndLogin()
        {
            using (var lee = new ExampleSiteClient(Lee))
                Assert.Contains("<param name=\"InitParams\" value=\"params=" + Base + "/personal/kim|BLOGWIKI\\lee\" />", lee.Get("/personal/kim"));
        }

        [Fact]
        public void MyBlogFeatureAvtivate_FirstVisitActivatesCksEbe_LaterVisitsDoNothing()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                kim.Get("/personal/kim/Blog"); // the first visit, unless another test came first
                // At most one redirect accepts either the first visit, which activates the
                // feature, or any later one.
                Assert.True(kim.Redirects <= 1);
                string html = kim.Get("/personal/kim/Blog");
                // Whichever visit came first, a repeat never redirects, and the page shows
                // MyBlog.master from kim's blog catalog as its master.
                Assert.Equal(0, kim.Redirects);
                Assert.Contains("<span class=\"master\">/personal/kim/Blog/_catalogs/masterpage/MyBlog.master</span>", html); // CKS EBE's receiver
            }
        }

        static int Today(string html)
        {
            // Reads the number after "TODAY" and two &nbsp; entities; with no match the group is
            // empty and int.Parse throws, failing the test.
            return int.Parse(Regex.Match(html, "<span>TODAY</span>&nbsp;&nbsp;(\\d+)").Groups[1].Value);
        }

        /// <summary>The graph's bars: day of month and visitors.</summary>
        static List<KeyValuePair<string, int>> Bars(string html)
        {
            // Group 1 is the visitor count in a 10px cell and group 2 the next centred cell's day;
            // the lazy .*? keeps each match to one bar, so "font-size:10px;'>3</td>...<td
            // align='center'>14</td>" gives ("14", 3).
            return Regex.Matches(html, "font-size:10px;'>(\\d+)</td>.*?<td align='center'>(\\d+)</td>", RegexOptions.Singleline).Cast<Match>()
                .Select(m => new KeyValuePair<string, int>(m.Groups[2].Value, int.Parse(m.Groups[1].Value))).ToList();
        }

        /// <summary>The personal site page's zones and part titles, in order.</summary>
        static string Layout(string html)
        {
            // The alternation matches zone ids and part titles in document order; whichever group
            // succeeded gives the entry, so zones and titles interleave as on the page.
            return string.Join("/", Regex.Matches(html, "id=\"(\\w+Zone)\"|class=\"ms-WPTitle\">([^<]*)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value));
        }
    }
}
