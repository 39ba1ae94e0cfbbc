/*
 * Renders a fixed-size box listing the newest approved blog posts found under a site whose URL
 * comes from the BlogPortalUrl application setting. Render runs one cross-list query over that
 * site and its subwebs. It turns each returned row into a link to the post's display form and
 * collects the rows in a string. The surrounding table is written around that string afterwards.
 * When nothing is found, one fixed message row is shown; when the query or link building throws, a
 * row with the exception message replaces all other rows.
 */
namespace BlogWiki.Poc.WebParts
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Runtime.InteropServices;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;
    using System.Configuration;
    
    using BlogWiki.Poc.Common;

    public class MySiteTeamBlogView : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Read once per instance when the part is constructed. It is the root site from which the
        /// query and every per-post web lookup are opened.
        /// </summary>
        private string _BlogPortalUrl = System.Configuration.ConfigurationManager.AppSettings.Get("BlogPortalUrl");

        public MySiteTeamBlogView()
        {
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string html = string.Empty;

            // The site and root web are disposed when rendering ends. Errors while opening them
            // happen before the try block, so they are not turned into the error row.
            using (SPSite site = new SPSite(_BlogPortalUrl))
            using (SPWeb web = site.OpenWeb())
            {   
                try
                {
                    SPSiteDataQuery query = new SPSiteDataQuery();
                    // Keeps only items whose content type is Post and whose moderation status is
                    // Approved, ordered newest PublishedDate first.
                    string where = @"<Where><And><Eq><FieldRef Name=""ContentType"" /><Value Type=""Text"">Post</Value></Eq><Eq><FieldRef Name=""_ModerationStatus"" /><Value Type=""ModStat"">Approved</Value></Eq></And></Where>";
                    string orderby = "<OrderBy><FieldRef Name=\"PublishedDate\" Ascending=\"False\" /></OrderBy>";

                    // Recursive scope searches the root web and every web beneath it, not just the
                    // web opened above.
                    query.Webs = @"<Webs Scope=""Recursive"" />";
                    query.Query = where+orderby;
                    query.Lists = "<Lists ServerTemplate=\"301\" />";
                    query.ViewFields = "<FieldRef Name=\"Title\"/>";
                    // At most five posts are returned, so the box never grows beyond five link
                    // rows.
                    query.RowLimit = 5;

                    // Besides the requested Title, each row carries WebID, ListID and Id, which
                    // the loop uses to locate the post.
                    DataTable dataTable = web.GetSiteData(query);
                    if (dataTable.Rows.Count > 0)
                    {
                        foreach (DataRow r in dataTable.Rows)
                        {
                            string itemUrl = string.Empty;
                            string WebID = r["WebID"].ToString();
                            string ListID = r["ListID"].ToString();
                            string ItemID = r["Id"].ToString();
                            string Title = r["Title"].ToString();

                            // Each post may sit in a different subweb, so that web is opened by id
                            // to find the list's display form. For web URL W, form URL F and item
                            // 7, the link becomes W/F?ID=7.
                            using (SPWeb postWeb = site.OpenWeb(new Guid(WebID)))
                            {
                                itemUrl = postWeb.Url;
                                itemUrl = itemUrl + "/" + postWeb.Lists[new Guid(ListID)].Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                            }
                            itemUrl = itemUrl + "?ID=" + ItemID;

                            html += "<tr>";
                            html += "     <td width=\"6%\" valign=\"top\"><li class=\"small\"></td>";
                            // Only the title is HTML-encoded. The nobr cell hides overflow, so
                            // long titles are clipped to one line.
                            html += "     <td width=\"94%\" height=\"22\" style=\"text-overflow:ellipsis;overflow-x:hidden;\"><nobr><a href=\"" + itemUrl + "\">" + SPEncode.HtmlEncode(Title) + "</a></nobr></td>";
                            html += "</tr>";
                        }
                    }
                    else
                    {
                        html += "<tr>";
                        html += "    <td width=\"100%\" height=\"22\">등록된 포스트가 없습니다.</td>";
                        html += "</tr>";
                    }

                }
                catch (System.Exception ex)
                {
                    // This is an assignment rather than an append, so rows already built for
                    // earlier posts are discarded. The box shows either the full list or only the
                    // error.
                    html = "<tr>";
                    html = html + "    <td width=\"100%\" height=\"100\">오류가 발생하였습니다.<BR>" + ex.Message + "</td>";
                    html += "</tr>";
                } 
            }
            
            
        // The outer frame is written after the query has finished, so an error only changes the
        // inner rows and never the box layout.
        writer.Write("<table width=\"197\" height=\"122\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" align=\"center\">");
            writer.Write("    <tr>");
            writer.Write("        <td height=\"25\" align=\"center\" background=\"/_layouts/images/wiki_image/mysite_pr2_title.gif\"><b>팀 블로그 최신글</b></td>");
            writer.Write("    </tr>");
            writer.Write("    <tr>");
            writer.Write("        <td height=\"100%\" valign=\"top\" background=\"/_layouts/images/wiki_image/mysite_info_bg.gif\" class=\"mysite_pix4\">");
            writer.Write("            <table width=\"90%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" style=\"table-layout:fixed;\">");
            writer.Write(html);
            writer.Write("            </table>");
            writer.Write("        </td>");
            writer.Write("    </tr>");
            writer.Write("    <tr>");
            writer.Write("        <td height=\"7\"><img src=\"/_layouts/images/wiki_image/mysite_info_bottom.gif\" width=\"197\" height=\"7\"></td>");
            writer.Write("    </tr>");
            writer.Write("</table>");
        }
    }
}
