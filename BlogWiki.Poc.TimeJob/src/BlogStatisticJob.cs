/*
 * Timer job that, during a configured hour, collects blog statistics from SharePoint and writes
 * them to a SQL database through stored procedures. Execute reads all of its settings from
 * properties of one feature definition found on the web application's sites and checks the hour.
 * It then opens the web at the community portal URL and runs four collectors in a fixed order: tag
 * counts, posts per team blog, blog web records and one score per personal site. The collectors
 * share one SqlDbAgent, whose connection string only the first two set. One success or failure
 * line is then appended to a dated log file.
 */
using System.Linq;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BlogWiki.Poc.Common;
using System;

namespace BlogWiki.Poc.TimeJob
{
    public class BlogStatisticJob : SPJobDefinition
    {
        /// <summary>
        /// Parameterless constructor kept for the timer service, which needs it to rebuild the job
        /// from its stored definition.
        /// </summary>
        public BlogStatisticJob()
        {
        }

        public BlogStatisticJob(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }

        /// <summary>
        /// Used by the feature receiver: binds the job to the web application with a null server
        /// and SPJobLockType.None, and sets a fixed display title.
        /// </summary>
        public BlogStatisticJob(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.None)
        {
            Title = "블로그 통계수집";
        }

        public override void Execute(Guid targetInstanceId)
        {
            SqlDbAgent DBAgent = new SqlDbAgent();
            string strCommunityPortal = string.Empty, strMySiteCollection = string.Empty, strErrorLog = string.Empty, strConnection = string.Empty, strQueryTermDays = string.Empty, strExecuteHour = string.Empty, strMyProfileSiteUrl = string.Empty;
            
            // Every site collection is checked. The break only leaves the feature loop, so when
            // several sites carry the feature, the settings of the last one enumerated win. If no
            // site carries it, every setting stays an empty string.
            foreach (SPSite site in base.WebApplication.Sites)
            {
                foreach (SPFeature feature in site.Features)
                {
                    if (feature.DefinitionId == new Guid("968D17A0-E51B-46e2-8EA9-901E96E835FA"))
                    {
                        strCommunityPortal = feature.Definition.Properties["CommunityPortal"].Value;
                        strMySiteCollection = feature.Definition.Properties["MySiteCollection"].Value;
                        strMyProfileSiteUrl = feature.Definition.Properties["MyProfileSite"].Value;
                        strConnection = feature.Definition.Properties["DBConnection"].Value;
                        strExecuteHour = feature.Definition.Properties["ExecuteHour"].Value;
                        strQueryTermDays = feature.Definition.Properties["QueryTerm"].Value;
                        strErrorLog = feature.Definition.Properties["ErrorLog"].Value;
                        break;
                    }
                }
                // Each site taken from the web application's Sites collection is disposed once it
                // has been checked.
                site.Dispose();
            }

            // Gate on the server's local hour: with ExecuteHour "3", work runs only when the job
            // fires between 03:00 and 03:59. With the 30-minute schedule this can happen more than
            // once in that hour, and each run inserts a new set of rows. An empty or non-numeric
            // value makes int.Parse throw here, outside the try, so nothing is logged.
            if (DateTime.Now.Hour != int.Parse(strExecuteHour))
                return;

            try
            {
                // The order matters: SumBlogTagClouds sets DBAgent.ConnectionString first, and
                // NewTeamBlog and BestPersonalBlog rely on it without setting it. An exception in
                // any step skips the remaining steps and the success line.
                using (SPSite sitecoll = new SPSite(strCommunityPortal))
                using (SPWeb web = sitecoll.OpenWeb())
                {
                    SumBlogTagClouds(web, DBAgent, strConnection, strQueryTermDays);
                    SumTeamBlogRank(web, DBAgent, strConnection);
                    NewTeamBlog(web, DBAgent, strConnection);
                    BestPersonalBlog(DBAgent, strMySiteCollection, strMyProfileSiteUrl, strConnection, strQueryTermDays);
                }
                StreamLog(strErrorLog, "정상 처리");
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, goes to the same dated log file
                // as the success message.
                StreamLog(strErrorLog, ex.ToString());
            }
            
        }

        private void SumBlogTagClouds(SPWeb web, SqlDbAgent DBAgent, string strConnection, string strQueryTermDays)
        {
            int iQueryTermDays = int.Parse(strQueryTermDays);
            List<string> lisTags = new List<string>();

            //사이트 전체 포스트의 Tags 갯수 집계
            SPSiteDataQuery DataQuery = new SPSiteDataQuery();
            string strQuery = "<OrderBy><FieldRef Name=\"FileRef\" /></OrderBy>";

            // Recursive scope below the given web over every list with server template 301, the
            // blog Posts template. Besides Title, GetSiteData also returns WebId, ListId and ID
            // columns, which are used below to reopen each item.
            DataQuery.Webs = "<Webs Scope=\"Recursive\" />";
            DataQuery.Query = strQuery;
            DataQuery.Lists = "<Lists ServerTemplate=\"301\" />";
            DataQuery.ViewFields = "<FieldRef Name=\"Title\"/>";

            DataTable dtAllPost = web.GetSiteData(DataQuery);
            // The connection string set here stays on the shared DBAgent for the collectors that
            // run after this one.
            DBAgent.ConnectionString = strConnection;


            //dtPost의 WebId, ListId, ID의 값으로 aw.Webs[new Guid(WebID)].Lists[new Guid(ListID)].GetItemById(ID)를 하면 포스트는
            //변경할 item보유
            foreach (DataRow dr in dtAllPost.Rows)
            {
                string WebID = dr["WebId"].ToString();
                string ListID = dr["ListId"].ToString();
                int ID = int.Parse(dr["ID"].ToString());

                // Each post's web and list are opened again to get an updatable SPListItem.
                // blogWeb is disposed at the end of every iteration.
                SPWeb blogWeb = web.Webs[new Guid(WebID)];
                SPList blogPostLib = blogWeb.Lists[new Guid(ListID)];
                SPListItem postToUpdate = blogPostLib.GetItemById(ID);

                // Unsafe updates are turned on only around this post's changes and turned off
                // again before the web is disposed.
                blogWeb.AllowUnsafeUpdates = true;

                // Posts with this exact fixed title are skipped: their tags are neither synced nor
                // counted.
                if (dr["Title"].ToString() != "공지사항 작성을 위해...")
                {
                    string categories = string.Empty;
                    // Any exception while syncing or parsing one post is swallowed, so the
                    // remaining posts are still processed and counted.
                    try
                    {
                        //TM 1.0에 등록된 태그 처리
                        if (postToUpdate["PostCategory"] != null)
                        {
                            // PostCategory is first copied into Categories, then Categories is
                            // copied back. After both steps the two fields match and categories
                            // holds the Categories text. Each copy is saved by its own Update
                            // call.
                            categories = postToUpdate["PostCategory"].ToString();
                            postToUpdate["Categories"] = categories;
                            postToUpdate.Update();
                        }

                        //Post에 등록된 태그 처리
                        if (postToUpdate["Categories"] != null)
                        {
                            categories = postToUpdate["Categories"].ToString();
                            postToUpdate["PostCategory"] = categories;
                            postToUpdate.Update();
                        }
                        // Posts where neither field has a value leave categories empty and add no
                        // tags.
                        if (categories.Length > 0)
                        {
                            if (categories.Contains(";#"))
                            {
                                // The lookup text is split on every ';' and every '#' character,
                                // dropping empty pieces. So "1;#News;#4;#Event" yields
                                // ["1","News","4","Event"], and the odd indexes 1 and 3 give the
                                // tag names News and Event.
                                string[] tags = categories.Split(";#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < tags.Length; i++)
                                {
                                    if (i % 2 == 1)
                                    {
                                        lisTags.Add(tags[i].ToString());
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
                blogWeb.AllowUnsafeUpdates = false;
                blogWeb.Dispose();
            }

            // dtTagCnt ends with one row per distinct tag name and the number of times that tag
            // occurred.
            DataTable dtTagCnt = new DataTable();
            DataColumn tagC = new DataColumn();
            tagC.DataType = System.Type.GetType("System.String");
            tagC.ColumnName = "Category";
            dtTagCnt.Columns.Add(tagC);

            tagC = new DataColumn();
            tagC.DataType = System.Type.GetType("System.Int32");
            tagC.ColumnName = "Count";
            dtTagCnt.Columns.Add(tagC);

            // First pass: add a row with Count 0 for each tag not yet present. The comparison is
            // exact and case-sensitive, so "news" and "News" get separate rows.
            for (int i = 0; i < lisTags.Count; i++)
            {
                if (dtTagCnt.Rows.Count == 0)
                {
                    DataRow rowCnt = dtTagCnt.NewRow();
                    rowCnt["Category"] = lisTags[i].ToString();
                    rowCnt["Count"] = 0;
                    dtTagCnt.Rows.Add(rowCnt);
                }
                else
                {
                    bool existCategory = false;
                    for (int j = 0; j < dtTagCnt.Rows.Count; j++)
                    {
                        if (dtTagCnt.Rows[j][0].ToString() == lisTags[i].ToString())
                        {
                            existCategory = true;
                        }
                    }

                    if (!existCategory)
                    {
                        DataRow rowCnt = dtTagCnt.NewRow();
                        rowCnt["Category"] = lisTags[i].ToString();
                        rowCnt["Count"] = 0;
                        dtTagCnt.Rows.Add(rowCnt);
                    }
                }
            }

            // Second pass: add one to the matching row for every occurrence, so tags
            // ["News","Event","News"] end as News 2 and Event 1.
            for (int i = 0; i < lisTags.Count; i++)
            {
                foreach (DataRow tagRow in dtTagCnt.Rows)
                {
                    if (tagRow["Category"].ToString() == lisTags[i].ToString())
                    {
                        tagRow["Count"] = int.Parse(tagRow["Count"].ToString()) + 1;
                    }
                }
            }

            // One stored procedure call per distinct tag. The count is sent as a string, and the
            // date as a short date string in the server's current culture.
            for (int i = 0; i < dtTagCnt.Rows.Count; i++)
            {
                List<SqlParameter> paramTagData = new List<SqlParameter>();
                paramTagData.Add(new SqlParameter("@TagName", dtTagCnt.Rows[i]["Category"].ToString()));
                paramTagData.Add(new SqlParameter("@TagCnt", dtTagCnt.Rows[i]["Count"].ToString()));
                paramTagData.Add(new SqlParameter("@UpdateDate", DateTime.Now.ToShortDateString()));
                DBAgent.ExecuteQuery("dbo.up_InsertTags", paramTagData, CommandType.StoredProcedure);
                paramTagData.Clear();
            }

            dtAllPost.Dispose();
        }

        private void SumTeamBlogRank(SPWeb web, SqlDbAgent DBAgent, string strConnection)
        {
            //사이트 전체 포스트의 블로그별 포스트 갯수 집계

            SPSiteDataQuery DataQuery = new SPSiteDataQuery();
            // Only items whose ContentType is Post are counted, again across every Posts list
            // (template 301) below the web.
            string whereClause = "<Where><Eq><FieldRef Name=\"ContentType\" /><Value Type=\"Text\">Post</Value></Eq></Where>";
            string orderBYClause = "<OrderBy><FieldRef Name=\"FileRef\" /></OrderBy>";

            DataQuery.Webs = "<Webs Scope=\"Recursive\" />";
            DataQuery.Query = whereClause + orderBYClause;
            DataQuery.Lists = "<Lists ServerTemplate=\"301\" />";
            DataQuery.ViewFields = "<FieldRef Name=\"Title\"/>";

            DataTable dtAllPost = web.GetSiteData(DataQuery);
            DBAgent.ConnectionString = strConnection;

            // dtTeamBlogRank gets one row per blog web title, with that web's ID, title, URL and
            // post count.
            DataTable dtTeamBlogRank = new DataTable();
            DataColumn team = new DataColumn();
            team.DataType = System.Type.GetType("System.String");
            team.ColumnName = "BlogID";
            dtTeamBlogRank.Columns.Add(team);

            team = new DataColumn();
            team.DataType = System.Type.GetType("System.String");
            team.ColumnName = "BlogName";
            dtTeamBlogRank.Columns.Add(team);

            team = new DataColumn();
            team.DataType = System.Type.GetType("System.String");
            team.ColumnName = "BlogUrl";
            dtTeamBlogRank.Columns.Add(team);

            team = new DataColumn();
            team.DataType = System.Type.GetType("System.Int32");
            team.ColumnName = "PostCnt";
            dtTeamBlogRank.Columns.Add(team);

            foreach (System.Data.DataRow postRow in dtAllPost.Rows)
            {
                // The post's web is opened to read its title and URL. It is disposed after each
                // post, whether or not it exists.
                SPWeb temp = web.Webs[new Guid(postRow["WebID"].ToString())];
                if (temp.Exists)
                {
                    // A row is added only for a title not yet present, so two webs with the same
                    // title share one row holding the first web's ID and URL.
                    if (dtTeamBlogRank.Rows.Count == 0)
                    {
                        DataRow rowTeam = dtTeamBlogRank.NewRow();
                        rowTeam["BlogID"] = postRow["WebID"].ToString();
                        rowTeam["BlogName"] = temp.Title;
                        rowTeam["BlogUrl"] = temp.Url;
                        rowTeam["PostCnt"] = 0;
                        dtTeamBlogRank.Rows.Add(rowTeam);
                    }
                    else
                    {
                        for (int i = 0; i < dtTeamBlogRank.Rows.Count; i++)
                        {
                            // Single quotes in the title are doubled so that the Select filter
                            // expression stays valid.
                            System.Data.DataRow[] rtTeam = dtTeamBlogRank.Select("BlogName='" + temp.Title.Replace("'", "''") + "'");
                            if (rtTeam.Length == 0)
                            {
                                DataRow rowTeam = dtTeamBlogRank.NewRow();
                                rowTeam["BlogID"] = postRow["WebID"].ToString();
                                rowTeam["BlogName"] = temp.Title;
                                rowTeam["BlogUrl"] = temp.Url;
                                rowTeam["PostCnt"] = 0;
                                dtTeamBlogRank.Rows.Add(rowTeam);
                            }
                        }
                    }
                }
                temp.Dispose();
            }

            // PostCnt is the number of queried posts whose WebID equals the row's stored BlogID;
            // seven posts under one blog web give PostCnt 7. The row is then sent with the current
            // short date.
            for (int i = 0; i < dtTeamBlogRank.Rows.Count; i++)
            {
                DataRow[] rtTeam = dtAllPost.Select("WebID='" + dtTeamBlogRank.Rows[i]["BlogID"] + "'");
                dtTeamBlogRank.Rows[i]["PostCnt"] = rtTeam.Length;

                List<SqlParameter> paramTeamData = new List<SqlParameter>();
                paramTeamData.Add(new SqlParameter("@BlogName", dtTeamBlogRank.Rows[i]["BlogName"].ToString()));
                paramTeamData.Add(new SqlParameter("@BlogUrl", dtTeamBlogRank.Rows[i]["BlogUrl"].ToString()));
                paramTeamData.Add(new SqlParameter("@PostCnt", dtTeamBlogRank.Rows[i]["PostCnt"].ToString()));
                paramTeamData.Add(new SqlParameter("@UpdateDate", DateTime.Now.ToShortDateString()));
                DBAgent.ExecuteQuery("dbo.up_InsertTeamBlogRank", paramTeamData, CommandType.StoredProcedure);
                paramTeamData.Clear();
            }

            dtAllPost.Dispose();
        }

        private void NewTeamBlog(SPWeb web, SqlDbAgent DBAgent, string strConnection)
        {
            //공동체 블로그에 최초의 포스팅이 일어나면 해당하는 블로그의 New 마크
            foreach (SPWeb webTemp in web.Site.AllWebs)
            {
                // Only webs whose template name is BLOG produce a call. Each sends its title, URL,
                // creation date converted to local time and today's date, so every run reports all
                // such webs again.
                if (webTemp.WebTemplate.Equals("BLOG"))
                {
                    List<SqlParameter> paramNewBlogData = new List<SqlParameter>();
                    paramNewBlogData.Add(new SqlParameter("@BlogName", webTemp.Title));
                    paramNewBlogData.Add(new SqlParameter("@BlogUrl", webTemp.Url));
                    paramNewBlogData.Add(new SqlParameter("@CreateDate", webTemp.Created.ToLocalTime().ToShortDateString()));
                    paramNewBlogData.Add(new SqlParameter("@UpdateDate", DateTime.Now.ToShortDateString()));
                    DBAgent.ExecuteQuery("dbo.up_InsertNewBlog", paramNewBlogData, CommandType.StoredProcedure);
                    paramNewBlogData.Clear();
                }
                webTemp.Dispose();
            }
        }

        private void BestPersonalBlog(SqlDbAgent DBAgent, string strMySiteCollection, string strMyProfileSiteUrl, string strConnection, string strQueryTermDays)
        {
            int iQueryTermDays = int.Parse(strQueryTermDays);
            //개인 블로그의 점수
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The using blocks and Dispose calls release every site and web opened here.
                using (SPSite site = new SPSite(strMySiteCollection))
                {
                    // Runs with elevated privileges. Walks every site collection of the web
                    // application that hosts the MySite collection, not only that one collection.
                    // The using blocks dispose each site and root web.
                    foreach (SPSite siteTemp in site.WebApplication.Sites)
                    {
                        using (siteTemp)
                        using (SPWeb webTemp = siteTemp.OpenWeb())
                        {
                            //TopSite 하부의 MySite 포스팅 관련 통계
                            if (webTemp.WebTemplate.Equals("SPSPERS"))
                            {
                                // Only root webs with template SPSPERS are scored. Because of the
                                // break at the end of this loop, only the first subweb of each is
                                // processed, with a single stored procedure call.
                                foreach (SPWeb oMySubWeb in webTemp.Webs)
                                {
                                    string oUserDisplayName = string.Empty;
                                    string oUserLoginName = string.Empty;
                                    int iVisitCount = 0;
                                    int iPostCount = 0;
                                    int iCommentCount = 0;
                                    int iBlogPoint = 0;

                                    foreach (SPList list in oMySubWeb.Lists)
                                    {
                                        // The comments list count goes into iCommentCount and the
                                        // posts list count into iPostCount. When a web has several
                                        // lists of one kind, the last one enumerated wins.
                                        if (list.BaseTemplate == SPListTemplateType.Comments)
                                        {
                                            // The query has no Where filter, so the count covers
                                            // every item the query returns, not only the recent
                                            // ones.
                                            SPQuery query = new SPQuery();
                                            query.Query = "<OrderBy><FieldRef Name=\"Created\" /></OrderBy>";
                                            SPListItemCollection items = list.GetItems(query);
                                            iCommentCount = items.Count;
                                        }

                                        if (list.BaseTemplate == SPListTemplateType.Posts)
                                        {
                                            SPQuery query = new SPQuery();
                                            query.Query = "<OrderBy><FieldRef Name=\"Created\" /></OrderBy>";
                                            SPListItemCollection items = list.GetItems(query);
                                            iPostCount = items.Count;
                                        }
                                    }


                                    // The owner is the first site admin found; the part after the
                                    // domain backslash, if any, is the login name.
                                    foreach (SPUser userTemp in webTemp.Users)
                                    {
                                        if (userTemp.IsSiteAdmin)
                                        {
                                            // If no site admin is found among the root web's
                                            // users, both names stay empty. The blog name then
                                            // starts with a space, and the visit key is only the
                                            // suffix.
                                            oUserDisplayName = "[" + userTemp.Name + "]";
                                            oUserLoginName = userTemp.LoginName.Split('\\').Length > 1 ? userTemp.LoginName.Split('\\')[1] : userTemp.LoginName;
                                            break;
                                        }
                                    }

                                    //MySite 방문자 통계 가져오기
                                    string strVisitDaysKey = oUserLoginName + "_SiteVisitGraphCount";
                                    // The visit total is looked up in every site collection whose
                                    // URL contains the profile site URL, in webs with template
                                    // SPSMSITEHOST. When several such webs hold the key, the last
                                    // one read wins; if none do, visits stay 0.
                                    foreach (SPSite sitemysiteTemp in site.WebApplication.Sites)
                                    {
                                        if (sitemysiteTemp.Url.Contains(strMyProfileSiteUrl))
                                        {
                                            foreach (SPWeb webmysiteTemp in sitemysiteTemp.AllWebs)
                                            {
                                                if (webmysiteTemp.WebTemplate.Equals("SPSMSITEHOST"))
                                                {
                                                    foreach (string key in webmysiteTemp.Properties.Keys)
                                                    {
                                                        if (key.Equals(strVisitDaysKey, StringComparison.CurrentCultureIgnoreCase))
                                                        {
                                                            XmlDocument doc = new XmlDocument();
                                                            // The property value is parsed as XML whose root
                                                            // element VisitDays carries a TotalCnt attribute.
                                                            doc.LoadXml(webmysiteTemp.Properties[strVisitDaysKey]);
                                                            XmlNode node = doc.SelectSingleNode("VisitDays");
                                                            // A missing VisitDays node or TotalCnt attribute, or
                                                            // non-numeric text, throws here and ends the whole
                                                            // Execute run through its catch.
                                                            iVisitCount = int.Parse(node.Attributes["TotalCnt"].Value);
                                                            break;
                                                        }
                                                    }
                                                }
                                                webmysiteTemp.Dispose();
                                            }
                                        }
                                        sitemysiteTemp.Dispose();
                                    }

                                    // The score is a plain unweighted sum: 3 comments, 5 posts and
                                    // 12 visits give 20.
                                    iBlogPoint = iCommentCount + iPostCount + iVisitCount;

                                    List<SqlParameter> paramPersonalData = new List<SqlParameter>();
                                    // The blog name is the owner's bracketed display name, a space
                                    // and the subweb title, for example "[Name] Blog".
                                    paramPersonalData.Add(new SqlParameter("@BlogName", oUserDisplayName + " " + oMySubWeb.Title));
                                    paramPersonalData.Add(new SqlParameter("@BlogUrl", oMySubWeb.Url));
                                    paramPersonalData.Add(new SqlParameter("@BlogPoint", iBlogPoint));
                                    paramPersonalData.Add(new SqlParameter("@UpdateDate", DateTime.Now.ToShortDateString()));
                                    DBAgent.ExecuteQuery("dbo.up_InsertPersonalBlog", paramPersonalData, CommandType.StoredProcedure);
                                    paramPersonalData.Clear();
                                    // Only this subweb is disposed before the break leaves the
                                    // subweb loop.
                                    oMySubWeb.Dispose();
                                    break;
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Appends one line to a per-day file under the given directory, named ErrorLog followed by
        /// the date in yyyy-MM-dd form. The directory is created first if it does not exist.
        /// </summary>
        private void StreamLog(string strErrorLog, string strMessage)
        {
            if (!Directory.Exists(strErrorLog))
            {
                Directory.CreateDirectory(strErrorLog);
            }

            // OpenOrCreate plus the seek to the end adds to today's file instead of overwriting
            // it. The first write after midnight starts a new file.
            FileStream fs = new FileStream(strErrorLog + "\\ErrorLog" + DateTime.Today.ToString("yyyy-MM-dd") + ".txt", FileMode.OpenOrCreate, FileAccess.Write);
            StreamWriter streamWriter = new StreamWriter(fs);
            streamWriter.BaseStream.Seek(0, SeekOrigin.End);
            // The message ends with an explicit newline character before WriteLine adds its own
            // line break, which leaves a blank line between entries.
            streamWriter.WriteLine(String.Format("Time : {0}, Log : {1} \n", DateTime.Now.ToString(), strMessage));
            // Closing the writer flushes the text and also closes the underlying FileStream.
            streamWriter.Close();
        }
    }
}
