// Example site: the farm SharePoint would hold for BlogWiki.Poc, created once at start (Global.asax).
// Sites, webs, lists, items, users, profiles and search documents are made through the SharePoint
// stand-in's creation calls (see notes/api.md); the project's features are installed from their
// feature.xml and activated where the site templates would activate them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.UI.WebControls.WebParts;
using Microsoft.Office.Server;
using Microsoft.Office.Server.Search.Query;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using BlogWiki.Poc.FieldTypes;

namespace BlogWiki.Poc.Example
{
    /// <summary>Stands for one of SharePoint's own web parts a new personal site starts with (it renders nothing of its own).</summary>
    public class SharePointDefaultPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
    }

    /// <summary>
    /// Builds the whole example farm through Create: it installs the feature definitions, adds site
    /// collections, webs, lists, items, user profiles and the web properties the pages read, then
    /// activates features and runs the statistics job once. The helpers below each add one kind of
    /// content. AddPost, AddDirectoryEntry and AddProfile also add a matching search document from
    /// the same values, so list data and search results agree.
    /// </summary>
    public static class ExampleFarm
    {
        /// <summary>
        /// Base address of the web application: WebApplication resolves it, and the profile MySite
        /// values and the people search paths are built from it.
        /// </summary>
        public const string Url = "http://127.0.0.1:8080";
        /// <summary>
        /// Logins in domain\name form, the key of SiteUsers and of CreateUserProfile;
        /// ProfileHelper.GetProfileByLoginID passes such a login to UserExists, or matches the part
        /// after the backslash against each profile's AccountName.
        /// </summary>
        public const string Kim = @"BLOGWIKI\kim";
        public const string Lee = @"BLOGWIKI\lee";
        public const string Park = @"BLOGWIKI\park";
        /// <summary>
        /// Choi is the owner of a personal site only: it is not added to the portal's users and
        /// gets no profile, so GetProfileByLoginID returns NoValue for it.
        /// </summary>
        public const string Choi = @"BLOGWIKI\choi";

        /// <summary>
        /// Lock object and flag that let Create build the farm at most once per process.
        /// </summary>
        static readonly object sync = new object();
        static bool created;

        public static SPWebApplication WebApplication
        {
            // Resolved again on each get rather than kept in a field.
            get { return SPWebApplication.Lookup(new Uri(Url)); }
        }

        /// <param name="repositoryRoot">the folder holding the project folders (feature.xml files)</param>
        public static void Create(string repositoryRoot)
        {
            // The first caller sets the flag inside the lock and goes on to build; every later
            // caller returns at once.
            lock (sync)
            {
                if (created) return;
                created = true;
            }
            SPWebApplication webApp = WebApplication;

            // Features, as a solution deployment installs them.
            SPFeatureDefinition blogCks = Install(repositoryRoot, "BlogWiki.Poc.FeatureReceiver/features/BlogCKS/feature.xml");
            // Each definition is kept for its Id, which the activation block near the end of
            // Create passes to Features.Add.
            SPFeatureDefinition blogMySite = Install(repositoryRoot, "BlogWiki.Poc.FeatureReceiver/features/BlogMySite/feature.xml");
            SPFeatureDefinition blogStatistic = Install(repositoryRoot, "BlogWiki.Poc.TimeJob/features/BlogStatistic/feature.xml");
            SPFeatureDefinition bestWiki = Install(repositoryRoot, "BlogWiki.Poc.WebControls/features/BestWiki/feature.xml");

            // ---- The blog portal: site collection "/", kim its owner (site admin), lee a user.
            SPSite portal = webApp.Sites.Add("/", "BlogWiki 포털", "블로그와 위키 포털", 1042,
                "BLOGWIKI.POC.BLOGPORTALTEMPLATE", Kim, "김민준", "kim@blogwiki.local");
            SPWeb root = portal.RootWeb;
            // Kim needs no Add, because it is the owner given to Sites.Add above; the indexer
            // lookups below rely on these users existing.
            root.SiteUsers.Add(Lee, "lee@blogwiki.local", "이서연", "");
            root.SiteUsers.Add(Park, "park@blogwiki.local", "박지호", "");
            SPUser kim = root.SiteUsers[Kim];
            SPUser lee = root.SiteUsers[Lee];

            // Team blogs, direct children of the portal web (the statistics job expects them there).
            SPWeb devBlog = root.Webs.Add("DevTeam", "개발팀 블로그", "개발팀의 팀 블로그", 1042, "BLOG", false, false);
            // The Posts list is returned for AddPost; the Comments list is found again by its
            // title in AddComment.
            SPList devPosts = AddBlogLists(devBlog);
            // Categories use the id;#name pairs of a lookup value, the day offset -3 backdates the
            // post three days, and the last argument becomes the BlogCategory search property.
            AddPost(devPosts, "SharePoint 개발 환경 구축", "<p>Mono와 nginx로 개발 환경을 구축했습니다.</p>", "1;#SharePoint;#2;#개발", kim, -3, SPModerationStatusType.Approved, "IT");
            AddPost(devPosts, "위키 카테고리 기능 소개", "<p>위키 페이지를 카테고리로 분류합니다.</p>", "2;#개발;#3;#Wiki", lee, -2, SPModerationStatusType.Approved, "IT");
            // A pending post is stored in the list but gets no search document, since AddPost
            // returns before indexing any post that is not approved.
            AddPost(devPosts, "다음 릴리스 계획 (초안)", "<p>아직 승인되지 않은 글입니다.</p>", "2;#개발", kim, -1, SPModerationStatusType.Pending, "IT");
            AddComment(devBlog, "좋은 글 감사합니다", "<p>환경 구축에 도움이 되었습니다.</p>", lee);

            SPWeb salesBlog = root.Webs.Add("SalesTeam", "영업팀 블로그", "영업팀의 팀 블로그", 1042, "BLOG", false, false);
            SPList salesPosts = AddBlogLists(salesBlog);
            AddPost(salesPosts, "고객 세미나 Q&A 후기", "<p>고객 세미나가 성황리에 끝났습니다.</p>", "1;#News;#2;#Event;#5;#R&D", lee, -4, SPModerationStatusType.Approved, "영업");
            AddPost(salesPosts, "분기 실적 공유", "<p>이번 분기 실적을 공유합니다.</p>", "1;#News", kim, 0, SPModerationStatusType.Approved, "영업");
            AddComment(salesBlog, "축하합니다", "<p>세미나 준비하느라 수고하셨습니다.</p>", kim);
            // Weeks 1 to 11 add eleven posts, which makes thirteen approved sales posts. Even
            // weeks are by Kim and odd weeks by Lee. Offsets run from -8 to -18 days, so all of
            // them are older than the other two sales posts.
            for (int week = 1; week <= 11; week++) // enough posts for a second page of search results
                AddPost(salesPosts, "주간 영업 보고 " + week + "주차", "<p>" + week + "주차 영업 활동 보고입니다.</p>", "1;#News;#4;#Report",
                    week % 2 == 0 ? kim : lee, -7 - week, SPModerationStatusType.Approved, "영업");

            // ---- The wiki portal with its "Wiki Pages" library, the WikiCategory field and the category tree.
            SPWeb wiki = root.Webs.Add("WikiPortal", "위키 포털", "지식 위키", 1042, "WIKI", false, false);
            // Lists.Add returns the new list's id and the indexer opens the list by it.
            // WebPageLibrary is the template that SharePointUrlModule looks for when it sends a
            // wiki page to wkpstd.aspx.
            SPList wikiPages = wiki.Lists[wiki.Lists.Add("Wiki Pages", "위키 페이지", SPListTemplateType.WebPageLibrary)];
            // Added before any page, so that AddWikiPage can set the WikiCategory value on these
            // items.
            wikiPages.Fields.Add(new WikiCategoryField(wikiPages.Fields, "WikiCategory"));
            // The [[name]] and [[name|text]] markers are stored in WikiField just as written.
            AddWikiPage(wikiPages, "Home.aspx", null, kim, -10,
                "<p>위키 포털에 오신 것을 환영합니다. [[한국어 문법]] 또는 [[SharePoint 시작하기]]부터 읽어 보세요.</p>");
            // The category is a '>'-joined path of names, here the names of c01, c0101 and c010101
            // in the tree written into _WikiCategory below.
            AddWikiPage(wikiPages, "한국어 문법.aspx", "인문학>언어학>한국어", lee, -5,
                "<p>한국어 문법의 기초를 정리합니다.</p><p><img src=\"/_layouts/images/example/hangul.gif\" alt=\"한글\" /></p><p>자세한 내용은 [[언어학 입문]]을 보세요.</p>");
            AddWikiPage(wikiPages, "언어학 입문.aspx", "인문학>언어학", kim, -4,
                "<p>언어학은 언어의 구조와 쓰임을 연구하는 학문입니다.</p>");
            AddWikiPage(wikiPages, "세계사 개요.aspx", "인문학>역사학", lee, -2,
                "<p>고대부터 현대까지 세계사의 흐름을 간단히 살펴봅니다.</p>");
            // Offset 0 makes this the newest of the eight pages.
            AddWikiPage(wikiPages, "SharePoint 시작하기.aspx", "과학기술>컴퓨터>SharePoint", kim, 0,
                "<p>SharePoint 사이트를 만드는 방법입니다.</p><p><img src=\"/_layouts/images/example/sharepoint.gif\" alt=\"SharePoint\" /></p>");
            // Older pages: eight in all, so NewWiki's limit of seven shows; 위키란 (About, over 300 characters, two
            // pictures) and 묻고 답하기 (Q&A) are WikiCreated's links.
            AddWikiPage(wikiPages, "위키란.aspx", null, kim, -30,
                "<p>위키(Wiki)는 여러 사람이 함께 문서를 쓰고 고치는 웹 사이트입니다. 이 포털에서는 누구나 [[Home|첫 페이지]]에서 시작해 새 페이지를 만들 수 있고, 다른 페이지 이름을 이중 대괄호로 감싸 [[언어학 입문]]처럼 연결합니다.</p>" +
                "<p>페이지를 만들 때에는 먼저 같은 주제의 페이지가 있는지 검색 상자로 찾아 보고, 없으면 위키 만들기 메뉴에서 새 페이지를 만듭니다. 페이지에는 위키 카테고리를 지정해 두면 카테고리 트리에서 쉽게 찾을 수 있습니다.</p>" +
                "<p>좋은 페이지는 Best Wiki 단추로 추천할 수 있으며, 추천된 페이지는 위키 포털 첫 화면의 추천 위키와 오늘의 사진에 나타납니다. 잘못된 내용을 발견하면 누구나 바로 고칠 수 있고, 바뀐 내용은 최근 변경 날짜로 남습니다. 이 문장은 300자를 넘어 잘려서 보이지 않습니다.</p>\n" +
                "<p><img src=\"/_layouts/images/example/hangul.gif\" alt=\"위키 문서\" /></p><p><img src=\"/_layouts/images/example/sharepoint.gif\" alt=\"위키 사이트\" /></p>");
            // Across the eight pages the offsets are 0, -2, -4, -5, -10, -15, -20 and -30, so the
            // page just above, at -30, is the oldest and is the one left out when only the seven
            // newest are taken.
            AddWikiPage(wikiPages, "묻고 답하기.aspx", null, lee, -20,
                "<p>위키 사용에 대해 묻고 답합니다.</p><p>Q. 새 페이지는 어떻게 만드나요? A. [[위키 작성 안내]]를 보세요.</p>");
            AddWikiPage(wikiPages, "위키 작성 안내.aspx", null, kim, -15,
                "<p>새 페이지는 위키 만들기 메뉴에서 만들고, 다른 페이지는 이름을 이중 대괄호로 감싸 연결합니다.</p>");
            // Every Category element carries its parent id (empty at the top level) and its own
            // id, and ids grow by two digits a level. For example, c0201 is a child of c02.
            wiki.Properties["_WikiCategory"] =
                "<WikiCategories>" +
                Category("", "c01", "인문학") + Category("c01", "c0101", "언어학") + Category("c0101", "c010101", "한국어") +
                Category("c01", "c0102", "역사학") +
                Category("", "c02", "과학기술") + Category("c02", "c0201", "컴퓨터") + Category("c0201", "c020101", "SharePoint") +
                "</WikiCategories>";
            // Without this call the change to the property bag is not saved.
            wiki.Properties.Update();

            // A team's own wiki without the Best Wiki feature and with no best pages.
            SPWeb devWiki = devBlog.Webs.Add("Wiki", "개발팀 위키", "개발팀의 위키", 1042, "WIKI", false, false);
            SPList devWikiPages = devWiki.Lists[devWiki.Lists.Add("Wiki Pages", "위키 페이지", SPListTemplateType.WebPageLibrary)];
            AddWikiPage(devWikiPages, "Home.aspx", null, kim, -1, "<p>개발팀 위키입니다.</p>");

            // ---- The site directory and its "Sites" list (categories: the SiteCategory multi-choice field).
            SPWeb directory = root.Webs.Add("SiteDirectory", "사이트 디렉터리", "포털의 사이트 목록", 1042, "SPSSITES", false, false);
            SPList sites = directory.Lists[directory.Lists.Add("Sites", "사이트 목록", SPListTemplateType.GenericList)];
            // A multi-choice field with three choices; AddDirectoryEntry writes its values in the
            // ;#a;#b;# form such a field stores.
            sites.Fields.AddFieldAsXml("<Field Type=\"MultiChoice\" DisplayName=\"사이트 분류\" Name=\"SiteCategory\" StaticName=\"SiteCategory\">" +
                "<CHOICES><CHOICE>IT</CHOICE><CHOICE>영업</CHOICE><CHOICE>지식</CHOICE></CHOICES></Field>");
            // Holds "url, description" text, as AddDirectoryEntry writes it.
            sites.Fields.Add("URL", SPFieldType.URL, false);
            AddDirectoryEntry(sites, devBlog, "IT");
            AddDirectoryEntry(sites, salesBlog, "영업");
            // Two categories give a SiteCategory value of ";#지식;#IT;#", and both go into the
            // entry's BlogCategory search property.
            AddDirectoryEntry(sites, wiki, "지식", "IT");

            // ---- The MySite host and the personal sites (owner = that user, so its site admin).
            SPWeb myHost = webApp.Sites.Add("/my", "내 사이트", "MySite 호스트", 1042, "SPSMSITEHOST", Kim, "김민준", "kim@blogwiki.local").RootWeb;
            // Eleven titles with three empty ones, at positions 2, 5 and 9, so kim_photo2.jpg,
            // kim_photo5.jpg and kim_photo9.jpg get no Title.
            AddPersonalSite(webApp, Kim, "kim", "김민준", new[] { "서울 야경", "", "한강 공원", "제주 바다", "", "설악산 단풍", "부산 해운대",
                "경복궁 야간 개장 관람 후기", "", "남산 타워", "북한산" });
            AddPersonalSite(webApp, Lee, "lee", "이서연", new[] { "여행 사진" });
            // Park and Choi still get a picture library (empty) and a home page with the default
            // parts.
            AddPersonalSite(webApp, Park, "park", "박지호", new string[0], false); // no blog yet
            AddPersonalSite(webApp, Choi, "choi", "최유나", new string[0], false); // not visited yet: its parts as created
            // park's profile visits of the five days before today, as SiteVisitCountGraph keeps them.
            StringBuilder visitDays = new StringBuilder();
            // Days -5 to -1 give five day elements, each with one visit by Kim, which matches
            // TotalCnt="5"; dates are written as yyyy-MM-dd.
            for (int day = -5; day < 0; day++)
                visitDays.Append("<day date=\"" + DateTime.Now.AddDays(day).ToString("yyyy-MM-dd") + "\"><user name=\"" + Kim + "\" /></day>");
            myHost.Properties["park_SiteVisitGraphCount"] = "<VisitDays TotalCnt=\"5\">" + visitDays + "</VisitDays>";
            // lee's: two visits on the 10th of two months.
            myHost.Properties["lee_SiteVisitGraphCount"] = "<VisitDays TotalCnt=\"2\"><day date=\"2026-01-10\"><user name=\"" + Kim + "\" /></day>"
                + "<day date=\"2026-02-10\"><user name=\"" + Kim + "\" /></day></VisitDays>";
            // Saves both visit records in one update.
            myHost.Properties.Update();

            // ---- Profiles (lee has no picture) and the people search documents.
            AddProfile(Kim, "김민준", "/_layouts/images/example/kim.gif", "개발팀", "kim@blogwiki.local", "02-1234-5678", "선임 연구원",
                "1985-03-14", "C#, SharePoint", "위키, 블로그", "포털 개발", "<p>포털과 위키를 만듭니다.</p>", Url + "/personal/kim");
            // A null picture leaves PictureURL unset, both in the profile and in the people search
            // document.
            AddProfile(Lee, "이서연", null, "영업팀", "lee@blogwiki.local", "02-1234-9876", "대리",
                "1990-11-02", "영업 기획", "여행, 사진", "고객 관리", "<p>고객을 만나는 일을 합니다.</p>", Url + "/personal/lee");
            AddProfile(Park, "박지호", null, "개발팀", "park@blogwiki.local", "02-1234-1111", "연구원",
                "1995-07-21", "Java", "등산", "테스트", "<p>새로 입사했습니다.</p>", Url + "/personal/park");

            // ---- Features the site templates activate.
            root.Features.Add(blogCks.Id);              // "CKS EBE" on the portal web (MyBlogFeatureAvtivate looks for it there)
            // Activated on the site collection, while the CKS feature above goes on the root web,
            // where BlogCKSReceiver casts its parent to SPWeb.
            portal.Features.Add(blogStatistic.Id);      // registers the statistics timer job
            // Only the wiki portal gets Best Wiki; the team wiki under DevTeam does not.
            wiki.Features.Add(bestWiki.Id);             // the Best Wiki button on wiki pages
            // BlogMySiteReceiver casts its parent to SPWeb and swaps default.master for
            // BlogWikiMySite.master in MasterUrl and CustomMasterUrl. Each personal site is opened
            // by URL, and the using block disposes it.
            foreach (string login in new[] { "kim", "lee", "park", "choi" })
                using (SPSite personal = new SPSite(Url + "/personal/" + login))
                    personal.RootWeb.Features.Add(blogMySite.Id);

            // The statistics the timer service writes daily at the job's ExecuteHour: a farm that has been up a
            // day has them, so the example runs the job once now, at that hour (TeamBlogRank, BlogSearchBar's
            // interest tags, which it caches for ten minutes from the first page).
            RunAtExecuteHour(blogStatistic.Id, "BlogStatisticsSumTimeJob");
        }

        /// <summary>Runs the registered job as the timer service does in its feature's ExecuteHour (set to now meanwhile).</summary>
        static void RunAtExecuteHour(Guid featureId, string jobName)
        {
            // The ExecuteHour property of the farm's definition of the feature, which the job's
            // run hour is read from.
            SPFeatureProperty hour = SPFarm.Local.FeatureDefinitions[featureId].Properties["ExecuteHour"];
            // The old value is kept so that the finally block can put it back.
            string setHour = hour.Value;
            // Stored as text with no leading zero; for example, a run at 9 o'clock sets "9".
            hour.Value = DateTime.Now.Hour.ToString();
            // The finally block restores the hour even if a job throws.
            try
            {
                // Every job with that name in the web application runs, each with a new Guid as
                // its target instance id.
                foreach (SPJobDefinition job in WebApplication.JobDefinitions)
                    if (job.Name == jobName)
                        job.Execute(Guid.NewGuid());
            }
            finally
            {
                hour.Value = setHour;
            }
        }

        static SPFeatureDefinition Install(string repositoryRoot, string relativePath)
        {
            // Guid.Empty adds the definition with no owning solution, and true forces the add.
            return SPFarm.Local.FeatureDefinitions.Add(Path.Combine(repositoryRoot, relativePath), Guid.Empty, true);
        }

        /// <summary>A blog's Posts (301) and Comments (302) lists; returns Posts.</summary>
        static SPList AddBlogLists(SPWeb blog)
        {
            // Lists.Add returns an id, which the indexer resolves to the new list.
            SPList posts = blog.Lists[blog.Lists.Add("Posts", "게시물", SPListTemplateType.Posts)];
            blog.Lists.Add("Comments", "댓글", SPListTemplateType.Comments);
            return posts;
        }

        /// <param name="directoryCategory">the site directory category of the blog (search property BlogCategory), null for none</param>
        static void AddPost(SPList posts, string title, string body, string categories, SPUser author, int days, SPModerationStatusType status, string directoryCategory)
        {
            // One timestamp is used for PublishedDate, Created and the search Write field; an
            // offset of -3 gives three days before now.
            DateTime published = DateTime.Now.AddDays(days);
            SPListItem post = posts.Items.Add();
            post["Title"] = title;
            post["Body"] = body;
            post["PostCategory"] = categories;
            post["PublishedDate"] = published;
            post["Created"] = published;
            post["Author"] = author;
            post["Editor"] = author;
            post["_ModerationStatus"] = (int)status;
            // Update comes before indexing so that post.ID is assigned for the DispForm path
            // below.
            post.Update();

            // Pending and other unapproved posts end here, after being saved to the list.
            if (status != SPModerationStatusType.Approved)
                return; // the crawler indexes approved posts only
            SPWeb blog = posts.ParentWeb;
            // Size counts the body's characters including tags, while the summary and description
            // hold the body with its tags removed.
            Dictionary<string, object> document = new Dictionary<string, object>
            {
                { "Title", title },
                { "Path", blog.Url + "/Lists/Posts/DispForm.aspx?ID=" + post.ID },
                { "Write", published },
                { "ContentClass", "STS_ListItem_Posts" },
                { "IsDocument", false },
                { "Author", author.Name },
                { "SiteTitle", blog.Title },
                { "Size", body.Length },
                { "HitHighlightedSummary", StripTags(body) },
                { "Description", StripTags(body) },
                { "BlogTag", new[] { categories } }, // the crawled tag lookup: one value, "id;#name;#id;#name"
            };
            // Personal blogs pass null, so their posts have no BlogCategory.
            if (directoryCategory != null)
                document["BlogCategory"] = new[] { directoryCategory };
            SearchIndex.Add(document);
        }

        static void AddComment(SPWeb blog, string title, string body, SPUser author)
        {
            // The list is found by the title "Comments" that AddBlogLists gave it; comments get no
            // search document and no backdated Created value.
            SPListItem comment = blog.Lists["Comments"].Items.Add();
            comment["Title"] = title;
            comment["Body"] = body;
            comment["Author"] = author;
            comment.Update();
        }

        static void AddWikiPage(SPList pages, string fileName, string category, SPUser author, int days, string html)
        {
            SPListItem page = pages.Items.Add();
            page["FileLeafRef"] = fileName;
            // The last five characters are cut off, so "언어학 입문.aspx" gives the Title "언어학 입문"; the
            // file name is expected to end with .aspx.
            page["Title"] = fileName.Substring(0, fileName.Length - ".aspx".Length);
            page["WikiField"] = html;
            // Null leaves the field unset; only the wiki portal's library has a WikiCategory
            // field.
            if (category != null)
                page["WikiCategory"] = category;
            // Only Created is backdated; pages have no PublishedDate.
            page["Created"] = DateTime.Now.AddDays(days);
            page["Author"] = author;
            page["Editor"] = author;
            page.Update();
        }

        static string Category(string parentId, string id, string name)
        {
            // For example, ("c01", "c0101", "언어학") gives pid="c01" id="c0101" with the name in a
            // CDATA section, so the name is not escaped.
            return "<Category pid=\"" + parentId + "\" id=\"" + id + "\"><![CDATA[" + name + "]]></Category>";
        }

        static void AddDirectoryEntry(SPList sites, SPWeb web, params string[] categories)
        {
            SPListItem entry = sites.Items.Add();
            entry["Title"] = web.Title;
            // SharePoint's URL field text form, the address, a comma and a space, then the
            // description (here the web's title).
            entry["URL"] = web.Url + ", " + web.Title;
            // For example, {"IT"} becomes ";#IT;#".
            entry["SiteCategory"] = ";#" + string.Join(";#", categories) + ";#";
            entry.Update();
            // The search document's Path points at the entry's display form, so it uses entry.ID,
            // which Update has just assigned.
            SearchIndex.Add(new Dictionary<string, object>
            {
                { "Title", web.Title },
                { "Path", sites.ParentWeb.Url + "/Lists/Sites/DispForm.aspx?ID=" + entry.ID },
                { "Write", DateTime.Now },
                { "ContentClass", "STS_ListItem_GenericList" },
                { "IsDocument", false },
                { "SiteTitle", sites.ParentWeb.Title },
                { "HitHighlightedSummary", web.Title },
                { "BlogCategory", categories },
            });
        }

        /// <summary>
        /// /personal/&lt;name&gt; (SPSPERS, owner = the user): a blog subweb (unless withBlog is false), a picture library with pictures
        /// (titles; "" = none, so the file name shows), and default.aspx holding SharePoint's default web parts.
        /// </summary>
        static void AddPersonalSite(SPWebApplication webApp, string login, string name, string displayName, string[] pictureTitles, bool withBlog = true)
        {
            // The login passed as owner becomes the site's owner, which makes the SiteUsers lookup
            // below succeed without an Add.
            SPSite site = webApp.Sites.Add("/personal/" + name, displayName, displayName + "의 내 사이트", 1042, "SPSPERS",
                login, displayName, name + "@blogwiki.local");
            SPWeb web = site.RootWeb;
            SPUser owner = web.SiteUsers[login];

            if (withBlog)
            {
                SPWeb blog = web.Webs.Add("Blog", displayName + "의 블로그", "개인 블로그", 1042, "BLOG", false, false);
                SPList posts = AddBlogLists(blog);
                // Offsets -6 and -1 days; null means the posts carry no BlogCategory search
                // property.
                AddPost(posts, displayName + "의 첫 글", "<p>개인 블로그를 시작합니다.</p>", "1;#일상", owner, -6, SPModerationStatusType.Approved, null);
                AddPost(posts, "주말 이야기", "<p>주말에 다녀온 곳을 적습니다.</p>", "1;#일상;#2;#여행", owner, -1, SPModerationStatusType.Approved, null);
                AddComment(blog, "반가워요", "<p>블로그 개설을 축하합니다.</p>", owner);
            }

            SPList pictures = web.Lists[web.Lists.Add("Shared Pictures", "공유 사진", SPListTemplateType.PictureLibrary)];
            for (int i = 0; i < pictureTitles.Length; i++)
            {
                SPListItem picture = pictures.Items.Add();
                // File names are numbered from 1: index 0 gives "<name>_photo1.jpg".
                picture["FileLeafRef"] = name + "_photo" + (i + 1) + ".jpg";
                // An empty title leaves Title unset, so the file name is what shows.
                if (pictureTitles[i] != "")
                    picture["Title"] = pictureTitles[i];
                // Pictures get older toward the front of the array: with eleven titles, index 0 is
                // dated 11 days back and index 10 is dated 1 day back.
                picture["Created"] = DateTime.Now.AddDays(i - pictureTitles.Length);
                picture["Author"] = owner;
                picture.Update();
            }

            // The home page's content is only a placeholder; the parts below are what it holds.
            SPFile home = web.RootFolder.Files.Add("default.aspx", Encoding.UTF8.GetBytes("<!-- personal site home page -->"));
            // The using block disposes the web part manager after the six parts are added.
            using (SPLimitedWebPartManager parts = home.GetLimitedWebPartManager(PersonalizationScope.Shared))
            {
                AddDefaultPart(parts, "Get Started with My Site", "TopZone", 0);
                AddDefaultPart(parts, "RSS Viewer", "MiddleLeftZone", 0);
                AddDefaultPart(parts, "My Calendar", "MiddleRightZone", 0);
                // Two zones hold two parts each, ordered by the index, 0 then 1.
                AddDefaultPart(parts, "Recent Blog Posts", "MiddleRightZone", 1);
                AddDefaultPart(parts, "SharePoint Sites", "BottomZone", 0);
                AddDefaultPart(parts, "Colleague Tracker", "BottomZone", 1);
            }
        }

        static void AddDefaultPart(SPLimitedWebPartManager parts, string title, string zone, int index)
        {
            // Carries only its title, since this part type renders nothing.
            SharePointDefaultPart part = new SharePointDefaultPart();
            part.Title = title;
            parts.AddWebPart(part, zone, index);
        }

        static void AddProfile(string login, string name, string picture, string department, string email, string phone, string jobTitle,
            string birthday, string skills, string interests, string responsibility, string aboutMe, string mySite)
        {
            // Uses ServerContext.Default, while ProfileHelper reads profiles through
            // ServerContext.Current.
            UserProfileManager profiles = new UserProfileManager(ServerContext.Default);
            UserProfile profile = profiles.CreateUserProfile(login);
            profile["PreferredName"].Value = name;
            if (picture != null)
                profile["PictureURL"].Value = picture;
            profile["Department"].Value = department;
            profile["WorkEmail"].Value = email;
            profile["WorkPhone"].Value = phone;
            profile["JobTitle"].Value = jobTitle;
            profile["SPS-Birthday"].Value = birthday;
            profile["SPS-Skills"].Value = skills;
            profile["SPS-Interests"].Value = interests;
            profile["SPS-Responsibility"].Value = responsibility;
            profile["AboutMe"].Value = aboutMe;
            profile["mysite"].Value = mySite;
            // Commit saves the profile before its UserProfile_GUID is read back for the search
            // document.
            profile.Commit();

            // The login is escaped into the query string, so the backslash becomes %5C; Path and
            // Url carry the same value.
            Dictionary<string, object> person = new Dictionary<string, object>
            {
                { "Title", name },
                { "PreferredName", name },
                { "AccountName", login },
                { "Path", Url + "/my/Person.aspx?accountname=" + Uri.EscapeDataString(login) },
                { "Url", Url + "/my/Person.aspx?accountname=" + Uri.EscapeDataString(login) },
                { "ContentClass", "urn:content-class:SPSPeople" },
                { "IsDocument", false },
                { "Department", department },
                { "JobTitle", jobTitle },
                { "WorkPhone", phone },
                { "Workemail", email },
                { "AboutMe", StripTags(aboutMe) },
                { "Write", DateTime.Now },
                { "UserProfile_Guid", profiles.GetUserProfile(login)["UserProfile_GUID"].Value },
            };
            // Left out when no picture is given, matching the profile.
            if (picture != null)
                person["PictureURL"] = picture;
            SearchIndex.Add(person);
        }

        static string StripTags(string html)
        {
            // Removes everything from each '<' to the next '>' and keeps the text between tags, so
            // "<p>a</p>" becomes "a"; entities are left as they are.
            return System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", "");
        }
    }
}
