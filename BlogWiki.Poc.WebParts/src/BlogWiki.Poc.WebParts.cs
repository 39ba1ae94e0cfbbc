/*
 * Renders a web part that writes a fixed block of HTML hosting a Silverlight application. The
 * constructor and the first two overrides only defer to the base class. All of the part's own
 * markup is written in RenderWebPart, after the base output, and it passes the current site URL
 * and user login name to the application as start-up parameters.
 */
using System.Text;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.Search.Query;


/// <summary>
/// List of Custom Web Parts:
///     SocialNetwork
///     MySiteProfileInfo
///     NewWiki
/// </summary>

namespace BlogWiki.Poc.WebParts
{
	public class SocialNetwork : WebPart
	{
		public SocialNetwork()
        { 
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            base.RenderContents(writer);
        }

        protected override void RenderWebPart(HtmlTextWriter output)
        {
            base.RenderWebPart(output);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div id=\"silverlightControlHost\" align='right'>");
            sb.AppendLine("\t<object data=\"data:application/x-silverlight,\" type=\"application/x-silverlight-2-b2\" width=\"760px\" height=\"550px\">");
            // The package path is absolute over http and uses the Host header of the current
            // request, so the application is fetched from whatever host name the page was
            // requested on.
            sb.AppendLine("\t\t<param name=\"source\" value=\"http://" + Page.Request.ServerVariables["HTTP_HOST"] + "/ClientBin/SL.SocialNetworking/SL.XAML.SocialNetworking.xap\"/>");
            sb.AppendLine("\t\t<param name=\"onerror\" value=\"onSilverlightError\" />");
            sb.AppendLine("\t\t<param name=\"background\" value=\"white\" />");
            // The application receives one init parameter named params: the site collection URL
            // and the current user's login name joined by a single pipe character.
            sb.AppendLine("\t\t<param name=\"InitParams\" value=\"params=" + SPContext.Current.Site.Url + "|" + SPContext.Current.Web.CurrentUser.LoginName + "\" />");
            // Browsers show the content inside the object element only when the plugin cannot
            // load, so this link and image stand in for the application.
            sb.AppendLine("\t\t<a href=\"http://go.microsoft.com/fwlink/?LinkID=115261\" style=\"text-decoration: none;\">");
            sb.AppendLine(" \t\t\t<img src=\"http://go.microsoft.com/fwlink/?LinkId=108181\" alt=\"Get Microsoft Silverlight\" style=\"border-style: none\"/>");
            sb.AppendLine("\t\t</a>");
            sb.AppendLine("\t</object>");
            sb.AppendLine("\t<iframe style='visibility:hidden;height:0;width:0;border:0px'></iframe>");
            sb.AppendLine("</div>");

            output.Write(sb.ToString());
        }
	}
}
