/*
 * Counts daily and total visits and shows them in a small box. The counts are kept as XML in a
 * property of the web at the MySiteUrl app setting. OnLoad picks the property name from the
 * accountname request parameter, or else from the current profile's account name. Render then,
 * with elevated privileges, checks whether that property exists, has SetVisitCounting update and
 * save the XML for the current user, and writes the returned today and total counts. The XML holds
 * a daycnt count, a totalcnt count and a today element that lists the users seen on its date.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Xml;
using System.Configuration;
using Microsoft.SharePoint.Utilities;

namespace BlogWiki.Poc.WebControls
{
    public class SiteVisitCount : WebControl
    {
        #region ************** Private Property **************
        private string _CustomProperty = string.Empty;
        private string _strTodayCnt = string.Empty;
        private string _strTotalCnt = string.Empty;
        /// <summary>
        /// The same web is used for every account. The account only changes the property name.
        /// </summary>
        private string _MySiteUrl = ConfigurationManager.AppSettings.Get("MySiteUrl");
        #endregion *********************************************

        protected override void OnLoad(EventArgs e)
        {
            string strAccountName = (Page.Request.Params["accountname"] != null) ? Page.Request.Params["accountname"] : "";

            if (!string.IsNullOrEmpty(strAccountName))
            {
                // The accountname value is used as given, including any domain part, unlike the
                // profile fallback below.
                this._CustomProperty = strAccountName + "_SiteVisitCount";                
            }
            else
            {
                string UserName = Common.ProfileHelper.GetProfileInfo("AccountName");
                UserName = (UserName.Split('\\').Length > 1) ? UserName.Split('\\')[1] : UserName;
                this._CustomProperty = UserName + "_SiteVisitCount"; 
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string strVisitCnt = string.Empty;
            bool ChkProperty = false;

            // Elevation covers opening and writing the web. SPContext.Current still belongs to the
            // request, so the login name recorded is the visiting user's.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (SPSite site = new SPSite(_MySiteUrl))
                using (SPWeb web = site.OpenWeb())
                {
                    ChkProperty = ExistsProperty(web);

                    try
                    {
                        // Unsafe updates are allowed because the property bag is written during
                        // rendering. Any exception from here on is discarded, leaving whatever
                        // markup was already written.
                        web.AllowUnsafeUpdates = true;

                        strVisitCnt = SetVisitCounting(web, ChkProperty);

                        web.AllowUnsafeUpdates = false;

                        writer.Write("<table width='197' height='70' border='0' cellpadding='0' cellspacing='0'>");
                        writer.Write("  <tr>");
                        writer.Write("      <td height=\"25\" align=\"center\" background=\"_layouts/images/wiki_image/mysite_pr1_title.gif\"><b>방문 통계</b></td>");
                        writer.Write("  </tr>");
                        writer.Write("  <tr>");
                        writer.Write("      <td height=\"100%\" valign=\"middle\" align=\"left\" background=\"_layouts/images/wiki_image/mysite_info_bg.gif\">");
                        // The counts arrive as today^total, so part 0 is today's count and part 1
                        // is the total.
                        writer.Write("          &nbsp;&nbsp;&nbsp;&nbsp;<span>TODAY</span>&nbsp;&nbsp;" + strVisitCnt.Split('^')[0]);
                        writer.Write("          <BR>");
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

        #region ************** Private Methods ***************

        /// <summary>
        /// 웹의 프로퍼티에 특정 문자열을 가지고 있는지 확인
        /// </summary>
        private bool ExistsProperty(SPWeb web)
        {
            // Keys are compared case-insensitively under the current culture, and the loop stops
            // at the first match.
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
        private string SetVisitCounting(SPWeb web, bool ChkProperty)
        {
            // Returns today's count and the total count joined by ^, after saving any change to
            // the stored XML.
            string rtnVal = string.Empty;

            string strTotalCnt = string.Empty;
            string strTodayCnt = string.Empty;

            // First visit for this property. The initial XML already counts the current user for
            // today, so the result is 1^0 without reading the XML back.
            if (!ChkProperty)
            {
                web.Properties.Add(this._CustomProperty, getCreateXML);
                web.Properties.Update();
                strTodayCnt = "1";
                strTotalCnt = "0";
            }
            else
            {
                XmlDocument sXmlDoc = new XmlDocument();
                sXmlDoc.LoadXml(web.Properties[this._CustomProperty]);
                XmlNode nodeToday = sXmlDoc.DocumentElement["today"];

                // Dates are compared as yyyy-MM-dd strings from the server's local clock, so the
                // day rolls over at local midnight.
                if (DateTime.Now.ToString("yyyy-MM-dd") == nodeToday.Attributes["date"].Value)
                {
                    //당일 방문자인 경우
                    XmlNodeList userToday = nodeToday.SelectNodes(string.Format("//user[@name=\"{0}\"]", SPContext.Current.Web.CurrentUser.LoginName));

                    // A user already listed under today changes nothing. A new user is added and
                    // daycnt goes up by one.
                    if (userToday.Count == 0)
                    {
                        XmlNode node = sXmlDoc.CreateElement("user");
                        XmlAttribute aname = sXmlDoc.CreateAttribute("name");

                        aname.Value = SPContext.Current.Web.CurrentUser.LoginName;
                        node.Attributes.SetNamedItem(aname);
                        nodeToday.AppendChild(node);
                        // Appending the existing today element again moves it to the end of the
                        // root; it does not copy it.
                        sXmlDoc.DocumentElement.AppendChild(nodeToday);

                        //Total Count
                        XmlNode countDay;
                        int totalCnt;

                        countDay = sXmlDoc.SelectSingleNode("//count[@name='daycnt']");
                        totalCnt = Int32.Parse(countDay.Attributes["value"].Value) + 1;
                        sXmlDoc.SelectSingleNode("//count[@name='daycnt']").Attributes["value"].Value = Convert.ToString(totalCnt);
                        web.AllowUnsafeUpdates = true;
                        web.Properties[this._CustomProperty] = sXmlDoc.InnerXml;
                        web.Properties.Update();
                        web.AllowUnsafeUpdates = false;
                    }
                    //당일방문자인 경우(끝)
                }
                else
                {
                    //다른 날자 방문자인 경우
                    XmlNode countDay, countTotal, todays;
                    int dayCnt, ttlCnt;

                    countDay = sXmlDoc.SelectSingleNode("//count[@name='daycnt']");
                    countTotal = sXmlDoc.SelectSingleNode("//count[@name='totalcnt']");
                    todays = sXmlDoc.DocumentElement["today"];
                    dayCnt = Int32.Parse(countDay.Attributes["value"].Value);
                    ttlCnt = Int32.Parse(countTotal.Attributes["value"].Value);

                    // On the first visit of a new day, the previous day's count is added to the
                    // total and today restarts at 1. For example, daycnt 3 and totalcnt 10 become
                    // daycnt 1 and totalcnt 13.
                    countTotal.Attributes["value"].Value = Convert.ToString(dayCnt + ttlCnt);
                    countDay.Attributes["value"].Value = "1";
                    // RemoveAll drops both the listed users and the date attribute, so the date is
                    // set again below.
                    todays.RemoveAll();

                    XmlAttribute dArri = sXmlDoc.CreateAttribute("date");
                    dArri.Value = DateTime.Now.ToString("yyyy-MM-dd");
                    todays.Attributes.SetNamedItem(dArri);
                    XmlNode node = sXmlDoc.CreateElement("user");
                    XmlAttribute aname = sXmlDoc.CreateAttribute("name");
                    aname.Value = SPContext.Current.Web.CurrentUser.LoginName;
                    node.Attributes.SetNamedItem(aname);
                    todays.AppendChild(node);
                    sXmlDoc.DocumentElement.AppendChild(todays);
                    web.AllowUnsafeUpdates = true;
                    web.Properties[this._CustomProperty] = sXmlDoc.InnerXml;
                    web.Properties.Update();
                    web.AllowUnsafeUpdates = false;

                    //다른 날자 방문자인 경우(끝)
                }

                // Counts are read back after any change, so they include it. The total never
                // includes today's count.
                strTodayCnt = sXmlDoc.SelectSingleNode("//count[@name='daycnt']").Attributes["value"].Value;
                strTotalCnt = sXmlDoc.SelectSingleNode("//count[@name='totalcnt']").Attributes["value"].Value;
            }

            rtnVal = strTodayCnt + "^" + strTotalCnt;

            return rtnVal;
        }

        /// <summary>
        /// Initial XML for a new property: daycnt 1, totalcnt 0, and today's date holding the
        /// current login name escaped for XML.
        /// </summary>
        public string getCreateXML
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(@"<?xml version=""1.0""?>");
                sb.Append(@"<Counts>");
                sb.Append(@"    <count name=""daycnt"" value=""1"" />");
                sb.Append(@"    <count name=""totalcnt"" value=""0"" />");
                sb.Append(@"    <today date=""" + DateTime.Now.ToString("yyyy-MM-dd") + @""">");
                sb.Append(@"        <user name=""" + System.Security.SecurityElement.Escape(SPContext.Current.Web.CurrentUser.LoginName) + @""" />");
                sb.Append(@"    </today>");
                sb.Append(@"</Counts>");
                return sb.ToString();
            }
        }
        #endregion *********************************************
    }
}
