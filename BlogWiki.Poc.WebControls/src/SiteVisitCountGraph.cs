/*
 * Counts distinct visitors per day and draws the stored days as a small bar chart. The per-day
 * data is XML in a property of the web at the MySiteUrl app setting. The property is named after
 * the account from the accountname request parameter or the current profile, with any domain part
 * removed. Render opens that web with elevated privileges and has SetVisitCounting record the
 * current user for today, trim the history and save it. It then writes one column per returned day
 * showing the visitor count, a bar and the day of the month. The XML is a VisitDays root with a
 * TotalCnt attribute and one day element per date listing its users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Configuration;
using System.Xml;

namespace BlogWiki.Poc.WebControls
{
    public class SiteVisitCountGraph : WebControl
    {
        #region ************** Private Property **************
        private string _CustomProperty = string.Empty;
        private string _strTodayCnt = string.Empty;
        private string _strTotalCnt = string.Empty;
        private string _MySiteUrl = ConfigurationManager.AppSettings.Get("MySiteUrl");
        #endregion

        protected override void OnLoad(EventArgs e)
        {
            string strAccountName = (Page.Request.Params["accountname"] != null) ? Page.Request.Params["accountname"] : "";

            if (!string.IsNullOrEmpty(strAccountName))
            {
                // The accountname value gets the same domain stripping as the profile name, so
                // both give the same property name for one user.
                string UserName = (strAccountName.Split('\\').Length > 1) ? strAccountName.Split('\\')[1] : strAccountName;
                this._CustomProperty = UserName + "_SiteVisitGraphCount";
            }
            else
            {
                string UserName = Common.ProfileHelper.GetProfileInfo("AccountName");
                UserName = (UserName.Split('\\').Length > 1) ? UserName.Split('\\')[1] : UserName;
                this._CustomProperty = UserName + "_SiteVisitGraphCount";
            }

        }
        protected override void Render(HtmlTextWriter writer)
        {
            bool ChkProperty = false;
            List<KeyValuePair<string, int>> DayCntList = new List<KeyValuePair<string, int>>();

            // Elevation covers opening and writing the web. The visitor's login name still comes
            // from the request's SPContext.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (SPSite site = new SPSite(this._MySiteUrl))
                using (SPWeb web = site.OpenWeb())
                {
                    ChkProperty = ExistsProperty(web);

                    try
                    {
                        // Unsafe updates allow the property bag write during rendering. Any
                        // exception is discarded, leaving whatever markup was already written.
                        web.AllowUnsafeUpdates = true;

                        DayCntList = SetVisitCounting(web, ChkProperty);

                        web.AllowUnsafeUpdates = false;

                        writer.Write("<table width='197' height='70' border='0' cellpadding='0' cellspacing='0'>");
                        writer.Write("  <tr>");
                        writer.Write("      <td height=\"25\" align=\"center\" background=\"_layouts/images/wiki_image/mysite_pr1_title.gif\"><b>방문 통계</b></td>");
                        writer.Write("  </tr>");
                        writer.Write("  <tr>");
                        writer.Write("      <td height=\"100%\" valign=\"middle\" align=\"center\" background=\"_layouts/images/wiki_image/mysite_info_bg.gif\">");
                        writer.Write("          <table border='0' width='90%' height='150' cellpadding='0' cellspacing='0'>");
                        writer.Write("              <tr height='130'>");
                        
                        // i counts columns from 1, so every column except the last gets a fixed
                        // 40px width and the last one takes the rest of the row.
                        int i = 1;
                        foreach (KeyValuePair<string, int> item in DayCntList)
                        {
                            string width = string.Empty;
                            // Bar height is 5 percent per visitor, capped at 100. For example, 7
                            // visitors give 35% and 20 or more give 100%.
                            int imgHeight = (item.Value * 5) > 100 ? 100 : (item.Value * 5);
                            if (DayCntList.Count > i) width = "width='40px'";
                            
                            writer.Write("<td valign='bottom' align='left' "+width+">");
                            writer.Write("  <table border='0' cellpadding='0' cellspacing='0' height='100%'>");
                            writer.Write("      <tr>");
                            writer.Write("          <td valign='bottom' align='center' style='font-size:10px;'>"+item.Value.ToString()+"</td>");
                            writer.Write("      </tr>");
                            writer.Write("      <tr>");
                            writer.Write("          <td style='background-color:7db379' height='" + imgHeight +"%'>&nbsp;</td>");
                            writer.Write("      </tr>");
                            writer.Write("      <tr height='20'>");
                            // The key is the two-digit day of the month supplied by
                            // SetVisitCounting.
                            writer.Write("          <td align='center'>"+item.Key+"</td>");
                            writer.Write("      </tr>");
                            writer.Write("  </table>");                                                        
                            writer.Write("</td>");

                            i++;
                        }

                        writer.Write("              </tr>");
                        writer.Write("          </table>");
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

        #region ************** Private Methods ***************

        /// <summary>
        /// 웹의 프로퍼티에 특정 문자열을 가지고 있는지 확인
        /// </summary>
        private bool ExistsProperty(SPWeb web)
        {
            // Keys are compared case-insensitively under the current culture, stopping at the
            // first match.
            bool retVal = false;

            foreach (string strKey in web.Properties.Keys)
            {
                if (strKey.Equals(this._CustomProperty, StringComparison.CurrentCultureIgnoreCase))
                {
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// 방문자 수 체크 및 저장 
        /// </summary>
        private List<KeyValuePair<string, int>> SetVisitCounting(SPWeb web, bool ChkProperty)
        {
            // Records the current user under today's day element, trims the history to five days
            // and saves the XML. It then returns one pair of day of month and user count per
            // stored day, in document order.
            string rtnVal = string.Empty;

            string strTotalCnt = string.Empty;
            string strTodayCnt = string.Empty;

            List<KeyValuePair<string, int>> dayCntList = new List<KeyValuePair<string, int>>();

            if (!ChkProperty)
            {
                web.Properties.Add(this._CustomProperty, getCreateXML);
                web.Properties.Update();
                // A new property starts with today's day holding the current user, so the result
                // is a single pair for today with count 1.
                dayCntList.Add(new KeyValuePair<string, int>(DateTime.Now.ToString("dd"), 1));
            }
            else
            {
                //List가 정의되어 있지 않을 경우
                if (web.Properties[this._CustomProperty] == "")
                {
                    // An empty stored value is replaced by fresh initial XML. That XML already
                    // lists the current user, so the checks below add nothing.
                    web.Properties[this._CustomProperty] = getCreateXML;
                    web.Properties.Update();
                }

                XmlDocument sXmlDoc = new XmlDocument();
                sXmlDoc.LoadXml(web.Properties[this._CustomProperty]);
                XmlNode VisitDays = sXmlDoc.SelectSingleNode("VisitDays");
                //저장된 데이터가 있는지 확인
                XmlNode oneDay = VisitDays.SelectSingleNode(string.Format("//day[@date='{0}']", DateTime.Now.ToString("yyyy-MM-dd")));

                // TotalCnt goes up once for each new user on a day, whether the day is new or
                // existing. It is saved but never returned.
                int TotalCnt = Int32.Parse(VisitDays.Attributes["TotalCnt"].Value);

                if (oneDay == null)
                {
                    XmlNode newDay = sXmlDoc.CreateElement("day");
                    XmlAttribute dAttri = sXmlDoc.CreateAttribute("date");
                    dAttri.Value = DateTime.Now.ToString("yyyy-MM-dd");
                    newDay.Attributes.SetNamedItem(dAttri);

                    XmlNode node = sXmlDoc.CreateElement("user");
                    XmlAttribute aname = sXmlDoc.CreateAttribute("name");
                    aname.Value = SPContext.Current.Web.CurrentUser.LoginName;
                    node.Attributes.SetNamedItem(aname);

                    newDay.AppendChild(node);

                    VisitDays.Attributes["TotalCnt"].Value = Convert.ToString(TotalCnt + 1);
                    VisitDays.AppendChild(newDay);
                }
                else
                {
                    // Only the user children of today's day are searched, so the same user is
                    // counted again on each new day.
                    XmlNodeList ChkName = oneDay.SelectNodes(string.Format("user[@name=\"{0}\"]", SPContext.Current.Web.CurrentUser.LoginName));

                    if (ChkName.Count == 0)
                    {
                        XmlNode node = sXmlDoc.CreateElement("user");
                        XmlAttribute aname = sXmlDoc.CreateAttribute("name");

                        aname.Value = SPContext.Current.Web.CurrentUser.LoginName;
                        node.Attributes.SetNamedItem(aname);
                        oneDay.AppendChild(node);

                        VisitDays.Attributes["TotalCnt"].Value = Convert.ToString(TotalCnt + 1);
                    }
                }
                // New days are appended at the end, so removing the first child drops the oldest.
                // At most one day is added per call, so one removal keeps the list at five.
                if (VisitDays.ChildNodes.Count > 5)
                    VisitDays.RemoveChild(VisitDays.FirstChild);

                // The trimmed XML is saved before the pairs are built, so the chart shows exactly
                // what is stored.
                web.Properties[this._CustomProperty] = sXmlDoc.InnerXml;
                web.Properties.Update();

                for (int i = 0; i < VisitDays.ChildNodes.Count; i++)
                {
                    // Only children with a date attribute become pairs. Substring(8, 2) takes the
                    // dd part of yyyy-MM-dd, and the count is the number of user children.
                    if (VisitDays.ChildNodes[i].Attributes["date"] != null)
                    {
                        string dDate = VisitDays.ChildNodes[i].Attributes["date"].Value.Substring(8, 2);
                        int uVistCount = VisitDays.ChildNodes[i].ChildNodes.Count;
                        dayCntList.Add(new KeyValuePair<string, int>(dDate, uVistCount));
                    }
                }

            }

            return dayCntList;
        }

        /// <summary>
        /// Initial XML: TotalCnt 1 and one day for today holding the current login name escaped for
        /// XML.
        /// </summary>
        public string getCreateXML
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(@"<?xml version=""1.0""?>");
                sb.Append(@"<VisitDays TotalCnt=""1"">");
                sb.Append(@"    <day date=""" + DateTime.Now.ToString("yyyy-MM-dd") + @""">");
                sb.Append(@"        <user name=""" + System.Security.SecurityElement.Escape(SPContext.Current.Web.CurrentUser.LoginName) + @""" />");
                sb.Append(@"    </day>");
                sb.Append(@"</VisitDays>");

                return sb.ToString();
            }
        }
        #endregion *********************************************
    }
}
