/*
 * Renders a "My Information" box with a profile picture, display name and short login name. The
 * accountname request parameter chooses whose profile is shown. When it is absent or empty, the
 * current user is read through ProfileHelper.GetProfileInfo; otherwise that account is read
 * through GetProfileByLoginID. The domain prefix is cut from the login, a "--" picture URL is
 * replaced by a default image, and every profile value is HTML-encoded before it is written.
 */
using System;
using System.Security.Principal;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

namespace BlogWiki.Poc.WebControls
{
    public class MySiteInformation : WebControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
            string name = string.Empty;
            string loginName = string.Empty;
            string picUrl = string.Empty;

            // Request.Params merges query string, form, cookies and server variables, so
            // accountname may come from any of them; a missing value becomes "".
            string accountName = (this.Page.Request.Params["accountname"] != null ? this.Page.Request.Params["accountname"] : "");

            if (accountName == "")
            {
                name = Poc.Common.ProfileHelper.GetProfileInfo("PreferredName");                                        //내 마이사이트 가져옴(UserProfile)
                loginName = Poc.Common.ProfileHelper.GetProfileInfo("AccountName");                                     //UserProfile 사용자 로그인ID 가져옴
                loginName = loginName.Split(new char[] { '\\' }).Length <= 1 ? loginName : loginName.Split(new char[] { '\\' })[1];         //UserProfile 사용자 로그인ID 도메인 제거
                picUrl = Poc.Common.ProfileHelper.GetProfileInfo("PictureURL");                                         //사용자 사진 URL
            }
            else
            {
                name = Poc.Common.ProfileHelper.GetProfileByLoginID(accountName, "PreferredName");                                       //내 마이사이트 가져옴(UserProfile)
                loginName = Poc.Common.ProfileHelper.GetProfileByLoginID(accountName, "AccountName");                                    //UserProfile 사용자 로그인ID 가져옴
                // Same domain stripping as in the current-user branch, applied to the requested
                // account.
                loginName = loginName.Split(new char[] { '\\' }).Length <= 1 ? loginName : loginName.Split(new char[] { '\\' })[1];         //UserProfile 사용자 로그인ID 도메인 제거
                picUrl = Poc.Common.ProfileHelper.GetProfileByLoginID(accountName, "PictureURL");
            }

            //사용자정보 사진 URL
            //PictureURL이 '--' 일 경우 기본 이미지 경로 생성
            if (picUrl.Equals("--"))
            {
                // A picture URL of exactly "--" is replaced by this default image path; any other
                // value, including empty, is used as is.
                picUrl = "/_layouts/Images/NO_PIC.GIF";
            }

            writer.WriteLine("<table width=\"197\" height=\"190\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td height=\"36\" align=\"center\" background=\"/_layouts/images/wiki_image/mysite_info_top.gif\"><b>My Information</b></td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td height=\"100%\" valign=\"top\" align=\"center\" background=\"/_layouts/images/wiki_image/mysite_info_bg.gif\">");
            writer.WriteLine("          <table width=\"79\"cellpadding=\"0\" cellspacing=\"0\" bordercolor=\"#CCCCCC\">");
            writer.WriteLine("              <tr>");
            // The picture URL and the names come from profile data and are HTML-encoded; the fixed
            // image paths are written unchanged.
            writer.WriteLine("                  <td height=\"95\"><img src=\"" + SPHttpUtility.HtmlEncode(picUrl) + "\" width=\"84\" height=\"104\" class=\"border01\"></td>");
            writer.WriteLine("              </tr>");
            writer.WriteLine("          </table>");
            writer.WriteLine("          <div align=\"center\" class=\"my_info_mame\">" + SPHttpUtility.HtmlEncode(name) + "(" + SPHttpUtility.HtmlEncode(loginName) + ")&nbsp;&nbsp;</div>");
            writer.WriteLine("      </td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td height=\"7\"><img src=\"/_layouts/images/blog_image/myinfo_bottom.gif\" width=\"197\" height=\"7\"></td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("</table>");

        }
    }
}
