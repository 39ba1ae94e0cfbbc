/*
 * Renders a small visit-statistics box for the current site and records the visit in the same
 * pass. Render opens the site with elevated privileges and asks ExistsProperty whether the
 * "BlogVisitCount" property bag entry exists. It passes that answer to SetVisitCounting, which
 * creates or updates an XML document in that entry and returns "today^total". The XML, seeded by
 * getCreateXML, holds a daycnt and a totalcnt count plus a today element listing each login name
 * counted on that date. OnLoad must run before Render, because it sets the property key that every
 * other method uses.
 */
using System;
using System.Text;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Xml;

namespace BlogWiki.Poc.WebControls
{
    public class BlogVisitCount : WebControl
    {
        private string _CustomProperty = string.Empty;
        private string _strTodayCnt = string.Empty;
        private string _strTotalCnt = string.Empty;

        protected override void OnLoad(EventArgs e)
        {
            _CustomProperty = "BlogVisitCount";
        }

        protected override void Render(HtmlTextWriter writer)
        {
            bool ChkProperty = false;
            string strVisitCnt = string.Empty;

            // A fresh SPSite and SPWeb are opened inside the elevated block, so the property bag
            // is written under the elevated identity instead of the visitor's; both are disposed
            // when the block ends.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Web.Url))
                using (SPWeb web = site.OpenWeb())
                {
                    ChkProperty = ExistsProperty(web);

                    // The empty catch swallows any exception from counting or output, so a failure
                    // leaves the box missing or cut off instead of breaking the page.
                    try
                    {
                        web.AllowUnsafeUpdates = true;
                        strVisitCnt = SetVisitCounting(web, ChkProperty);
                        web.AllowUnsafeUpdates = false;

                        writer.Write("<table width='197' height='70' border='0' cellpadding='0' cellspacing='0'>");
                        writer.Write("  <tr>");
                        writer.Write("      <td height=\"25\" align=\"center\" background=\"_layouts/images/wiki_image/mysite_pr1_title.gif\"><b>방문 통계</b></td>");
                        writer.Write("  </tr>");
                        writer.Write("  <tr>");
                        writer.Write("      <td height=\"100%\" valign=\"middle\" align=\"left\" background=\"_layouts/images/wiki_image/mysite_info_bg.gif\">");
                        // SetVisitCounting returns "today^total"; the first visit gives "1^0".
                        writer.Write("          &nbsp;&nbsp;&nbsp;&nbsp;<span>TODAY</span>&nbsp;&nbsp;" + strVisitCnt.Split('^')[0]);
                        writer.Write("          <BR>");
                        // Index 1 exists because SetVisitCounting joins its two values with "^" on
                        // every path.
                        writer.Write("          &nbsp;&nbsp;&nbsp;&nbsp;<span>TOTAL</span>&nbsp;&nbsp;" + strVisitCnt.Split('^')[1]);
                        writer.Write("      </td>");
                        writer.Write("  </tr>");
                        writer.Write("  <tr>");
                        writer.Write("      <td height=\"7\"><img src=\"_layouts/images/wiki_image/mysite_info_bottom.gif\" width=\"197\" height=\"7\"></td>");
                        writer.Write("  </tr>");
                        writer.Write("</table>");
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Scans the property bag keys with a culture-aware, case-insensitive comparison and stops
        /// at the first match; an empty bag gives false.
        /// </summary>
        private bool ExistsProperty(SPWeb web)
        {
            bool RtnValue = false;

            foreach (string PropertyList in web.Properties.Keys)
            {
                if (PropertyList.Equals(_CustomProperty, StringComparison.CurrentCultureIgnoreCase))
                {
                    RtnValue = true;
                    break;
                }
            }

            return RtnValue;
        }

        /// <summary>
        /// Builds an XPath string literal for any value. Null becomes '', and a value without
        /// apostrophes is wrapped in apostrophes. A value with apostrophes but no double quotes is
        /// wrapped in double quotes, and one with both is split into concat(): a'b"c becomes
        /// concat('a',"'",'b"c').
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value == null) return "''";
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// With no stored entry, saves getCreateXML's document and returns its seeded values.
        /// Otherwise, a matching date adds the user once and bumps daycnt, while a different date
        /// rolls daycnt into totalcnt and restarts the day with this user.
        /// </summary>
        private string SetVisitCounting(SPWeb web, bool ChkProperty)
        {
            string strTodayCnt = string.Empty;
            string strTotalCnt = string.Empty;

            if (!ChkProperty)
            {
                web.Properties.Add(_CustomProperty, getCreateXML);
                web.Properties.Update();
                strTodayCnt = "1";
                strTotalCnt = "0";
            }
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(web.Properties[_CustomProperty]);

                XmlNode today = doc.DocumentElement["today"];
                
                // Dates are compared as yyyy-MM-dd strings in server local time, the same format
                // getCreateXML writes; any other stored date, earlier or later, takes the rollover
                // branch.
                if (DateTime.Now.ToString("yyyy-MM-dd") == today.Attributes["date"].Value)
                {
                    // Counts one visit per login per day; the name goes through XPathLiteral so
                    // logins containing quotes still match.
                    XmlNodeList userCnt = today.SelectNodes(string.Format("//user[@name={0}]", XPathLiteral(SPContext.Current.Web.CurrentUser.LoginName)));

                    // 조회수... 로그인 기준으로 해당 날짜에 한명 = 한번의 조회수
                    if (userCnt.Count == 0)
                    {
                        XmlNode node = doc.CreateElement("user");
                        XmlAttribute name = doc.CreateAttribute("name");
                        name.Value = SPContext.Current.Web.CurrentUser.LoginName;
                        node.Attributes.SetNamedItem(name);
                        today.AppendChild(node);
                        // today is already a child of Counts, so this AppendChild only moves it to
                        // the end of the root element.
                        doc.DocumentElement.AppendChild(today);

                        XmlNode daycnt = doc.SelectSingleNode("//count[@name='daycnt']");
                        int intDayCnt = int.Parse(daycnt.Attributes["value"].Value) + 1;
                        doc.SelectSingleNode("//count[@name='daycnt']").Attributes["value"].Value = Convert.ToString(intDayCnt);

                        web.AllowUnsafeUpdates = true;
                        web.Properties[_CustomProperty] = doc.InnerXml;
                        web.Properties.Update();
                        web.AllowUnsafeUpdates = false;
                    }
                }
                else
                {
                    XmlNode daycnt = doc.SelectSingleNode("//count[@name='daycnt']");
                    XmlNode totalcnt = doc.SelectSingleNode("//count[@name='totalcnt']");
                    XmlNode now = doc.DocumentElement["today"];

                    int dayval = int.Parse(daycnt.Attributes["value"].Value);
                    int totalval = int.Parse(totalcnt.Attributes["value"].Value);

                    // Example: daycnt 5 and totalcnt 20 become totalcnt 25 and daycnt 1, so TOTAL
                    // covers earlier days only and never the current day's visitors.
                    totalcnt.Attributes["value"].Value = Convert.ToString(dayval + totalval);
                    daycnt.Attributes["value"].Value = "1";

                    // RemoveAll drops the old date attribute as well as every previous user, which
                    // is why the date attribute is recreated next.
                    now.RemoveAll();
                    XmlAttribute date = doc.CreateAttribute("date");
                    date.Value = DateTime.Now.ToString("yyyy-MM-dd");
                    now.Attributes.SetNamedItem(date);

                    XmlNode node = doc.CreateElement("user");
                    XmlAttribute name = doc.CreateAttribute("name");
                    name.Value = SPContext.Current.Web.CurrentUser.LoginName;
                    node.Attributes.SetNamedItem(name);
                    now.AppendChild(node);
                    doc.DocumentElement.AppendChild(now);

                    web.AllowUnsafeUpdates = true;
                    web.Properties[_CustomProperty] = doc.InnerXml;
                    web.Properties.Update();
                    web.AllowUnsafeUpdates = false;

                }

                // The counts are read back after either branch, so a repeat visit on the same day
                // returns the stored values unchanged.
                strTodayCnt = doc.SelectSingleNode("//count[@name='daycnt']").Attributes["value"].Value;
                strTotalCnt = doc.SelectSingleNode("//count[@name='totalcnt']").Attributes["value"].Value;
            }

            return strTodayCnt + "^" + strTotalCnt;
        }

        /// <summary>
        /// Starting XML for the counter; the login name is inserted XML-escaped.
        /// </summary>
        public string getCreateXML
        {
            get
            {
                StringBuilder xml = new StringBuilder();
                xml.Append("<?xml version=\"1.0\"?>");
                xml.Append("<Counts>");
                xml.Append("    <count name=\"daycnt\" value=\"1\" />");
                xml.Append("    <count name=\"totalcnt\" value=\"0\" />");
                xml.Append("    <today date=\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\">");
                xml.Append("        <user name=\"" + System.Security.SecurityElement.Escape(SPContext.Current.Web.CurrentUser.LoginName) + "\" />");
                xml.Append("    </today>");
                xml.Append("</Counts>");

                return xml.ToString();
            }
        }
    }
}
