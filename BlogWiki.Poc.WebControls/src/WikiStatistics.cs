/*
 * Renders an activity panel with three counts from the current web's Wiki Pages list: pages
 * created by the current user, pages created today and all pages. The list is found by a
 * case-insensitive title scan. If no list matches, the counts stay empty and the panel shows blank
 * numbers; if either query fails, all three show 0.
 */
using System;
using System.Security;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace BlogWiki.Poc.WebControls
{
    public class WikiStatistics : WebControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
            string strMyWiki = string.Empty;
            string strOneDay = string.Empty;
            string strAll = string.Empty;

            // Opens its own site and web for the current URL under the caller's rights; both are
            // disposed before the HTML is written.
            using (SPSite spSite = new SPSite(SPContext.Current.Web.Url))
            using (SPWeb web = spSite.OpenWeb())
            {
                foreach (SPList lst in web.Lists)
                {
                    if (lst.Title.Equals("Wiki Pages", StringComparison.CurrentCultureIgnoreCase))
                    {
                        try
                        {
                            SPQuery spqueryMy = new SPQuery();
                            // Compares the Author field with the user's display name; escaping
                            // keeps characters such as & or < from breaking the CAML XML.
                            spqueryMy.Query = "<Where><Eq><FieldRef Name=\"Author\" /><Value Type=\"User\">" + SecurityElement.Escape(SPContext.Current.Web.CurrentUser.Name) + "</Value></Eq></Where>";

                            SPQuery spqueryOneDay = new SPQuery();
                            // Uses the date part of the server's local clock; without
                            // IncludeTimeValue, CAML compares DateTime values by date only.
                            spqueryOneDay.Query = "<Where><Eq><FieldRef Name=\"Created\" /><Value Type=\"DateTime\">" + DateTime.Now.ToString("yyyy-MM-dd") + "</Value></Eq></Where>";

                            strMyWiki = lst.GetItems(spqueryMy).Count.ToString();
                            strOneDay = lst.GetItems(spqueryOneDay).Count.ToString();
                            // The total comes from the list's ItemCount property rather than from
                            // a query.
                            strAll = lst.ItemCount.ToString();
                        }
                        catch
                        {
                            // A failure in either query resets all three counts, including any
                            // already filled.
                            strMyWiki = "0";
                            strOneDay = "0";
                            strAll = "0";
                        }

                        // Stops at the first list with a matching title.
                        break;
                    }
                }
            }

            writer.Write("<table width=\"185\" height=\"130\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            writer.Write("    <tr>");
            writer.Write("        <td height=\"36\" align=\"center\" background=\"/_layouts/images/blog_image/myinfo_top.gif\"><b>활 동 정 보</b></td>");
            writer.Write("    </tr>");
            writer.Write("    <tr>");
            writer.Write("        <td height=\"100%\" valign=\"top\" align=\"center\" background=\"/_layouts/images/blog_image/myinfo_bg.gif\">");
            writer.Write("        <br>");
            writer.Write("        <div align=\"left\" class=\"my_info_v\"><span class=\"blog_txt4n\">&nbsp;&nbsp;ㆍ내가 작성한 위키 " + strMyWiki + "건</span></div>");
            writer.Write("        <div align=\"left\" class=\"my_info_v\">&nbsp;&nbsp;ㆍ금일 등록된 위키 " + strOneDay + "건</div>");
            writer.Write("        <div align=\"left\" class=\"my_info_v\">&nbsp;&nbsp;ㆍ총 등록된 위키 <span class=\"blog_txt3\"><strong>" + strAll + "</strong></span>건</div></td>");
            writer.Write("    </tr>");
            writer.Write("    <tr>");
            writer.Write("        <td height=\"7\"><img src=\"/_layouts/images/blog_image/myinfo_bottom.gif\" width=\"185\" height=\"7\"></td>");
            writer.Write("    </tr>");
            writer.Write("</table>");
        }
    }
}
