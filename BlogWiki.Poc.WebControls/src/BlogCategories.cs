/*
 * Renders a fixed-size HTML sidebar that lists the choice values of one multi-choice list field as
 * links calling a client-side CategorySearch function. Render opens the configured sub-site under
 * elevated privileges and copies the field's choices into a list. It then builds the table rows as
 * one string and writes the outer table frame with that string in the middle. Each choice is
 * HTML-encoded for the link text and passed through EscapeScriptString for the script argument. An
 * empty choice list, or any exception, replaces the rows with a single message row.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml.XPath;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using BlogWiki.Poc.WebParts;

namespace BlogWiki.Poc.WebControls
{
    /// <summary>
    /// 블로그 카테고리 컨트롤
    /// </summary>
    public class BlogCategories : System.Web.UI.WebControls.WebControl
    {
        #region 멤버 변수
        /// <summary>
        /// The sub-site path, list title and field static name all come from appSettings and are
        /// read once, when the control is constructed.
        /// </summary>
        private string _SiteDirectory = System.Configuration.ConfigurationManager.AppSettings.Get("SiteDirectory");
        private string _ListName = System.Configuration.ConfigurationManager.AppSettings.Get("ListName");
        private string _FieldStaticName = System.Configuration.ConfigurationManager.AppSettings.Get("FieldStaticName");
        #endregion
        #region 생성자
        /// <summary>
        /// 생성자
        /// </summary>
        public BlogCategories()
        {
        }
        #endregion
        #region HTML 랜더링
        protected override void Render(HtmlTextWriter writer)
        {         
            string strContent = string.Empty;

            // Rows are collected into strContent inside the delegate so that the writer output
            // below runs after the elevated block has finished.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The site URL is the current web's URL with the configured directory appended.
                // The SPSite is created inside the delegate, as SharePoint requires for elevation
                // to apply, and both objects are disposed by the using blocks.
                using (SPSite site = new SPSite(SPContext.Current.Web.Url + _SiteDirectory))
                using (SPWeb web = site.OpenWeb())
                {
                    List<string> lstCategory = new List<string>();

                    try
                    {
                        // If no list has this title, the indexer throws, and the catch block turns
                        // that into the error row.
                        SPList list = web.Lists[_ListName];

                        foreach (SPField fld in list.Fields)
                        {
                            if (fld.StaticName == _FieldStaticName)
                            {
                                // If the matching field is not a multi-choice field, this cast
                                // throws and also ends in the error row.
                                SPFieldMultiChoice field = (SPFieldMultiChoice)fld;

                                foreach (string str in field.Choices)
                                {
                                    lstCategory.Add(str);
                                }

                                // The loop stops at the first field whose static name matches.
                                break;
                            }
                        }

                        // The count is zero when no field matched or when the field has no
                        // choices.
                        if (lstCategory.Count > 0)
                        {
                            //카테고리에 모든 필드 입력
                            for (int i = 0; i < lstCategory.Count; i++)
                            {
                                strContent += "<tr>";
                                strContent += " <td width=\"6%\" height=\"22\" class=\"directory_bl\"></td>";
                                // The choice is encoded twice, in different ways: HtmlEncode for
                                // the visible text and script escaping for the quoted JavaScript
                                // argument.
                                strContent += " <td width=\"94%\"><a href=\"javascript:CategorySearch('category', '" + EscapeScriptString(lstCategory[i]) + "', '1');\">" + HttpUtility.HtmlEncode(lstCategory[i]) + "</a></td>";
                                strContent += "</tr>";
                            }
                        }
                        else
                        {
                            strContent = "<tr>";
                            strContent += " <td width=\"100%\" align=\"center\" height=\"300\" class=\"blog_txt1\">등록된 카테고리가 없습니다.</td>";
                            strContent += "</tr>";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Assignment here discards any rows built before the failure, and the
                        // exception message is HTML-encoded before output.
                        strContent = "<tr>";
                        strContent += " <td width=\"100%\" align=\"center\" height=\"300\" class=\"blog_txt1\">오류가 발생하였습니다.<BR>" + HttpUtility.HtmlEncode(ex.Message) + "</td>";
                        strContent += "</tr>";
                    }
                }
            });

            writer.WriteLine("<table width=\"100%\" height=\"176\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td height=\"23\"><img src=\"/_layouts/images/blog_image/blog_directory_title.gif\" width=\"185\" height=\"23\"></td>");
            writer.WriteLine("\t</tr>");
            writer.WriteLine("\t<tr>");
            writer.WriteLine("\t\t<td height=\"6\"><img src=\"/_layouts/images/blog_image/blog_directory_top.gif\" width=\"185\" height=\"6\"></td>");
            writer.WriteLine("\t</tr>");
            writer.WriteLine("\t<tr>");
            writer.WriteLine("\t    <td height=\"100%\" align=\"center\" valign=\"top\" background=\"/_layouts/images/blog_image/blog_directory_bg.gif\">");
            writer.WriteLine("          <div style=\"OVERFLOW: auto; HEIGHT: 340px; WIDTH: 170px\" >");
            writer.WriteLine("              <table width=\"90%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            writer.WriteLine(strContent);
            writer.WriteLine("              </table>");
            writer.WriteLine("          </div>");
            writer.WriteLine("      </td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td height=\"6\"><img src=\"/_layouts/images/blog_image/blog_directory_bottom.gif\" width=\"185\" height=\"6\"></td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("</table>");
        }

        private static string EscapeScriptString(string value)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
                else
                    sb.AppendFormat("\\u{0:x4}", (int)c);
            }
            return sb.ToString();
        }
        #endregion        
    }
}
