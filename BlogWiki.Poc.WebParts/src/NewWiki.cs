/*
 * Builds a list of links to the newest items from lists with server template 119, queried with
 * SPSiteDataQuery through the current web. CreateChildControls runs the query, registers a
 * stylesheet in the page header and accumulates the whole table as HTML in the sbHtmlSrc field.
 * Render then writes the base output followed by that text, so the markup appears only if child
 * controls were created first.
 */
using System;
using System.Data;
using System.Text;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.Search.Query;

namespace BlogWiki.Poc.WebParts
{
	public class NewWiki : WebPart
	{
		private DataTable GetWikiData()
		{
		    SPSiteDataQuery query = new SPSiteDataQuery();
		    query.Lists = "<Lists ServerTemplate=\"119\" />";
		    // Sorting on Created in descending order with a row limit of 7 yields the seven newest
		    // items. Fewer rows come back when fewer exist, and an empty result leaves the inner
		    // table with no rows.
		    query.RowLimit = 7;
		    query.Query = "<OrderBy><FieldRef Name=\"Created\" Ascending=\"FALSE\" /></OrderBy>";
		    query.ViewFields ="<FieldRef Name=\"ID\" />"+
		                      "<FieldRef Name=\"FileLeafRef\" />"+
		                      "<FieldRef Name=\"FileRef\" />"+
		                      "<FieldRef Name=\"Created\" />"+
		                      "<FieldRef Name=\"Author\" />";

		    return SPContext.Current.Web.GetSiteData(query);
		}
		
		protected override void CreateChildControls()
        {
            DataTable dt = GetWikiData();

            // HTML 소스에서 CSS 파일 끌어다 쓰는 방법
            CssLink link = new CssLink();
            link.DefaultUrl = "/_layouts/1042/STYLES/blogwiki.CSS";
            Page.Header.Controls.Add(link);
            
            sbHtmlSrc.AppendLine("<div id=\"newwiki\">");
            sbHtmlSrc.AppendLine("<table height=\"203\" width=\"95%\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">");
            sbHtmlSrc.AppendLine("  <tr>");
			sbHtmlSrc.AppendLine("    <td height=\"9\"><img src=\"/_layouts/images/wiki_image/wiki_title_news.gif\" width=\"375\" height=\"29\"></td>");
			sbHtmlSrc.AppendLine("  </tr>");
			sbHtmlSrc.AppendLine("  <tr>");
			sbHtmlSrc.AppendLine("    <td height=\"10\"></td>");
			sbHtmlSrc.AppendLine("  </tr>");
			sbHtmlSrc.AppendLine("  <tr>");
			sbHtmlSrc.AppendLine("    <td align=\"left\" valign=\"top\">");
			sbHtmlSrc.AppendLine("      <table width=\"355\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");

			    SPFieldMultiColumnValue spTitle;
			    string title;
			    
			    SPFieldMultiColumnValue spUrl;
			    string url;
			    
			    DateTime created;			
			    
				foreach (DataRow dr in dt.Rows)
                {
					// Each value is parsed as a ;#-separated pair and segment 1 is the text after
					// the id, so 12;#Home.aspx gives the title Home. Replace removes every .aspx
					// occurrence, not just a trailing one.
					spTitle = new SPFieldMultiColumnValue(dr["FileLeafRef"].ToString());
	                title =  spTitle[1].Replace(".aspx", "");
	                
	                spUrl = new SPFieldMultiColumnValue(dr["FileRef"].ToString());
	                // A slash is prepended so that the second segment of the path value is used as
	                // a server-relative link.
	                url = "/"+spUrl[1];
	                
	                created  = Convert.ToDateTime(dr["Created"]);
					
					sbHtmlSrc.AppendLine("        <tr>");
					sbHtmlSrc.AppendLine("          <td width=\"14\" height=\"22\" valign=\"top\">");
					sbHtmlSrc.AppendLine("            <img src=\"/_layouts/images/wiki_image/wiki_notice_bl.gif\" />");
					sbHtmlSrc.AppendLine("          </td>");
					sbHtmlSrc.AppendLine("          <td width=\"341\" height=\"22\">");
					sbHtmlSrc.Append("            <a href=\"");
					sbHtmlSrc.Append(url);
					sbHtmlSrc.Append("\">[");
					// The date prefix is a two-digit month and day separated by a hyphen, placed
					// in brackets directly before the title with no space.
					sbHtmlSrc.Append(created.ToString("MM-dd"));
					sbHtmlSrc.Append("]");
					sbHtmlSrc.Append(title);
	                sbHtmlSrc.AppendLine("</a>");
					sbHtmlSrc.AppendLine("          </td>");
	                sbHtmlSrc.AppendLine("        </tr>");
				}
            sbHtmlSrc.AppendLine("      </table>");
			sbHtmlSrc.AppendLine("    </td>");
			sbHtmlSrc.AppendLine("  </tr>");
			sbHtmlSrc.AppendLine("</table>");
			sbHtmlSrc.AppendLine("</div>");
            
        }
		
		/// <summary>
		/// Holds the HTML built by CreateChildControls until Render writes it. The builder is per
		/// instance and is only ever appended to.
		/// </summary>
		StringBuilder sbHtmlSrc = new StringBuilder();

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            writer.Write(sbHtmlSrc.ToString());
        }
	}
    
}
