/*
 * Renders a two-level category index for the wiki of the current web, read from XML stored in the
 * web's property bag. CreateChildControls builds the whole table into a StringBuilder. It starts
 * with a title image and a settings link shown only to users who can manage permissions, then adds
 * one row per top-level category listing its child categories as links to a search page. Render
 * writes that string alone. Categories form a tree through attributes: top-level entries have an
 * empty pid, and a child's pid equals its parent's id.
 */
namespace BlogWiki.Poc.WebParts
{
    using System.Xml;
    using System.Text;
    using System.Data.SqlClient;
    using System.Web;
    using System.Web.UI;
    using System.Xml.Serialization;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebPartPages;
    using Microsoft.Office.Server;
    using Microsoft.Office.Server.Search;
    using Microsoft.Office.Server.Search.Query;

    public class WikiCategory : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Filled once in CreateChildControls and written unchanged by Render.
        /// </summary>
        StringBuilder _sbRenderSource = new System.Text.StringBuilder();

        private const string _keyWikiCategory = "_WikiCategory";
        /// <summary>
        /// Initialised at construction from SPContext.Current, so the part can only be constructed
        /// during a SharePoint request. Links point to the search page under the current web's
        /// server-relative path.
        /// </summary>
        string sSearchUrl = SPContext.Current.Web.ServerRelativeUrl + "/_layouts/WikiCategory/FindWikiCategory.aspx";

        public WikiCategory()
        {
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            string sXmlData = string.Empty;
            _sbRenderSource.Append("<table height=\"251\" width=\"95%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            _sbRenderSource.Append("  <tr>");
            _sbRenderSource.Append("    <td height=\"9\" vAlign=\"top\">");
            _sbRenderSource.Append("      <table border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            _sbRenderSource.Append("        <tr>");
            _sbRenderSource.Append("          <td width=\"80\">");
            _sbRenderSource.Append("            <img src=\"/_layouts/images/wiki_image/wiki_title_link.gif\" width=\"350\" height=\"29\">");
            _sbRenderSource.Append("          </td>");
            // Users without ManagePermissions on the current web see the title but no settings
            // link. For users with it, the link opens the management page in a pop-up sized 600 by
            // 530.
            if (SPContext.Current.Web.DoesUserHavePermissions(SPBasePermissions.ManagePermissions))
            {
                _sbRenderSource.Append("          <td>");
                _sbRenderSource.Append("            <a href=\"#\" onclick=\"javascript:window.open('");
                _sbRenderSource.Append(SPContext.Current.Web.Url);
                _sbRenderSource.Append("/_layouts/WikiCategory/WikiCategoryMng.aspx','wiki','height=530,width=600,status=yes,toolbar=no,menubar=no,location=no')\">");
                _sbRenderSource.Append("            <img src=\"/_layouts/images/SETTINGS.GIF\" style=\"border:0\" width=\"25\" height=\"25\">");
                _sbRenderSource.Append("            </a>");
                _sbRenderSource.Append("          </td>");
            }
            _sbRenderSource.Append("        </tr>");
            _sbRenderSource.Append("      </table>");
            _sbRenderSource.Append("    </td>");
            _sbRenderSource.Append("  </tr>");
            _sbRenderSource.Append("  <tr>");
            _sbRenderSource.Append("    <td height=\"10\"></td>");
            _sbRenderSource.Append("  </tr>");
            // When the property is present, its XML is parsed without a guard, so malformed data
            // throws out of CreateChildControls.
            if(SPContext.Current.Web.Properties.ContainsKey(_keyWikiCategory))
            {
                sXmlData = SPContext.Current.Web.Properties[_keyWikiCategory].ToString();
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sXmlData);
                // Top-level categories are those whose pid attribute is empty. A Category element
                // with no pid attribute at all does not match.
                XmlNodeList xNodesKey = xDoc.SelectNodes("/WikiCategories/Category[@pid='']");
                string keySetLocation = string.Empty;
                foreach (XmlNode xNodeKey in xNodesKey)
                {
                    _sbRenderSource.Append("  <tr>");

                    _sbRenderSource.Append("    <td align=\"left\" valign=\"top\">");
                    _sbRenderSource.Append("      <!-- 분류내용 -->");
                    _sbRenderSource.Append("      <table  width=\"355\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
                    _sbRenderSource.Append("        <tr>");
                    _sbRenderSource.Append("          <td width=\"13\" valign=\"middle\"><img src=\"/_layouts/images/wiki_image/wiki_notice_bl2.gif\" /></td>");
                    _sbRenderSource.AppendFormat("          <td width=\"55\" valign=\"middle\" class=\"blog_txt4\">{0}</td>", SPEncode.HtmlEncode(xNodeKey.InnerText));
                    _sbRenderSource.Append("          <td width=\"10\" valign=\"middle\" class=\"blog_txt4\">:</td>");
                    // The child query is built by string formatting from the parent's id
                    // attribute. Each row therefore lists exactly the categories whose pid equals
                    // that id.
                    keySetLocation = string.Format("/WikiCategories/Category[@pid='{0}']", xNodeKey.Attributes["id"].Value);
                    XmlNodeList xNodesLocation = xDoc.SelectNodes(keySetLocation);
                    _sbRenderSource.Append("          <td width=\"277\" valign=\"middle\" class=\"blog_txt5\">");
                    int iCnt = 1;
                    foreach (XmlNode xNodeLocation in xNodesLocation)
                    {
                        _sbRenderSource.Append("<nobr>");
                        _sbRenderSource.Append("<a href=\"");
                        _sbRenderSource.Append(sSearchUrl);
                        _sbRenderSource.Append("?key=");
                        // The search key joins parent and child text with '>' and is URL-encoded
                        // as a whole. For example, parent A and child B give the encoded form of
                        // A>B. The visible link text is HTML-encoded separately.
                        _sbRenderSource.Append(SPEncode.UrlEncode(xNodeKey.InnerText + ">" + xNodeLocation.InnerText));
                        _sbRenderSource.Append("&type=wiki\">");
                        _sbRenderSource.Append(SPEncode.HtmlEncode(xNodeLocation.InnerText));
                        _sbRenderSource.Append("</a>");
                        _sbRenderSource.Append("</nobr>");
                        // A separator follows every link except the last. With three children, 3 >
                        // 1 and 3 > 2 add commas after the first two links, while 3 > 3 adds none.
                        if (xNodesLocation.Count > iCnt)
                            _sbRenderSource.Append(",&nbsp;");
                        iCnt++;
                    }

                    _sbRenderSource.Append("          </td>");
                    _sbRenderSource.Append("        </tr>");
                    _sbRenderSource.Append("        <tr><td colspan=\"4\" height=\"7\" valign=\"middle\"></td></tr>");
                    _sbRenderSource.Append("      </table>");
                    _sbRenderSource.Append("      <!-- 분류내용 끝 -->");
                    _sbRenderSource.Append("    </td>");
                    _sbRenderSource.Append("  </tr>");

                }
            }
            else
            {
                // Without the property, a single fixed message row takes the place of the category
                // rows.
                _sbRenderSource.AppendLine("  <tr>");
                _sbRenderSource.AppendLine("    <td align=\"left\">");
                _sbRenderSource.AppendLine("분류가 설정되어 있지 않습니다.");
                _sbRenderSource.AppendLine("    </td>");
                _sbRenderSource.AppendLine("  </tr>");
            }

            _sbRenderSource.Append("</table>");

        }

        /// <summary>
        /// Overrides Render itself rather than RenderContents and does not call the base, so only
        /// this markup is written for the part.
        /// </summary>
        protected override void Render(HtmlTextWriter output)
        {
            output.Write(_sbRenderSource.ToString());
        }
    }
}
