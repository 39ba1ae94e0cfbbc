/*
 * Shows a list of recommended wiki pages whose selection is stored as XML in a property of the
 * current web. CreateChildControls does all the work. It adds a stylesheet link to the page header
 * and reads the property. It then resolves each listed entry to a list item in the current web and
 * appends a title link, last-modified time and shortened body to a StringBuilder. RenderContents
 * only writes that buffered markup, so child controls must be created before rendering, and
 * entries that cannot be resolved or whose body ends up empty are left out.
 */
namespace BlogWiki.Poc.WebParts
{
    using System;
    using System.Xml;
    using System.Text;
    using System.Data.SqlClient;
    using System.Runtime.InteropServices;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebPartPages;
    using System.Text.RegularExpressions;

    using BlogWiki.Poc.Common;

    public class WikiBestList : Microsoft.SharePoint.WebPartPages.WebPart
    {
        #region Const Fields

        /// <summary>
        /// Matches any angle-bracketed run. It is used to pass every tag in the wiki body through
        /// the match evaluator.
        /// </summary>
        private const string REGEXP_GETALLHTMLTAGS = @"<\s*?[^>]+\s*?>";
        /// <summary>
        /// Matches a tag made of a name, whitespace and at least one name=value attribute. When the
        /// body is shortened, its matches count as markup rather than as visible text.
        /// </summary>
        private const string REGEXP_GETOTHERTAGS = @"(?<TAG>\s*<(?<TAG_NAME>\w*)\s+(?<PARAMETERS>(?<PARAMETER>(?<PARAMETER_NAME>\w*)(=[""']?)(?<VALUE>[\w\W\d]*?)[""']?)+)\s*/?>)";

        /// <summary>
        /// Key of the web property that holds the recommended list. The XML is read as a Contents
        /// root whose content children carry Listid, id and title attributes.
        /// </summary>
        public const string BestWikiKey = "_BestWiki";

        #endregion

        /// <summary>
        /// Filled by CreateChildControls and read by RenderContents. It is never cleared, so the
        /// output assumes child controls are created only once.
        /// </summary>
        StringBuilder sbHtmlSrc = new System.Text.StringBuilder();

        public WikiBestList()
        {
        }

        protected override void CreateChildControls()
        {
            // Page.Header is only available when the hosting page has a server-side head element.
            CssLink css = new CssLink();
            css.DefaultUrl = "/_layouts/1042/STYLES/blogwiki.CSS";
            this.Page.Header.Controls.Add(css);

            XmlDocument xDoc = new XmlDocument();
            string sXmlData = string.Empty;
            // Opens a separate site object for the current web URL only to read the property bag.
            // Both objects are disposed right after the read.
            using (SPSite site = new SPSite(SPContext.Current.Web.Url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    if (web.Properties.ContainsKey(BestWikiKey))
                    {
                        sXmlData = web.Properties[BestWikiKey].ToString();
                    }
                }
            }

            sbHtmlSrc.AppendLine("<div id=\"WikiBestList\">");
            sbHtmlSrc.AppendLine("<table width=\"95%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            sbHtmlSrc.AppendLine("  <tr>");
            sbHtmlSrc.AppendLine("    <td height=\"9\"><img src=\"/_layouts/images/wiki_image/wiki_title_volt.gif\" width=\"330\" height=\"29\" /></td>");
            sbHtmlSrc.AppendLine("  </tr>");
            sbHtmlSrc.AppendLine("  <tr>");
            sbHtmlSrc.AppendLine("    <td height=\"10\"></td>");
            sbHtmlSrc.AppendLine("  </tr>");
            sbHtmlSrc.AppendLine("  <tr>");
            sbHtmlSrc.AppendLine("    <td align=\"left\">");
            sbHtmlSrc.AppendLine("      <!-- 추천위키 -->");

            // An absent or empty property prints the fixed no-selection message. XML that fails to
            // parse leaves the section empty, with no message.
            if(!string.IsNullOrEmpty(sXmlData))
            {
                try
                {
                    xDoc.LoadXml(sXmlData);
                }
                catch
                {
                    xDoc = null;
                }

                if (xDoc != null)
                {
                    sbHtmlSrc.AppendLine("      <table width=\"95%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
                    XmlNodeList xNodes = xDoc.SelectNodes("/Contents/content");
                    Regex rgx = new Regex(REGEXP_GETALLHTMLTAGS);
                    Regex otherTagCheckRgx = new Regex(REGEXP_GETOTHERTAGS);
                    MatchEval matchEvaluator = new MatchEval();
                    MatchEvaluator meDelegate = new MatchEvaluator(matchEvaluator.ReplaceMatchEval);

                    foreach (XmlNode xNode in xNodes)
                    {
                        // These defaults are overwritten per entry. Modified is only a placeholder
                        // until the item's Last Modified field is read.
                        Guid listId = Guid.Empty;
                        string itemId = string.Empty;
                        string itemTitle = string.Empty;
                        string itemBody = string.Empty;
                        SPList spList = null;
                        SPListItem spListItem = null;
                        DateTime Modified = DateTime.Now;
                        // Attribute lookups, the list lookup and item retrieval share one try. A
                        // missing attribute, a malformed GUID, an unknown list or a failed lookup
                        // each just skip the entry.
                        try
                        {
                            listId = new Guid(xNode.Attributes["Listid"].Value);
                            itemId = xNode.Attributes["id"].Value;
                            // The stored title is HTML-decoded here and encoded again when
                            // written, so a title stored in encoded form is not shown
                            // double-encoded.
                            itemTitle = SPEncode.HtmlDecode(xNode.Attributes["title"].Value);
                            spList = SPContext.Current.Web.Lists[listId];
                            spListItem = SPSCommon.GetItemById(spList, itemId);
                        }
                        catch
                        { 
                            spListItem = null;
                        }

                        if (spListItem != null)
                        {
                            string itemLink = string.Empty;
                            try
                            {
                                Modified = DateTime.Parse(spListItem[SPBuiltInFieldId.Last_x0020_Modified].ToString());
                                itemLink = spListItem[SPBuiltInFieldId.FileRef] as string;
                                SPFieldMultiLineText mt = spListItem.Fields[SPBuiltInFieldId.WikiField] as SPFieldMultiLineText;
                                // Wiki links in the raw WikiField text are resolved first. Every
                                // tag then goes through the evaluator before the length is
                                // measured.
                                itemBody = mt.ProcessWikiLinks(spListItem[SPBuiltInFieldId.WikiField].ToString(), spListItem);
                                itemBody = rgx.Replace(itemBody, meDelegate);
                                MatchCollection mc = otherTagCheckRgx.Matches(itemBody);
                                // Extends a 300-character cut by the length of each
                                // attribute-bearing tag that starts before the current cut point,
                                // so such tags do not use up the visible budget. Matches come in
                                // index order, so the growing limit is checked left to right.
                                // Example: tags at index 10 (length 20) and 310 (length 15): 10 <
                                // 300 gives span 20, then 310 < 320 adds 15, so the body is cut at
                                // 335.
                                int span = 0;
                                foreach (Match m in mc)
                                {
                                    if (m.Index < 300 + span)
                                        span += m.Length;
                                }
                                span = 300 + span;
                                if (itemBody.Length > span)
                                    itemBody = itemBody.Substring(0, span);
                            }
                            catch
                            {
                                // Any failure while reading fields or processing the body empties
                                // the body. The empty check below then drops the entry.
                                itemBody = string.Empty;
                            }
                            if (!string.IsNullOrEmpty(itemBody))
                            {
                                sbHtmlSrc.AppendLine("        <tr>");
                                sbHtmlSrc.AppendLine("          <td height=\"22\" class=\"blog_txt2\">");
                                sbHtmlSrc.Append("<a href=\"");
                                // The link target is the item's FileRef path, written as stored.
                                sbHtmlSrc.Append(itemLink);
                                sbHtmlSrc.Append("\" >");
                                sbHtmlSrc.Append(SPEncode.HtmlEncode(itemTitle));
                                sbHtmlSrc.AppendLine("</a>");
                                sbHtmlSrc.AppendLine("          </td>");
                                sbHtmlSrc.AppendLine("        </tr>");
                                sbHtmlSrc.AppendLine("        <tr>");
                                sbHtmlSrc.AppendLine("          <td height=\"1\" bgcolor=\"#CCCCCC\"/>");
                                sbHtmlSrc.AppendLine("        </tr>");
                                sbHtmlSrc.AppendLine("        <tr>");
                                sbHtmlSrc.AppendLine("          <td>");
                                sbHtmlSrc.AppendLine("            <table width=\"100%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
                                sbHtmlSrc.AppendLine("              <tr>");
                                sbHtmlSrc.AppendLine("                <td width=\"100%\" height=\"20\" class=\"small\">");
                                // Uses the general date/time pattern of the current culture.
                                sbHtmlSrc.AppendLine(Modified.ToString("G"));
                                sbHtmlSrc.AppendLine("                </td>");
                                sbHtmlSrc.AppendLine("              </tr>");
                                sbHtmlSrc.AppendLine("            </table>");
                                sbHtmlSrc.AppendLine("          </td>");
                                sbHtmlSrc.AppendLine("        </tr>");
                                sbHtmlSrc.AppendLine("        <tr>");
                                sbHtmlSrc.AppendLine("          <td>");
                                sbHtmlSrc.Append(itemBody);
                                // The ellipsis is appended after every body, whether it was
                                // shortened or not.
                                sbHtmlSrc.AppendLine("...");
                                sbHtmlSrc.AppendLine("          </td>");
                                sbHtmlSrc.AppendLine("        </tr>");
                                sbHtmlSrc.AppendLine("        <tr>");
                                sbHtmlSrc.AppendLine("          <td height=\"11\"/>");
                                sbHtmlSrc.AppendLine("        </tr>");
                            }
                        }
                    }
                    sbHtmlSrc.AppendLine("      </table>");
                }
            }
            else
            {
                sbHtmlSrc.AppendLine("추천 설정된 위키가 없습니다.");
            }
            sbHtmlSrc.AppendLine("      <!-- 추천위키 끝 -->");

            sbHtmlSrc.AppendLine("    </td>");
            sbHtmlSrc.AppendLine("  </tr>");
            sbHtmlSrc.AppendLine("</table>");
            sbHtmlSrc.AppendLine("</div>");
        }

        protected override void RenderContents(HtmlTextWriter output)
        {
            // Writes only the markup buffered in CreateChildControls.
            output.WriteLine(sbHtmlSrc.ToString());


        }
    }
}
