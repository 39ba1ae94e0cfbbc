/*
 * Renders a search box with an image button and the script the button calls. The script rejects
 * empty input with an alert, trims trailing whitespace and sends the browser to the current web's
 * SearchResult page with the query URL-encoded, type=wiki and page 1. Nothing is posted back to
 * the server.
 */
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
    public class WikiSearch : WebControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.WriteLine("<script type=\"text/javascript\">");
            writer.WriteLine("<!--");
            writer.WriteLine("function WikiSearch()");
            writer.WriteLine("{");
            // The script finds the box through document.all by the name SearchWiki, which must
            // match the input written further down.
            writer.WriteLine("  var SearchText = document.all.SearchWiki.value;");
            // Length is checked before trimming, so input made only of spaces passes and is sent
            // as an empty k value.
            writer.WriteLine("\tif (SearchText.length <= 0 )");
            writer.WriteLine("  {");
            writer.WriteLine("      alert('검색어를 입력하세요!');");
            writer.WriteLine("      document.all.SearchWiki.focus();");
            writer.WriteLine("      return false;");
            writer.WriteLine("  }");
            // Removes trailing whitespace only: "wiki  " becomes "wiki", while leading spaces
            // stay.
            writer.WriteLine("  SearchText = SearchText.replace( /\\s*$/, '' );");
            // The web URL is fixed into the script at render time; only the user's text is
            // encoded, in the browser.
            writer.WriteLine("  document.location.href = '" + SPContext.Current.Web.Url + "/SearchResult/SearchResult.aspx?k=' + encodeURIComponent(SearchText) + '&type=wiki&pagenum=1';");
            writer.WriteLine("}");
            writer.WriteLine("");
            writer.WriteLine("-->");
            writer.WriteLine("</script>");
            writer.Write("<table width=\"185\" height=\"50\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\" background=\"/_layouts/images/blog_image/myinfo_bg.gif\">");
            writer.Write("    <tr>");
            writer.Write("        <td height=\"7\" colspan=\"2\" align=\"center\"><img src=\"/_layouts/images/wiki_image/myinfo_top.gif\" width=\"185\" height=\"7\"></td>");
            writer.Write("    </tr>");
            writer.Write("    <tr>");
            writer.Write("        <td width=\"112\" height=\"100%\" align=\"right\" valign=\"middle\">");
            writer.Write("            <input name=\"SearchWiki\" type=\"text\" class=\"border01\" id=\"SearchWiki\" size=\"15\">");
            writer.Write("        </td>");
            writer.Write("        <td width=\"73\" align=\"center\" valign=\"middle\" ><a href=\"javascript:WikiSearch();\"><img src=\"/_layouts/images/blog_image/nav_scbt.gif\" width=\"47\" height=\"19\"></a></td>");
            writer.Write("    </tr>");
            writer.Write("    <tr>");
            writer.Write("        <td height=\"7\" colspan=\"2\"><img src=\"/_layouts/images/blog_image/myinfo_bottom.gif\" width=\"185\" height=\"7\"></td>");
            writer.Write("    </tr>");
            writer.Write("</table>");
        }
    }
}
