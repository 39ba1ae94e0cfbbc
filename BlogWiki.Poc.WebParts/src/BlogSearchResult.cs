/*
 * Reads a keyword, a search type and a page number from the query string and builds a full-text
 * SQL query for blog posts, tags, categories or people. It runs that query through the SharePoint
 * search service for one page of rows and writes the hits as HTML tables, followed by a paging
 * control. OnLoad must run first, because CreateChildControls and Search parse the page number and
 * type it captures. Search sets the paging control's TotalCount before Render outputs the control.
 * The control's page-change event redirects to the result page with a new page number.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using System.Data.SqlClient;
using System.Text;

using Microsoft.SharePoint;

using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Runtime.InteropServices;

using Microsoft.Office.Server;
using Microsoft.Office.Server.Search.Query;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;

namespace BlogWiki.Poc.WebParts
{
    [Guid("7e1153a7-2ef5-403e-bf2e-8d9955721dad")]
    public class BlogSearchResult : Microsoft.SharePoint.WebPartPages.WebPart
    {
        #region Variables

        /// <summary>
        /// Shared by CreateChildControls (setup and event hookup), Search (TotalCount) and Render
        /// (output), so it must be the same instance throughout the request.
        /// </summary>
        CustPageCntrl _PageCntrl = new CustPageCntrl();

        /// <summary>
        /// Read from appSettings when the web part is constructed. _SiteDirectory is appended to
        /// the root web URL to open the site-directory site, and _SiteDirectoryList names the list
        /// read inside it.
        /// </summary>
        private string _SiteDirectory = System.Configuration.ConfigurationManager.AppSettings.Get("SiteDirectory");
        private string _SiteDirectoryList = System.Configuration.ConfigurationManager.AppSettings.Get("ListName");

        /// <summary>
        /// Request state filled by OnLoad; an absent parameter becomes an empty string, or "1" for
        /// the page number.
        /// </summary>
        private string _strKeyword = string.Empty;
        private string _strType = string.Empty;
        /// <summary>
        /// Kept as text and parsed each time it is used, so a non-numeric pagenum makes Int32.Parse
        /// throw a FormatException.
        /// </summary>
        private string _strPageNum = "1";
        /// <summary>
        /// Used both as the query's RowLimit and as the paging control's page size, so one request
        /// returns exactly one page of rows.
        /// </summary>
        private int _PageSize = 10;

        #endregion

        protected override void OnLoad(EventArgs e)
        {
            //웹파트가 로드될 때

            _strKeyword = this.Page.Request.QueryString["k"] != null ? this.Page.Request.QueryString["k"] : "";
            _strType = this.Page.Request.QueryString["type"] != null ? this.Page.Request.QueryString["type"] : "";
            _strPageNum = this.Page.Request.QueryString["pagenum"] != null ? this.Page.Request.QueryString["pagenum"] : "1";
        }

        /// <summary>
        /// The ID includes ClientID so that several instances of this part on one page give their
        /// paging controls distinct IDs.
        /// </summary>
        protected override void CreateChildControls()
        {
            //웹파트가 Html태그를 render하기 직전
            _PageCntrl.ID = "BlogPageCntr" + this.ClientID;
            // Starts at zero; Search replaces it with the real hit count before the control is
            // rendered.
            _PageCntrl.TotalCount = 0;
            _PageCntrl.PageSize = _PageSize;
            _PageCntrl.CurrentPage = Int32.Parse(_strPageNum);
            _PageCntrl.PageIndexChanged += new CustPageCntrl.PageIndexChangeEventHandler(_PageCntrl_PageIndexChanged);

            // Adding the control to the tree lets it take part in postback handling, which is how
            // PageIndexChanged can fire.
            this.Controls.Add(_PageCntrl);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // With neither a keyword nor a type there is nothing to search, so neither the results
            // nor the pager are written.
            if (String.IsNullOrEmpty(_strKeyword) && String.IsNullOrEmpty(_strType)) return;

            // Search has to run before the pager renders, because Search is where the pager's
            // TotalCount gets set.
            writer.WriteLine(Search());
            _PageCntrl.RenderControl(writer);
        }

        /// <summary>
        /// Returns the full result markup as one string; every exception is turned into an error
        /// table carrying the encoded message, so Render always receives markup.
        /// </summary>
        private string Search()
        {
            string strQuery = string.Empty;
            StringBuilder sb = new StringBuilder(1024);

            ServerContext serverContext = ServerContext.Current;

            try
            {
                strQuery = GetQuery();

                // start the query service
                var query = new FullTextSqlQuery(serverContext);
                query.QueryText = strQuery;
                // The OR adds relevant results to whatever result types are already requested;
                // only that table is read below.
                query.ResultTypes |= ResultType.RelevantResults;
                query.EnableStemming = true;
                query.TrimDuplicates = true;
                query.RowLimit = _PageSize;
                query.Culture = System.Globalization.CultureInfo.CurrentCulture;
                query.KeywordInclusion = KeywordInclusion.AllKeywords;
                query.HighlightedSentenceCount = 3;                            
                query.AuthenticationType = QueryAuthenticationType.NtAuthenticatedQuery;

                // StartRow is zero-based: for page 3 with a page size of 10, the formula gives
                // 10*3-10 = 20, so rows 21 to 30 are fetched. Page "1" maps to 0, which the
                // formula would also give.
                if (_strPageNum == "1")
                    query.StartRow = 0;
                else
                    query.StartRow = _PageSize * Int32.Parse(_strPageNum) - _PageSize; // 페이징의 시작번호

                ResultTableCollection results = query.Execute(); // ResultTableCollection

                string strWorkemail = string.Empty;
                string strPictureURL = string.Empty;
                string strWorkPhone = string.Empty;
                string strPreferredName = string.Empty;
                string strAccountName = string.Empty;
                string strJobTitle = string.Empty;
                string strDepartment = string.Empty;
                string strProfilePage = string.Empty;
                string strTagImage = string.Empty;
                string[] strTags;
                string strSelectedString;
                string strBlogPath;
                string strItemPath;

                // TotalRows counts every match across all pages, not just the rows returned here,
                // which is the figure both the header text and the pager need.
                ResultTable tblResult = results[ResultType.RelevantResults];

                _PageCntrl.TotalCount = tblResult.TotalRows;

                // With no matches, a single message row is written, with the keyword HTML-encoded.
                if (tblResult.TotalRows == 0)
                {
                    sb.AppendLine("<table width=\"100%\" height=\"200px\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" class=\"menu\">");
                    sb.AppendLine("    <tr>");
                    sb.AppendLine("        <td height=\"30\" align=\"center\">&nbsp;&nbsp;<b>'" + SPHttpUtility.HtmlEncode(_strKeyword) + "'</b> (으)로 검색된 결과가 없습니다.</td>");
                    sb.AppendLine("    </tr>");
                    sb.AppendLine("</table>");
                }
                else
                {
                    sb.AppendLine("<table width=\"100%\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" class=\"menu\">");
                    sb.AppendLine("    <tr>");
                    sb.AppendLine("        <td style=\"background-color:#ececec\" height=\"30\">&nbsp;&nbsp;<b>'" + SPHttpUtility.HtmlEncode(_strKeyword) + "'</b> (으)로 총 <b>" + tblResult.TotalRows.ToString() + "</b> 건이 검색되었습니다.</td>");
                    sb.AppendLine("    </tr>");
                    sb.AppendLine("	<tr>");
                    sb.AppendLine("        <td height=\"20\" valign=\"top\"><span class=\"style2\"></span></td>");
                    sb.AppendLine("    </tr>");
                    sb.AppendLine("</table>");
                    sb.AppendLine("<table width=\"100%\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">");

                    if (tblResult != null)
                    {
                        // Read moves through the returned rows, so at most one page of rows
                        // (RowLimit) is visited.
                        while (tblResult.Read())
                        {
                            // Any type string that contains "people" gets the profile-card layout;
                            // every other type uses the blog-post layout.
                            if (_strType.Contains("people"))
                            {
                                // Each profile column is HTML-encoded before it is inserted, and a
                                // missing column becomes an empty string.
                                strWorkemail = tblResult["Workemail"] != null ? SPHttpUtility.HtmlEncode(tblResult["Workemail"].ToString()) : "";
                                // A profile without a picture falls back to the default no-picture
                                // image.
                                strPictureURL = tblResult["PictureURL"] != null ? SPHttpUtility.HtmlEncode(tblResult["PictureURL"].ToString()) : "/_layouts/images/NO_PIC.GIF";
                                strWorkPhone = tblResult["WorkPhone"] != null ? SPHttpUtility.HtmlEncode(tblResult["WorkPhone"].ToString()) : "";
                                strPreferredName = tblResult["PreferredName"] != null ? SPHttpUtility.HtmlEncode(tblResult["PreferredName"].ToString()) : "";
                                // Only the text after the last backslash is kept, so "a\b" shows
                                // as "b"; a value without a backslash is shown whole.
                                strAccountName = tblResult["AccountName"] != null ? SPHttpUtility.HtmlEncode(tblResult["AccountName"].ToString().Split('\\').Last()) : "";
                                strJobTitle = tblResult["JobTitle"] != null ? SPHttpUtility.HtmlEncode(tblResult["JobTitle"].ToString()) : "";
                                strDepartment = tblResult["Department"] != null ? SPHttpUtility.HtmlEncode(tblResult["Department"].ToString()) : "";
                                strProfilePage = tblResult["Url"] != null ? SPHttpUtility.HtmlEncode(tblResult["Url"].ToString()) : "";
                                

                                sb.AppendLine("    <tr>");
                                sb.AppendLine("        <td height=\"170\" valign=\"middle\">");
                                sb.AppendLine("            <table width=\"755\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
                                sb.AppendLine("                <tr>");
                                sb.AppendLine("                    <td width=\"107\" height=\"130\" align=\"center\" bgcolor=\"#EBEBEB\">");
                                sb.AppendLine("                        <table width=\"84\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"104\" class=\"border01\"><a href=\"" + strProfilePage + "\"><img src=\"" + strPictureURL + "\" width=\"84\" height=\"104\" border=\"0\"></a></td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                        </table>");
                                sb.AppendLine("                    </td>");
                                sb.AppendLine("                    <td width=\"22\">&nbsp;</td>");
                                sb.AppendLine("                    <td width=\"626\" valign=\"top\">");
                                sb.AppendLine("                        <table width=\"100%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"33\" colspan=\"3\" bgcolor=\"#F7F7F7\">");
                                sb.AppendLine("                                    <table width=\"100%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
                                sb.AppendLine("                                        <tr>");
                                sb.AppendLine("                                            <td width=\"5%\"><img src=\"/_layouts/images/wiki_image/mysite_info_ico.gif\"></td>");
                                sb.AppendLine("                                            <td width=\"95%\"><a href=\"" + strProfilePage + "\" class=\"mysite_treea\">" + strPreferredName + " (" + strAccountName + ")</a> </td>");
                                sb.AppendLine("                                        </tr>");
                                sb.AppendLine("                                    </table>");
                                sb.AppendLine("                                </td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"1\" colspan=\"3\" bgcolor=\"#CCCCCC\"></td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"10\" colspan=\"3\"></td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td width=\"10%\" height=\"22\" class=\"blog_txt3\">직 급</td>");
                                sb.AppendLine("                                <td width=\"3%\">:</td>");
                                sb.AppendLine("                                <td width=\"87%\">" + strJobTitle + "</td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"1\" colspan=\"3\" background=\"/_layouts/images/wiki_image/sc_dot.gif\"></td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"22\" class=\"blog_txt3\">부서명</td>");
                                sb.AppendLine("                                <td>:</td>");
                                sb.AppendLine("                                <td>" + strDepartment + "</td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"1\" colspan=\"3\" background=\"/_layouts/images/wiki_image/sc_dot.gif\"></td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"22\" class=\"blog_txt3\">전화번호</td>");
                                sb.AppendLine("                                <td>:</td>");
                                sb.AppendLine("                                <td>" + strWorkPhone + "</td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"1\" colspan=\"3\" background=\"/_layouts/images/wiki_image/sc_dot.gif\"></td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"22\" class=\"blog_txt3\">이메일</td>");
                                sb.AppendLine("                                <td>:</td>");
                                sb.AppendLine("                                <td>" + strWorkemail + "</td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                            <tr>");
                                sb.AppendLine("                                <td height=\"1\" colspan=\"3\" background=\"/_layouts/images/wiki_image/sc_dot.gif\"></td>");
                                sb.AppendLine("                            </tr>");
                                sb.AppendLine("                        </table>");
                                sb.AppendLine("                    </td>");
                                sb.AppendLine("                </tr>");
                                sb.AppendLine("            </table>");
                                sb.AppendLine("        </td>");
                                sb.AppendLine("    </tr>");
                            }
                            else
                            {
                                // Defaults for each row: the item link is the search Path, and the
                                // blog link stays empty unless it is derived below.
                                strBlogPath = string.Empty;
                                strItemPath = tblResult["Path"].ToString();

                                // For list items, the blog link is the path up to the last
                                // "/Lists": "/blogs/a/Lists/Posts/ViewPost.aspx?ID=5" becomes
                                // "/blogs/a".
                                if (tblResult["Path"].ToString().Contains("/Lists"))
                                {
                                    strBlogPath = tblResult["Path"].ToString().Substring(0, tblResult["Path"].ToString().LastIndexOf("/Lists"));
                                }

                                // 사이트 디렉토리인 경우

                                if (tblResult["Path"].ToString().Contains("/SiteDirectory"))
                                {
                                    // Site-directory hits are resolved through the directory list
                                    // with elevated rights; the resolved URL replaces both the
                                    // item link and the blog link.
                                    SPSecurity.RunWithElevatedPrivileges(delegate()
                                    {

                                        // The site is opened from the root web URL plus the
                                        // configured directory path; the using blocks dispose both
                                        // objects when the block ends.
                                        using (SPSite site = new SPSite(SPContext.Current.Site.RootWeb.Url + _SiteDirectory))
                                        using (SPWeb web = site.OpenWeb())
                                        {
                                            string hSubIndex = tblResult["Path"].ToString();
                                            // Takes the text between the first and second '=' as
                                            // the item ID, so "...DispForm.aspx?ID=12" gives "12";
                                            // non-numeric text makes the Int32.Parse below throw.
                                            string strIndex = hSubIndex.Split('=')[1];
                                            string strResult = string.Empty;

                                            SPList list = web.Lists[_SiteDirectoryList];
                                            strResult = list.GetItemById(Int32.Parse(strIndex))["URL"].ToString();

                                            // A URL field value has the form "url, description",
                                            // so only the part before the first comma is kept as
                                            // the link.
                                            if (strResult.Contains(","))
                                            {
                                                strItemPath = strResult.Split(',')[0].ToString();
                                                strBlogPath = strItemPath;
                                            }
                                            else
                                            {
                                                strItemPath = strResult;
                                                strBlogPath = strItemPath;
                                            }
                                        }
                                    });
                                }

                                sb.AppendLine("    <tr>");
                                sb.AppendLine("        <td height=\"20\" valign=\"top\">");

                                // The title and site title are both HTML-encoded and linked to the
                                // item path and the blog path respectively.
                                sb.AppendLine("            <span width=\"200\"><a href=\"" + SPHttpUtility.HtmlEncode(strItemPath) + "\" class=\"blog_txt2a\">" + (tblResult["Title"] != null ? SPHttpUtility.HtmlEncode(tblResult["Title"].ToString()) : "") + "</a></span> | ");
                                sb.AppendLine("            <span width=\"100\"><a href=\"" + SPHttpUtility.HtmlEncode(strBlogPath) + "\" class=\"blog_txt3a\">" + (tblResult["SiteTitle"] != null ? SPHttpUtility.HtmlEncode(tblResult["SiteTitle"].ToString()) : "") + "</a></span> | ");
                                // The Write column is parsed and reformatted as yyyy-MM-dd HH:mm;
                                // the row has no date when the column is null.
                                sb.AppendLine((tblResult["Write"] != null ? Convert.ToDateTime(tblResult["Write"].ToString()).ToString("yyyy-MM-dd HH:mm") : ""));

                                sb.AppendLine("        </td>");
                                sb.AppendLine("    </tr>");
                                sb.AppendLine("    <tr>");
                                // The summary is HTML-encoded as a whole and linked to the item
                                // path, with "..." appended after it.
                                sb.AppendLine("        <td>" + (tblResult["HitHighlightedSummary"] != null ? "<a href=\"" + SPHttpUtility.HtmlEncode(strItemPath) + "\">" + SPHttpUtility.HtmlEncode(tblResult["HitHighlightedSummary"].ToString()) + "...</a>" : "") + "</td>");
                                sb.AppendLine("    </tr>");

                                
                                //Tag, Category
                                if (tblResult["BlogTag"] != null || tblResult["BlogCategory"] != null)
                                {
                                    strTagImage = string.Empty;
                                    strSelectedString = string.Empty;
                                    // A category search lists categories, while every other type
                                    // lists tags, each with its own icon.
                                    if(_strType.Contains("category"))
                                    {
                                        strTagImage = "search_tag_ico2.gif";
                                        strSelectedString = tblResult["BlogCategory"] != null ? tblResult["BlogCategory"].ToString() : "";
                                        if (strSelectedString != "")
                                        {
                                            // The column may hold a string array or a single
                                            // value; either way the values are encoded and joined
                                            // with ", ", so {"a","b"} becomes "a, b".
                                            strTags = tblResult["BlogCategory"] as string[] ?? new string[] { strSelectedString };
                                            strSelectedString = string.Empty;
                                            for (int i = 0; i < strTags.Length; i++)
                                            {
                                                strSelectedString = strSelectedString + (i > 0 ? ", " : "") + SPHttpUtility.HtmlEncode(strTags[i]);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        strTagImage = "search_tag_ico.gif";
                                        // This first GetSplitTags result is used only to test for
                                        // emptiness; the rebuilt value below replaces it.
                                        strSelectedString = tblResult["BlogTag"] != null ? GetSplitTags(tblResult["BlogTag"].ToString()) : "";
                                        string strTag = string.Empty; 
                                        if (strSelectedString != "")
                                        {    
                                            // Array parts are concatenated without a separator
                                            // before parsing; a single string becomes a
                                            // one-element array and passes through unchanged.
                                            strTags = tblResult["BlogTag"] as string[] ?? new string[] { tblResult["BlogTag"].ToString() };
                                            for (int i = 0; i < strTags.Length; i++)
                                            {
                                                strTag = strTag + strTags[i]; 
                                            }
                                            // GetSplitTags turns the ";#"-delimited lookup text
                                            // into clickable tag links.
                                            strSelectedString = GetSplitTags(strTag);
                                        }
                                    }


                                    sb.AppendLine("    <tr>");
                                    sb.AppendLine("        <td height=\"30\" class=\"blog_txt1\"><img src=\"_layouts/images/blog_image/" + strTagImage + "\"> " + strSelectedString + "</td>");
                                    sb.AppendLine("    </tr>");
                                }
                                else
                                {
                                    sb.AppendLine("    <tr>");
                                    sb.AppendLine("        <td height=\"10\">&nbsp;</td>");
                                    sb.AppendLine("    </tr>");
                                }
                                
                                sb.AppendLine("    <tr>");
                                sb.AppendLine("        <td height=\"1\" style=\"background:url(_layouts/images/blog_image/bg_dot02.gif) repeat-x\"></td>");
                                sb.AppendLine("    </tr>");
                                sb.AppendLine("    <tr>");
                                sb.AppendLine("        <td height=\"10\">&nbsp;</td>");
                                sb.AppendLine("    </tr>");
                                
                            }
                        }
                    }
                    
                    sb.AppendLine("</table>");
                }

                
            }
            catch (Exception ex)
            {
                // Any failure in the query or the formatting ends up here, and only the
                // HTML-encoded exception message is shown.
                sb.AppendLine("<table width=\"100%\" height=\"200px\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" class=\"menu\">");
                sb.AppendLine("    <tr>");
                sb.AppendLine("        <td height=\"30\" align=\"center\">오류가 발생하였습니다.<BR>" + SPHttpUtility.HtmlEncode(ex.Message) + "</td>");
                sb.AppendLine("    </tr>");
                sb.AppendLine("</table>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Single quotes in the keyword are doubled, so O'Neil becomes O''Neil and stays inside the
        /// SQL string literal.
        /// </summary>
        private string GetQuery()
        {
            string strQuery = string.Empty;
            string strKeyword = (_strKeyword ?? string.Empty).Replace("'", "''");

            // The first match in the order item, tag, category picks the query, so "itemtag" runs
            // the post query; any other type falls through to the people query.
            if(_strType.Contains("item"))
            {
                // 글
                strQuery = @"SELECT Title, HitHighlightedSummary, Write, ContentClass, Department, IsDocument, Path, Author, Size, SiteTItle, BlogCategory, BlogTag " +
                "FROM Scope() WHERE FREETEXT(defaultproperties, '" + strKeyword + "') AND ContentClass = 'STS_ListItem_Posts' ";
            }
            else if (_strType.Contains("tag"))
            {
                // 태그
                strQuery = @"SELECT Title, HitHighlightedSummary, Write, ContentClass, Department, IsDocument, Path, Author, Size, SiteTItle, BlogCategory, BlogTag " +
                "FROM Scope() WHERE BlogTag Like '" + strKeyword + "' ";
            }
            else if (_strType.Contains("category"))
            {
                // Category
                strQuery = @"SELECT Title, HitHighlightedSummary, Write, ContentClass, Department, IsDocument, Path, Author, Size, SiteTItle, BlogCategory, BlogTag " +
                "FROM Scope() WHERE BlogCategory Like '" + strKeyword + "' ";
            }
            else
            {
                // 사람
                strQuery = @"SELECT Title, Url, SipAddress, Workemail, PictureURL, WorkPhone, PreferredName, AccountName, JobTitle, Department, AboutMe, UserProfile_Guid " +
                "FROM Scope() WHERE FREETEXT(defaultproperties, '" + strKeyword + "') AND Contains(ContentClass, 'SPSPeople') ";
            }

            // Each branch ends its WHERE clause with a space so that this ordering clause can
            // simply be appended.
            strQuery = strQuery + "ORDER BY Rank DESC";

            return strQuery;
        }

        /// <summary>
        /// Replaces any tag starting with "c" by a span carrying the keyword-highlight class, so
        /// "&lt;c0&gt;blog&lt;/c0&gt;" becomes "&lt;span
        /// class='sk_SearchKeyText'&gt;blog&lt;/span&gt;".
        /// </summary>
        private string KeywordHightlight(string strKeyword)
        {
            string strReturn = string.Empty;
            strReturn = Regex.Replace(strKeyword, "<c[^>]*>", "<span class='sk_SearchKeyText'>", RegexOptions.IgnoreCase);
            strReturn = Regex.Replace(strReturn, "</c[^>]*>", "</span>", RegexOptions.IgnoreCase);
            return strReturn;
        }

        /// <summary>
        /// Lookup text has the form "id;#value;#id;#value". After the split, the odd indexes hold
        /// the values: "1;#news;#2;#tech" gives links for news and tech.
        /// </summary>
        private string GetSplitTags(string Tags)
        {
            string strTags = string.Empty;

            if (Tags.Contains(";#"))
            {

                string[] arr = Tags.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < arr.Length; i++)
                {
                    if (i % 2 == 1)
                    {
                        // The tag is ECMAScript-encoded for the script string and then
                        // HTML-encoded for the attribute. Each link calls CategorySearch to run a
                        // tag search on page 1.
                        strTags = strTags + "<a href=\"javascript:CategorySearch('tag', '" + SPHttpUtility.HtmlEncode(SPHttpUtility.EcmaScriptStringLiteralEncode(arr[i].ToString())) + "','1');\" class=\"blog_txt1a\">" + SPHttpUtility.HtmlEncode(arr[i].ToString()) + "</a>, ";
                    }
                }
                // Strips the ", " that follows the last link.
                strTags = strTags.Remove(strTags.LastIndexOf(","), 2);
            }
            else
            {
                // Text without ";#" is treated as one tag and becomes one link.
                strTags = "<a href=\"javascript:CategorySearch('tag', '" + SPHttpUtility.HtmlEncode(SPHttpUtility.EcmaScriptStringLiteralEncode(Tags)) + "','1');\" class=\"blog_txt1a\">" + SPHttpUtility.HtmlEncode(Tags) + "</a>";
            }

            return strTags;
        }


        void _PageCntrl_PageIndexChanged(object sender, PageIndexEventArgs e)
        {
            int newPageIndex = e.NewPageIndex;
            // Rebuilds the request with the new page number; only the keyword is URL-encoded.
            // Response.Redirect ends the current response.
            this.Page.Response.Redirect("/Pages/SearchResult.aspx?k=" + SPEncode.UrlEncode(_strKeyword) + "&type=" + _strType + "&pagenum=" + newPageIndex);
        }
    }
}
