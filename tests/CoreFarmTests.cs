using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BlogWiki.Poc.Common;
using BlogWiki.Poc.FieldTypes;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace BlogWiki.Poc.Tests
{
    /// <summary>
    /// The project's feature receivers, timer job registration and list code on the in-memory farm of the
    /// SharePoint stand-in (host http://corefarm.local, one site collection per test).
    /// </summary>
    public class CoreFarmTests
    {
        static readonly Uri Host = new Uri("http://corefarm.local");

        internal static string Root()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (root != null && !File.Exists(Path.Combine(root, "BlogWiki.Poc.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            return root;
        }

        static Guid Install(string part, string feature)
        {
            string path = Path.Combine(Root(), part, "features", feature, "feature.xml");
            return SPFarm.Local.FeatureDefinitions.Add(path, Guid.Empty, true).Id;
        }

        static SPSite NewSite(string path, string template)
        {
            return SPWebApplication.Lookup(Host).Sites.Add(path, "Test", "", 1033, template, "BLOGWIKI\\kim", "Kim", "kim@blogwiki.local");
        }

        [Fact]
        public void BlogCKSReceiver_switches_master_to_MyBlog_and_back()
        {
            Guid id = Install("001_BlogWikiPocFeatureReceiver", "BlogCKS");
            SPSite site = NewSite("/cks", "BLOGWIKI.POC.BLOGPORTALTEMPLATE");
            SPWeb blog = site.RootWeb.Webs.Add("teamblog", "Team", "", 1033, "BLOG", false, false);

            blog.Features.Add(id);
            Assert.EndsWith("/cks/teamblog/_catalogs/masterpage/MyBlog.master", new SPSite("http://corefarm.local/cks/teamblog").OpenWeb().MasterUrl);

            blog = new SPSite("http://corefarm.local/cks/teamblog").OpenWeb();
            blog.Features.Remove(id);
            Assert.EndsWith("/default.master", new SPSite("http://corefarm.local/cks/teamblog").OpenWeb().MasterUrl);
            Assert.Null(blog.Features[id]);
        }

        [Fact]
        public void BlogMySiteReceiver_switches_both_masters_and_back()
        {
            Guid id = Install("001_BlogWikiPocFeatureReceiver", "BlogMySite");
            SPWeb web = NewSite("/personal/kim", "SPSPERS").OpenWeb();

            web.Features.Add(id);
            SPWeb fresh = new SPSite("http://corefarm.local/personal/kim").OpenWeb();
            Assert.Equal("/personal/kim/_catalogs/masterpage/BlogWikiMySite.master", fresh.MasterUrl);
            Assert.Equal("/personal/kim/_catalogs/masterpage/BlogWikiMySite.master", fresh.CustomMasterUrl);

            fresh.Features.Remove(id);
            fresh = new SPSite("http://corefarm.local/personal/kim").OpenWeb();
            Assert.EndsWith("/default.master", fresh.MasterUrl);
            Assert.EndsWith("/default.master", fresh.CustomMasterUrl);
        }

        [Fact]
        public void BlogStatistic_registers_one_job_and_removes_it()
        {
            Guid id = Install("004_BlogWikiPocTimeJob", "BlogStatistic");
            SPSite site = NewSite("/stat", "BLOGWIKI.POC.BLOGPORTALTEMPLATE");
            Func<int> jobs = () => SPWebApplication.Lookup(Host).JobDefinitions.Count(j => j.Name == "BlogStatisticsSumTimeJob");

            site.Features.Add(id);
            site.Features.Add(id, true);
            Assert.Equal(1, jobs());
            Assert.Equal("7", new SPSite("http://corefarm.local/stat").Features[id].Definition.Properties["QueryTerm"].Value);

            site.Features.Remove(id);
            Assert.Equal(0, jobs());
        }

        [Fact]
        public void Lists_items_and_queries_behave_as_the_code_expects()
        {
            SPSite site = NewSite("/model", "BLOGWIKI.POC.BLOGPORTALTEMPLATE");
            SPWeb wiki = site.RootWeb.Webs.Add("WikiPortal", "Wiki", "", 1033, "WIKI", false, false);
            SPList pages = wiki.Lists[wiki.Lists.Add("Wiki Pages", "", SPListTemplateType.WebPageLibrary)];
            pages.Fields.Add(new WikiCategoryField(pages.Fields, "WikiCategory"));
            SPUser kim = wiki.EnsureUser("BLOGWIKI\\kim");

            SPListItem page = pages.Items.Add();
            page["FileLeafRef"] = "Home.aspx";
            page["WikiField"] = "See [[Other Page]]";
            page["Author"] = kim;
            page["WikiCategory"] = "";
            Assert.Throws<SPFieldValidationException>(() => page.Update());
            page["WikiCategory"] = "Science>Physics";
            page.Update();

            SPListItem stored = pages.GetItemById(page.ID);
            Assert.Null(stored["Title"]);
            Assert.Throws<ArgumentException>(() => stored["PostCategory"]);
            Assert.Equal("/model/WikiPortal/Wiki Pages/Home.aspx", stored[SPBuiltInFieldId.FileRef]);
            Assert.Equal("See <a href=\"/model/WikiPortal/Wiki Pages/Other Page.aspx\">Other Page</a>",
                ((SPFieldMultiLineText)stored.Fields[SPBuiltInFieldId.WikiField]).ProcessWikiLinks((string)stored["WikiField"], stored));

            SPQuery mine = new SPQuery { Query = "<Where><Eq><FieldRef Name=\"Author\" /><Value Type=\"User\">Kim</Value></Eq></Where>" };
            Assert.Equal(1, pages.GetItems(mine).Count);

            SPSiteDataQuery query = new SPSiteDataQuery
            {
                Lists = "<Lists ServerTemplate=\"119\" />",
                Webs = "<Webs Scope=\"Recursive\" />",
                Query = "<Where><Eq><FieldRef Name=\"WikiCategory\" /><Value Type=\"Text\">Science&gt;Physics</Value></Eq></Where>",
                ViewFields = "<FieldRef Name=\"FileLeafRef\" /><FieldRef Name=\"FileRef\" /><FieldRef Name=\"Author\" /><FieldRef Name=\"Nope\" />"
            };
            DataTable table = site.RootWeb.GetSiteData(query);
            Assert.Equal(1, table.Rows.Count);
            Assert.Equal(page.ID + ";#model/WikiPortal/Wiki Pages/Home.aspx", table.Rows[0]["FileRef"]);
            Assert.Equal(kim.ID + ";#Kim", table.Rows[0]["Author"]);
            Assert.Equal("", table.Rows[0]["Nope"]);
            Assert.True(site.RootWeb.Webs[new Guid((string)table.Rows[0]["WebId"])].Exists);
        }
    }

    /// <summary>
    /// BlogStatisticJob run end to end on a farm at http://corefarmjob.local against the SQL Server stand-in,
    /// with the feature's properties pointed at that farm, database and hour.
    /// </summary>
    public class CoreFarmJobTests : IClassFixture<SqlServerFixture>
    {
        readonly SqlServerFixture sql;

        public CoreFarmJobTests(SqlServerFixture sql)
        {
            this.sql = sql;
        }

        static void AddItem(SPList list, string title, string categories)
        {
            SPListItem item = list.Items.Add();
            item["Title"] = title;
            if (categories != null) item["PostCategory"] = categories;
            item.Update();
        }

        [Fact]
        public void BlogStatisticJob_writes_the_statistics()
        {
            SPWebApplication app = SPWebApplication.Lookup(new Uri("http://corefarmjob.local"));
            SPSite portal = app.Sites.Add("/", "Portal", "", 1033, "BLOGWIKI.POC.BLOGPORTALTEMPLATE", "BLOGWIKI\\kim", "Kim", "kim@blogwiki.local");
            SPWeb team = portal.RootWeb.Webs.Add("team1", "Team One", "", 1033, "BLOG", false, false);
            SPList posts = team.Lists[team.Lists.Add("Posts", "", SPListTemplateType.Posts)];
            AddItem(posts, "a", "1;#News;#2;#Event");
            AddItem(posts, "b", "1;#News");
            SPWeb host = app.Sites.Add("/my", "My", "", 1033, "SPSMSITEHOST", "BLOGWIKI\\kim", "Kim", "kim@blogwiki.local").OpenWeb();
            host.Properties.Add("kim_SiteVisitGraphCount", "<VisitDays TotalCnt=\"4\"/>");
            host.Properties.Update();
            SPSite personal = app.Sites.Add("/personal/kim", "Kim", "", 1033, "SPSPERS", "BLOGWIKI\\kim", "Kim", "kim@blogwiki.local");
            SPWeb blog = personal.RootWeb.Webs.Add("Blog", "Kim Blog", "", 1033, "BLOG", false, false);
            SPList myPosts = blog.Lists[blog.Lists.Add("Posts", "", SPListTemplateType.Posts)];
            AddItem(myPosts, "p1", null);
            AddItem(myPosts, "p2", null);
            AddItem(blog.Lists[blog.Lists.Add("Comments", "", SPListTemplateType.Comments)], "c", null);

            string dir = Path.Combine(Path.GetTempPath(), "corefarmjob" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string xml = File.ReadAllText(Path.Combine(CoreFarmTests.Root(), "004_BlogWikiPocTimeJob", "features", "BlogStatistic", "feature.xml"));
            xml = System.Text.RegularExpressions.Regex.Replace(xml, "(Key=\"(\\w+)\" Value=\")[^\"]*", m => m.Groups[1].Value + new Dictionary<string, string>
            {
                { "CommunityPortal", "http://corefarmjob.local" }, { "MySiteCollection", "http://corefarmjob.local/my" },
                { "MyProfileSite", "http://corefarmjob.local/my" }, { "DBConnection", sql.ConnectionString },
                { "ExecuteHour", DateTime.Now.Hour.ToString() }, { "QueryTerm", "7" }, { "ErrorLog", Path.Combine(dir, "log") }
            }[m.Groups[2].Value]);
            File.WriteAllText(Path.Combine(dir, "feature.xml"), xml);
            portal.Features.Add(SPFarm.Local.FeatureDefinitions.Add(Path.Combine(dir, "feature.xml"), Guid.Empty, true).Id);

            app.JobDefinitions.Single(j => j.Name == "BlogStatisticsSumTimeJob").Execute(Guid.Empty);

            string log = File.ReadAllText(Directory.GetFiles(dir, "*ErrorLog*", SearchOption.AllDirectories).Single());
            Assert.Contains("정상 처리", log);
            Assert.Equal("1;#News;#2;#Event", posts.GetItemById(1)["Categories"]);
            SqlDbAgent agent = new SqlDbAgent { ConnectionString = sql.ConnectionString };
            Func<string, string> rows = table => string.Join("\n", agent.GetDataSet("SELECT * FROM dbo." + table, new List<SqlParameter>(), CommandType.Text)
                .Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Skip(1).Take(3))));
            Assert.Equal("News|2|" + DateTime.Now.ToShortDateString() + "\nEvent|1|" + DateTime.Now.ToShortDateString(), rows("Tags"));
            Assert.Equal("Team One|http://corefarmjob.local/team1|2", rows("TeamBlogRank"));
            Assert.StartsWith("Team One|http://corefarmjob.local/team1|", rows("NewBlog"));
            Assert.Equal("[Kim] Kim Blog|http://corefarmjob.local/personal/kim/Blog|7", rows("PersonalBlog"));
            Directory.Delete(dir, true);
        }
    }
}
