/*
 * Tests drive the blog portal over HTTP through ExampleSiteClient: each opens a client as a user,
 * fetches pages or posts back forms, and asserts on fragments of the rendered HTML. Search builds
 * the results-page query, and Results counts result titles by their CSS class, so counts are
 * checked both in the summary sentence and in the markup. The rank test first runs the statistics
 * job from the admin page, setting ExecuteHour to the current hour and restoring it in a finally
 * block. BlogPortalEmptyTests renders two controls inside a separate AppDomain whose configuration
 * names an empty database, to reach their no-data rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using static BlogWiki.Poc.Tests.ExampleSiteClient;

namespace BlogWiki.Poc.Tests
{
    /// <summary>
    /// The blog portal over HTTP (example site): BlogSearchBar, BlogCategories and TeamBlogRank on the portal
    /// page, BlogSearchResult with CustPageCntrl on /Pages/SearchResult.aspx, BlogVisitCount on a team blog.
    /// </summary>
    public class BlogPortalTests
    {

        /// <summary>
        /// k is URI-escaped so Korean text and symbols survive the query string, but type is
        /// appended as is, so callers pass only plain words such as item, tag, category or people.
        /// </summary>
        static string Search(ExampleSiteClient client, string k, string type)
        {
            return client.Get("/Pages/SearchResult.aspx?k=" + Uri.EscapeDataString(k) + "&type=" + type);
        }

        /// <summary>
        /// Counts occurrences of the class attribute blog_txt2a, which the result title links carry
        /// in these pages; a page with no results yields 0.
        /// </summary>
        static int Results(string html)
        {
            return Regex.Matches(html, "class=\"blog_txt2a\"").Count;
        }

        [Fact]
        public void BlogSearchBar_ShowsTypesAndInterestTags_AndHoldsTheSearchOnTheResultsPage()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                string portal = lee.Get("/");
                // The pattern requires the four search types in the order item, tag, category,
                // people, and allows extra attributes only on the select and the first option.
                Assert.Matches("<select id=\"SearchBlogs\"[^>]*>\\s*<option[^>]*value=\"item\">[^<]*</option>\\s*<option value=\"tag\">[^<]*</option>"
                    + "\\s*<option value=\"category\">[^<]*</option>\\s*<option value=\"people\">", portal);
                // The statistics job's tags, most used first: News (13 posts), Report (11).
                Assert.Contains("<span class=\"blog_txt1\"><a href=\"javascript:CategorySearch('tag', 'News','1');\">News</a> | "
                    + "<a href=\"javascript:CategorySearch('tag', 'Report','1');\">Report</a> | ", portal);
                Assert.Contains("<a href=\"javascript:CategorySearch('tag', 'R\\u0026D','1');\">R&amp;D</a>", portal); // encoded for the script and the page

                // The results page writes the query back into script so the search bar keeps both
                // the term and the chosen type; a Korean term checks that the echoed value is not
                // mangled.
                string results = Search(lee, "세미나", "people");
                Assert.Contains("document.all.Search.value = '세미나';", results);
                Assert.Contains("document.all.SearchBlogs.value = 'people';", results);
            }
        }

        [Fact]
        public void BlogSearchResult_Item_ShowsMatchingPostWithItsTags()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                string html = Search(lee, "세미나", "item");
                // Summary sentence with the term in quotes and the total count in bold; the same
                // shape is matched loosely in the other search tests.
                Assert.Contains("<b>'세미나'</b> (으)로 총 <b>1</b> 건이 검색되었습니다.", html);
                // The post title is HTML-encoded in the link text, so Q&A appears as Q&amp;A.
                Assert.Contains("<a href=\"http://127.0.0.1:8080/SalesTeam/Lists/Posts/DispForm.aspx?ID=1\" class=\"blog_txt2a\">고객 세미나 Q&amp;A 후기</a>", html);
                Assert.Contains("<a href=\"http://127.0.0.1:8080/SalesTeam\" class=\"blog_txt3a\">영업팀 블로그</a>", html);
                // The post's tags (lookup "1;#News;#2;#Event;#5;#R&D") by name, each a tag search.
                Assert.Contains("<a href=\"javascript:CategorySearch('tag', 'News','1');\" class=\"blog_txt1a\">News</a>, "
                    + "<a href=\"javascript:CategorySearch('tag', 'Event','1');\" class=\"blog_txt1a\">Event</a>, "
                    + "<a href=\"javascript:CategorySearch('tag', 'R\\u0026D','1');\" class=\"blog_txt1a\">R&amp;D</a>", html);
            }
        }

        [Fact]
        public void BlogSearchResult_Category_LinksASiteDirectoryResultToItsSite()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                string html = Search(lee, "IT", "category");
                Assert.Contains("<b>'IT'</b> (으)로 총 <b>4</b> 건이", html); // two DevTeam posts, two directory entries
                Assert.Contains("DevTeam/Lists/Posts/DispForm.aspx?ID=1\" class=\"blog_txt2a\">SharePoint 개발 환경 구축</a>", html);
                Assert.Contains("<a href=\"http://127.0.0.1:8080/WikiPortal\" class=\"blog_txt2a\">위키 포털</a>", html);
                // A directory entry links straight to the site it describes, never to the
                // directory list's item form.
                Assert.DoesNotContain("/SiteDirectory/Lists/Sites/DispForm.aspx", html);
            }
        }

        [Fact]
        public void BlogSearchResult_People_ShowsTheProfile()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                string html = Search(lee, "김민준", "people");
                Assert.Contains("(으)로 총 <b>1</b> 건이", html);
                // A people result shows the profile picture, the name with the account in
                // parentheses, then four detail cells, each asserted as exact cell content.
                Assert.Contains("<img src=\"/_layouts/images/example/kim.gif\" width=\"84\"", html);
                Assert.Contains("class=\"mysite_treea\">김민준 (kim)</a>", html);
                foreach (string value in new[] { "선임 연구원", "개발팀", "02-1234-5678", "kim@blogwiki.local" })
                    Assert.Contains(">" + value + "</td>", html);
            }
        }

        [Fact]
        public void BlogSearchResult_NoMatch_ShowsTheNoResultsLine()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                string html = Search(lee, "없는검색어", "item");
                Assert.Contains("<b>'없는검색어'</b> (으)로 검색된 결과가 없습니다.", html);
                // Both signals agree on an empty search: the no-results sentence and zero title
                // links.
                Assert.Equal(0, Results(html));
            }
        }

        [Fact]
        public void CustPageCntrl_TagSearchPastTen_PostsBackToTheNextPage()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                string html = Search(lee, "News", "tag");
                // 13 posts carry the News tag, but only 10 are listed on the first page.
                Assert.Contains("(으)로 총 <b>13</b> 건이", html);
                Assert.Equal(10, Results(html));
                // Page links are __doPostBack calls; group 1 captures the control's event target
                // so the postback below can name the pager control.
                Match page2 = Regex.Match(html, "<a href=\"javascript:__doPostBack\\('([^']+)','2'\\)\">2</a>");
                Assert.True(page2.Success, "no link to page 2");

                // Submitting the form with that target and argument 2 makes the pager move the
                // browser to a URL with k, type and pagenum=2, as the Url assertion checks.
                html = lee.PostBack(new Dictionary<string, string> { { "__EVENTTARGET", page2.Groups[1].Value }, { "__EVENTARGUMENT", "2" } });
                Assert.EndsWith("/Pages/SearchResult.aspx?k=News&type=tag&pagenum=2", lee.Url.ToString());
                // Page 2 holds the remaining 13 - 10 = 3 results.
                Assert.Equal(3, Results(html));
                Assert.Contains("주간 영업 보고 11주차", html);
                Assert.DoesNotContain("고객 세미나 후기", html);
            }
        }

        [Fact]
        public void BlogCategories_ShowsTheDirectoryChoicesAsCategorySearches()
        {
            using (var lee = new ExampleSiteClient(Lee))
            {
                string portal = lee.Get("/");
                // Category links use a space before the page argument (', '1'), unlike tag links
                // (','1'), so the expected string must keep that spacing.
                foreach (string choice in new[] { "IT", "영업", "지식" })
                    Assert.Contains("<a href=\"javascript:CategorySearch('category', '" + choice + "', '1');\">" + choice + "</a>", portal);
            }
        }

        [Fact]
        public void TeamBlogRank_AfterTheAdminRunsTheJob_RanksTeamBlogsByPosts()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                // Loads the admin page first so that the following postbacks submit its form.
                kim.Get("/_layouts/BlogWikiAdmin.aspx");
                // Setting ExecuteHour to the current hour lets the job do its work when run now;
                // the previous value is kept for the restore below.
                string setHour = SetExecuteHour(kim, DateTime.Now.Hour.ToString());
                try
                {
                    // Posting the _RunJob field triggers the job at once instead of waiting for
                    // its schedule.
                    kim.PostBack(new Dictionary<string, string> { { kim.FieldName("_RunJob"), "run" } });
                    Assert.Contains("BlogStatisticsSumTimeJob: 실행했습니다", kim.Html);
                }
                finally
                {
                    // Runs even when the job assertion fails, so the site keeps its original
                    // schedule for later tests.
                    SetExecuteHour(kim, setHour);
                }

                string portal = kim.Get("/");
                // The list_01 image marks first place; the sales blog with 13 posts ranks above
                // the development blog with 3.
                Assert.Matches("list_01.gif[^>]*></td> <td[^>]*><a href=\"http://127.0.0.1:8080/SalesTeam\"[^>]*>영업팀 블로그</a></td> <td[^>]*><img[^>]*> 13</td>", portal);
                Assert.Matches("list_02.gif[^>]*></td> <td[^>]*><a href=\"http://127.0.0.1:8080/DevTeam\"[^>]*>개발팀 블로그</a></td> <td[^>]*><img[^>]*> 3</td>", portal);
            }
        }

        /// <summary>Sets BlogStatistic's ExecuteHour on the admin page; returns the value it had.</summary>
        static string SetExecuteHour(ExampleSiteClient admin, string hour)
        {
            // Posts the feature id, property key, new value and the set button together; FieldName
            // maps each short name to the form's full control name.
            admin.PostBack(new Dictionary<string, string>
            {
                { admin.FieldName("_Feature"), "968d17a0-e51b-46e2-8ea9-901e96e835fa" },
                { admin.FieldName("_PropertyKey"), "ExecuteHour" },
                { admin.FieldName("_PropertyValue"), hour },
                { admin.FieldName("_SetProperty"), "set" },
            });
            // The page reports the new value and the previous one; hour is put into the pattern
            // unescaped, which only works for plain digits, and group 1 captures the previous
            // value.
            Match m = Regex.Match(admin.Html, "ExecuteHour = " + hour + " \\(이전 값 ([0-9]+)\\)");
            Assert.True(m.Success, "ExecuteHour not set");
            return m.Groups[1].Value;
        }

        [Fact]
        public void BlogVisitCount_CountsALoginOnceADay_ASecondUserRaisesToday()
        {
            using (var kim = new ExampleSiteClient(Kim))
            using (var lee = new ExampleSiteClient(Lee))
            using (var first = new ExampleSiteClient(@"BLOGWIKI\visitor" + Guid.NewGuid().ToString("N")))
            using (var second = new ExampleSiteClient(@"BLOGWIKI\visitor" + Guid.NewGuid().ToString("N")))
            {
                kim.Get("/SalesTeam/"); // today's counter exists, kim and lee are counted
                lee.Get("/SalesTeam/");
                // Visitor accounts get fresh Guid-based names, so neither has been counted today
                // before this test.
                int today = Today(first.Get("/SalesTeam/"));
                // A second visit by the same user on the same day leaves the count unchanged.
                Assert.Equal(today, Today(first.Get("/SalesTeam/")));
                // A different new user raises today's count by exactly one.
                Assert.Equal(today + 1, Today(second.Get("/SalesTeam/")));
            }
        }

        static int Today(string html)
        {
            // The count is the number after the TODAY span and two non-breaking spaces; a missing
            // match fails the test.
            Match m = Regex.Match(html, "<span>TODAY</span>&nbsp;&nbsp;([0-9]+)");
            Assert.True(m.Success, "no TODAY count");
            return int.Parse(m.Groups[1].Value);
        }
    }

    /// <summary>
    /// The empty branches, which the example site never reaches (its directory field has choices; the statistics
    /// job fills the database at start): the controls rendered by a host of the test's own, an AppDomain whose
    /// configuration (as web.config) names an empty database, on a farm with a choiceless directory field.
    /// </summary>
    public class BlogPortalEmptyTests : IClassFixture<SqlServerFixture>
    {
        /// <summary>
        /// Shared class fixture supplying the connection string of the database written into the
        /// host's configuration.
        /// </summary>
        readonly SqlServerFixture sql;

        public BlogPortalEmptyTests(SqlServerFixture sql)
        {
            this.sql = sql;
        }

        /// <summary>
        /// Deriving from MarshalByRefObject means the instance created in the other AppDomain is
        /// called through a proxy, so Render runs there under that domain's configuration.
        /// </summary>
        public class Host : MarshalByRefObject
        {
            public string Render()
            {
                // Creates a portal site collection with LCID 1042 on a host used only by this
                // test.
                SPSite site = SPWebApplication.Lookup(new Uri("http://emptyportal.local")).Sites.Add("/", "Portal", "", 1042,
                    "BLOGWIKI.POC.BLOGPORTALTEMPLATE", @"BLOGWIKI\kim", "김민준", "kim@blogwiki.local");
                // The directory web, its Sites list and the SiteCategory field match the
                // SiteDirectory, ListName and FieldStaticName settings in the test's
                // configuration; the MultiChoice field has an empty CHOICES element.
                SPWeb directory = site.RootWeb.Webs.Add("SiteDirectory", "Directory", "", 1042, "SPSSITES", false, false);
                directory.Lists[directory.Lists.Add("Sites", "", SPListTemplateType.GenericList)].Fields.AddFieldAsXml(
                    "<Field Type=\"MultiChoice\" DisplayName=\"Category\" Name=\"SiteCategory\" StaticName=\"SiteCategory\"><CHOICES /></Field>");
                StringWriter html = new StringWriter();
                // TeamBlogRank is rendered before any HttpContext is set and reads the empty
                // database named in the configuration.
                new WebParts.TeamBlogRank().RenderControl(new HtmlTextWriter(html));
                var categories = new WebControls.BlogCategories(); // reads its settings; then a request to the portal's page
                // HttpContext is set after BlogCategories is constructed but before it renders,
                // with a request for the portal page under the kim identity.
                HttpContext.Current = new HttpContext(new HttpRequest("default.aspx", "http://emptyportal.local/default.aspx", ""), new HttpResponse(TextWriter.Null))
                    { User = new GenericPrincipal(new GenericIdentity(@"BLOGWIKI\kim"), new string[0]) };
                categories.RenderControl(new HtmlTextWriter(html));
                return html.ToString();
            }
        }

        [Fact]
        public void TeamBlogRankAndBlogCategories_WithNothingToShow_ShowTheirNoticeRows()
        {
            string config = Path.GetTempFileName();
            // The configuration holds the three directory settings and a BlogWiki connection
            // string pointing at the fixture's database.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"SiteDirectory\" value=\"/SiteDirectory\" /><add key=\"ListName\" value=\"Sites\" />"
                + "<add key=\"FieldStaticName\" value=\"SiteCategory\" /></appSettings><connectionStrings><add name=\"BlogWiki\" connectionString=\""
                + sql.ConnectionString + "\" /></connectionStrings></configuration>");
            // ApplicationBase is the test's own directory so the test and product assemblies load
            // in the new domain, and ConfigurationFile makes that domain read the temporary file.
            AppDomain domain = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // The proxy's Render runs in the new domain and only the resulting string crosses
                // back.
                string html = ((Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName)).Render();
                Assert.Contains("class=\"blog_txt1\">베스트 팀블로그가 없습니다.</td>", html);
                Assert.Contains("class=\"blog_txt1\">등록된 카테고리가 없습니다.</td>", html);
            }
            finally
            {
                // Unloading the domain comes before deleting the configuration file it was created
                // with.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }
    }
}
