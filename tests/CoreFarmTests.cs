/*
 * Tests create a web application with a unique host name for each test class instance, install
 * features from the feature.xml found by walking up to the solution folder, and check what their
 * receivers and the field type do. Reopen reads a web again from its URL, so assertions see stored
 * values rather than the in-memory object. BlogStatisticJobTests builds a portal with two team
 * blogs and a personal blog with comments and a visit record, activates BlogStatistic, then sets
 * the feature's properties and executes the job directly. The tables are then read back for
 * today's date.
 */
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

// The farm of the SharePoint stand-in is process-wide, and the example site is one: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlogWiki.Poc.Tests
{
    /// <summary>
    /// The project's feature receivers and field type on a farm of the SharePoint stand-in that the test creates,
    /// features installed from their feature.xml and activated as SharePoint does.
    /// </summary>
    public class CoreFarmTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own web
        /// application under a fresh host name.
        /// </summary>
        readonly SPWebApplication app = SPWebApplication.Lookup(new Uri("http://farm" + Guid.NewGuid().ToString("N") + ".local"));

        internal static string Root()
        {
            // Walks up from the test binaries until a directory holds BlogWiki.Poc.sln; the result
            // is null if none does.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (root != null && !File.Exists(Path.Combine(root, "BlogWiki.Poc.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            return root;
        }

        internal static SPFeatureDefinition Install(string part, string feature)
        {
            // The path is the solution root, the project part, then features/<name>/feature.xml;
            // force set to true lets repeated installs across tests replace the existing
            // definition.
            return SPFarm.Local.FeatureDefinitions.Add(Path.Combine(Root(), part, "features", feature, "feature.xml"), Guid.Empty, true);
        }

        SPWeb NewWeb(string path, string template)
        {
            // Each call creates a new site collection with LCID 1033 and returns its root web.
            return app.Sites.Add(path, "Test", "", 1033, template, "BLOGWIKI\\kim", "Kim", "kim@blogwiki.local").OpenWeb();
        }

        SPWeb Reopen(SPWeb web)
        {
            return new SPSite(web.Url).OpenWeb();
        }

        [Fact]
        public void BlogCKSReceiver_SwitchesDefaultMasterToMyBlogAndBack_LeavesOtherMasters()
        {
            Guid id = Install("BlogWiki.Poc.FeatureReceiver", "BlogCKS").Id;
            SPWeb blog = NewWeb("/personal/kim", "SPSPERS").Webs.Add("Blog", "Blog", "", 1033, "BLOG", false, false);

            blog.Features.Add(id);
            // Activation points MasterUrl at MyBlog.master in the web's own master page gallery,
            // and deactivation points it back at default.master.
            Assert.Equal("/personal/kim/Blog/_catalogs/masterpage/MyBlog.master", Reopen(blog).MasterUrl);
            Reopen(blog).Features.Remove(id);
            Assert.Equal("/personal/kim/Blog/_catalogs/masterpage/default.master", Reopen(blog).MasterUrl);

            SPWeb other = NewWeb("/other", "BLOG");
            other.MasterUrl = "/other/_catalogs/masterpage/custom.master";
            other.Update();
            Reopen(other).Features.Add(id);
            // A web whose master is already a custom page keeps it when the feature is activated.
            Assert.Equal("/other/_catalogs/masterpage/custom.master", Reopen(other).MasterUrl);
        }

        [Fact]
        public void BlogMySiteReceiver_SwitchesEachMasterOnItsOwn()
        {
            Guid id = Install("BlogWiki.Poc.FeatureReceiver", "BlogMySite").Id;
            SPWeb web = NewWeb("/personal/lee", "SPSPERS");
            web.CustomMasterUrl = "/personal/lee/_catalogs/masterpage/custom.master";
            web.Update();

            Reopen(web).Features.Add(id);
            Assert.Equal("/personal/lee/_catalogs/masterpage/BlogWikiMySite.master", Reopen(web).MasterUrl);
            // Activation changes only MasterUrl; the custom master set beforehand is left alone.
            Assert.Equal("/personal/lee/_catalogs/masterpage/custom.master", Reopen(web).CustomMasterUrl);

            web = Reopen(web);
            // With CustomMasterUrl pointing at BlogWikiMySite.master, deactivation resets both
            // properties to default.master.
            web.CustomMasterUrl = "/personal/lee/_catalogs/masterpage/BlogWikiMySite.master";
            web.Update();
            Reopen(web).Features.Remove(id);
            Assert.Equal("/personal/lee/_catalogs/masterpage/default.master", Reopen(web).MasterUrl);
            Assert.Equal("/personal/lee/_catalogs/masterpage/default.master", Reopen(web).CustomMasterUrl);
        }

        [Fact]
        public void BlogStatistic_KeepsOneJobWithItsSchedule_DeactivationRemovesOnlyIt()
        {
            Guid id = Install("BlogWiki.Poc.TimeJob", "BlogStatistic").Id;
            SPSite site = NewWeb("/", "BLOGWIKI.POC.BLOGPORTALTEMPLATE").Site;
            // An unrelated job of the same class that deactivation must leave in place.
            new BlogWiki.Poc.TimeJob.BlogStatisticJob("OtherJob", app).Update();

            site.Features.Add(id);
            site.Features.Remove(id);
            site.Features.Add(id);
            new SPSite(site.Url).Features.Add(id, true);
            // After activating, deactivating, activating again and force-activating, Single fails
            // unless exactly one job with this name exists.
            SPJobDefinition job = app.JobDefinitions.Single(j => j.Name == "BlogStatisticsSumTimeJob");
            SPMinuteSchedule schedule = (SPMinuteSchedule)job.Schedule;
            // Every 30 minutes, within the window from second 5 to second 59.
            Assert.Equal(30, schedule.Interval);
            Assert.Equal(5, schedule.BeginSecond);
            Assert.Equal(59, schedule.EndSecond);

            site.Features.Remove(id);
            // Deactivation removes its own job and keeps OtherJob.
            Assert.Equal(new[] { "OtherJob" }, app.JobDefinitions.Select(j => j.Name));
        }

        [Fact]
        public void WikiCategoryField_RefusesEmptyValues()
        {
            SPWeb web = NewWeb("/", "WIKI");
            SPList pages = web.Lists[web.Lists.Add("Wiki Pages", "", SPListTemplateType.WebPageLibrary)];
            WikiCategoryField field = new WikiCategoryField(pages.Fields, "WikiCategory");

            // Null and empty strings are refused, a "인문학>언어학" path is returned unchanged, and an
            // empty stored value reads back as null.
            Assert.Throws<SPFieldValidationException>(() => field.GetValidatedString(null));
            Assert.Throws<SPFieldValidationException>(() => field.GetValidatedString(""));
            Assert.Equal("인문학>언어학", field.GetValidatedString("인문학>언어학"));
            Assert.Null(field.GetFieldValue(""));
        }
    }

    /// <summary>
    /// BlogStatisticJob run by the host on a farm the test creates, against the SQL Server stand-in, with
    /// BlogStatistic installed from its feature.xml and its properties pointed at that farm, database and hour.
    /// </summary>
    public class BlogStatisticJobTests : IClassFixture<SqlServerFixture>
    {
        readonly string host = "http://job" + Guid.NewGuid().ToString("N") + ".local";
        /// <summary>
        /// The log directory is not created here, so the outside-hour test can check it never
        /// appears.
        /// </summary>
        readonly string logDir = Path.Combine(Path.GetTempPath(), "blogwikijob" + Guid.NewGuid().ToString("N"));
        readonly SqlDbAgent agent;
        readonly SPFeatureDefinition feature;
        readonly SPJobDefinition job;

        public BlogStatisticJobTests(SqlServerFixture sql)
        {
            agent = new SqlDbAgent { ConnectionString = sql.ConnectionString };
            SPWebApplication app = SPWebApplication.Lookup(new Uri(host));
            SPSite portal = app.Sites.Add("/", "Portal", "", 1042, "BLOGWIKI.POC.BLOGPORTALTEMPLATE", "BLOGWIKI\\kim", "김민수", "kim@blogwiki.local");
            // TeamA has three posts all tagged News, one also tagged Event; TeamB has one tagged
            // Sports and News, giving the tag totals News 3, Event 1 and Sports 1 checked below.
            SPList teamA = PostsOf(portal.RootWeb.Webs.Add("TeamA", "개발팀", "", 1042, "BLOG", false, false));
            AddItem(teamA, "Launch", "1;#News;#2;#Event");
            AddItem(teamA, "Weekly", "1;#News");
            AddItem(teamA, "공지사항 작성을 위해...", "1;#News");
            AddItem(PostsOf(portal.RootWeb.Webs.Add("TeamB", "영업팀", "", 1042, "BLOG", false, false)), "Match", "3;#Sports;#1;#News");

            SPWeb myHost = app.Sites.Add("/my", "My", "", 1042, "SPSMSITEHOST", "BLOGWIKI\\kim", "김민수", "kim@blogwiki.local").OpenWeb();
            // A visit graph for kim on the my-site host, with TotalCnt 4.
            myHost.Properties.Add("kim_SiteVisitGraphCount", "<VisitDays TotalCnt=\"4\"><day date=\"2026-12-01\"><user name=\"BLOGWIKI\\lee\" /></day></VisitDays>");
            myHost.Properties.Update();
            SPWeb blog = app.Sites.Add("/personal/kim", "김민수", "", 1042, "SPSPERS", "BLOGWIKI\\kim", "김민수", "kim@blogwiki.local")
                .RootWeb.Webs.Add("Blog", "내 블로그", "", 1042, "BLOG", false, false);
            // The personal blog gets two posts and three comments.
            SPList posts = PostsOf(blog);
            AddItem(posts, "첫 글", null);
            AddItem(posts, "둘째 글", null);
            SPList comments = blog.Lists[blog.Lists.Add("Comments", "", SPListTemplateType.Comments)];
            for (int i = 0; i < 3; i++)
                AddItem(comments, "댓글", null);

            feature = CoreFarmTests.Install("BlogWiki.Poc.TimeJob", "BlogStatistic");
            portal.Features.Add(feature.Id);
            // Activating the feature on the portal creates the job, found here by name.
            job = app.JobDefinitions.Single(j => j.Name == "BlogStatisticsSumTimeJob");
        }

        static SPList PostsOf(SPWeb web)
        {
            return web.Lists[web.Lists.Add("Posts", "", SPListTemplateType.Posts)];
        }

        static void AddItem(SPList list, string title, string categories)
        {
            SPListItem item = list.Items.Add();
            item["Title"] = title;
            if (categories != null)
                item["PostCategory"] = categories;
            item.Update();
        }

        void RunJobAtHour(int hour)
        {
            // Points the job at this test's portal, my-site host, profile site, database, run hour
            // and log directory before each run.
            var settings = new Dictionary<string, string>
            {
                { "CommunityPortal", host }, { "MySiteCollection", host + "/my" }, { "MyProfileSite", host + "/my" },
                { "DBConnection", agent.ConnectionString }, { "ExecuteHour", hour.ToString() }, { "ErrorLog", logDir },
            };
            foreach (var setting in settings)
                feature.Properties[setting.Key].Value = setting.Value;
            // Execute is called directly with a fresh Guid as the target instance, without the
            // timer schedule.
            job.Execute(Guid.NewGuid());
        }

        string[] Rows(string table, string columns)
        {
            // Only rows stamped with today's short date string are read, ordered by Seq, each
            // joined with "|".
            var parameters = new List<SqlParameter> { new SqlParameter("@UpdateDate", DateTime.Now.ToShortDateString()) };
            return agent.GetDataSet("SELECT " + columns + " FROM dbo." + table + " WHERE UpdateDate = @UpdateDate ORDER BY Seq", parameters, CommandType.Text)
                .Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }

        [Fact]
        public void BlogStatisticJob_InItsHour_WritesTheStatisticsAndLogs()
        {
            RunJobAtHour(DateTime.Now.Hour);

            Assert.Equal(new[] { "News|3", "Event|1", "Sports|1" }, Rows("Tags", "TagName, TagCnt"));
            // Team blogs rank by post count: TeamA with 3, then TeamB with 1.
            Assert.Equal(new[] { "개발팀|" + host + "/TeamA|3", "영업팀|" + host + "/TeamB|1" }, Rows("TeamBlogRank", "BlogName, BlogUrl, PostCnt"));
            Assert.Equal(new[] { "개발팀|" + host + "/TeamA", "영업팀|" + host + "/TeamB" }, Rows("NewBlog", "BlogName, BlogUrl"));
            Assert.Equal(new[] { "[김민수] 내 블로그|" + host + "/personal/kim/Blog|9" }, Rows("PersonalBlog", "BlogName, BlogUrl, BlogPoint"));
            // The log file name carries today's date; exactly one line reports normal completion.
            string[] log = File.ReadAllLines(Path.Combine(logDir, "ErrorLog" + DateTime.Today.ToString("yyyy-MM-dd") + ".txt"));
            Assert.Single(log, line => line.Contains("정상 처리"));

            // As TeamBlogRank and BlogSearchBar read them: the procedure's name as a text command.
            DataTable rank = agent.GetDataSet("dbo.up_SelectTeamBlogRank", new List<SqlParameter>(), CommandType.Text).Tables[0];
            Assert.Equal(new[] { "개발팀", "영업팀" }, rank.Rows.Cast<DataRow>().Select(r => (string)r["BlogName"]));
            DataTable tags = agent.GetDataSet("dbo.up_SelectInterestTags", new List<SqlParameter>(), CommandType.Text).Tables[0];
            Assert.Equal("News", tags.Rows[0]["TagName"]);
        }

        [Fact]
        public void BlogStatisticJob_OutsideItsHour_WritesNothing()
        {
            // The fixture's database is shared across this class, so rows from the other test may
            // already exist; only the change in count matters.
            int before = Rows("TeamBlogRank", "BlogName").Length;

            // (hour + 1) % 24 is always a different hour, wrapping 23 to 0.
            RunJobAtHour((DateTime.Now.Hour + 1) % 24);

            Assert.Equal(before, Rows("TeamBlogRank", "BlogName").Length);
            // No log directory means the job returned before logging anything.
            Assert.False(Directory.Exists(logDir));
        }
    }
}
