/*
 * Renders the top navigation bar of personal sites as one HTML table: links to the portal, the
 * wiki portal, the current site, the user's person page and an optional create-blog page, plus a
 * profile-edit button. Render gets the account from the profile helper and strips the domain. It
 * calls GetBlog only when the current web URL does not contain the MySite base URL. The BlogUrl
 * that GetBlog returns fills both the last navigation link and the make-blog cell. GetBlog reads
 * the current web elevated and checks only whether that web has subsites.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages.Communication;
using System.Web.UI;
using System.Configuration;
using Microsoft.SharePoint.Administration;

namespace BlogWiki.Poc.WebControls
{
    /// <summary>
    /// Top navigation bar for personal sites; both base URLs come from appSettings.
    /// </summary>
    public class MySiteTopMenu : WebControl
    {
        /// <summary>
        /// Read once, when the control is constructed; if the MySiteUrl key is missing this is
        /// null, and the Contains calls in Render then throw ArgumentNullException.
        /// </summary>
        string _MySiteUrl = ConfigurationManager.AppSettings.Get("MySiteUrl");
        /// <summary>
        /// Used unchanged as the href of the first button and as the prefix of the wiki portal
        /// link.
        /// </summary>
        string _PortalUrl = ConfigurationManager.AppSettings.Get("BlogPortalUrl");

        protected override void Render(HtmlTextWriter writer)
        {
            // The profile edit page is always addressed on the MySite host, whichever site renders
            // the bar.
            string ProfileInfoUrl = _MySiteUrl + "/_layouts/EditProfile.aspx";
            // Appended with the login name without its domain, for example
            // ".../Person.aspx?accountname=user".
            string MySiteUrl = _MySiteUrl + "/Person.aspx?accountname=";
            // Stays empty inside the MySite host, so both blog cells see the same empty value
            // there.
            string BlogUrl = string.Empty;

            //로그인 계정
            string account = Poc.Common.ProfileHelper.GetProfileInfo("AccountName");     //사용자 계정 정보
            account = account.Split(new char[] { '\\' }).Length <= 1 ? account : account.Split(new char[] { '\\' })[1];     //도메인 제거
            MySiteUrl += account;

            // Outside the MySite host the create-blog link is looked up; this is a plain substring
            // test on the URL.
            if (!SPContext.Current.Web.Url.Contains(_MySiteUrl)) BlogUrl = GetBlog();

            writer.WriteLine("<table width=\"100%\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td width=\"15\" height=\"35\"><img src=\"/_layouts/images/wiki_image/wiki_nav_left.gif\"></td>");
            writer.WriteLine("      <td width=\"294\">");
            writer.WriteLine("          <!-- 네비게이션 -->");
            writer.WriteLine("          <table width=\"180\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            writer.WriteLine("              <tr>");
            writer.WriteLine("                  <td width=\"10\"></td>");
            writer.WriteLine("                  <td width=\"90\"><a href=\"" + _PortalUrl + "\" onMouseOut=\"MM_swapImgRestore()\" onMouseOver=\"MM_swapImage('bt1','','/_layouts/images/wiki_image/mysite_nav_bt1_on.gif',1)\"><img src=\"/_layouts/images/wiki_image/mysite_nav_bt1_off.gif\" name=\"bt1\" width=\"101\" height=\"35\" border=\"0\"></a></td>");
            writer.WriteLine("                  <td width=\"10\"></td>");
            writer.WriteLine("                  <td width=\"60\"><a href=\"" + _PortalUrl + "/WikiPortal\" onMouseOut=\"MM_swapImgRestore()\" onMouseOver=\"MM_swapImage('nav_bt2','','/_layouts/images/wiki_image/wiki_nav_bt2_on.gif',1)\"><img src=\"/_layouts/images/wiki_image/wiki_nav_bt2_off.gif\" name=\"nav_bt2\" width=\"60\" height=\"35\" border=\"0\"></a></td>");
            writer.WriteLine("                  <td width=\"10\"></td>");
            // Points at the web being rendered, so this button's target changes from site to site.
            writer.WriteLine("                  <td width=\"70\"><a href=\"" + SPContext.Current.Web.Url + "\" onMouseOut=\"MM_swapImgRestore()\" onMouseOver=\"MM_swapImage('bt2','','/_layouts/images/wiki_image/mysite_nav_bt2_on.gif',1)\"><img src=\"/_layouts/images/wiki_image/mysite_nav_bt2_off.gif\" name=\"bt2\" width=\"60\" height=\"35\" border=\"0\"></a></td>");
            writer.WriteLine("                  <td width=\"10\"></td>");
            writer.WriteLine("                  <td width=\"90\"><a href=\"" + MySiteUrl + "\" onMouseOut=\"MM_swapImgRestore()\" onMouseOver=\"MM_swapImage('bt3','','/_layouts/images/wiki_image/mysite_nav_bt3_on.gif',1)\"><img src=\"/_layouts/images/wiki_image/mysite_nav_bt3_off.gif\" name=\"bt3\" width=\"81\" height=\"35\" border=\"0\"></a></td>");
            writer.WriteLine("                  <td width=\"10\"></td>");
            // When BlogUrl is empty this link has an empty href.
            writer.WriteLine("                  <td width=\"90\"><a href=\"" + BlogUrl + "\" onMouseOut=\"MM_swapImgRestore()\" onMouseOver=\"MM_swapImage('nav_bt1','','/_layouts/images/wiki_image/wiki_nav_bt1_on.gif',1)\"><img src=\"/_layouts/images/wiki_image/wiki_nav_bt1_off.gif\" name=\"nav_bt1\" width=\"90\" height=\"35\" border=\"0\"></a></td>");
            writer.WriteLine("              </tr>");
            writer.WriteLine("          </table>");
            writer.WriteLine("          <!-- 네비게이션 -->");
            writer.WriteLine("      </td>");
            writer.WriteLine("      <td align=\"center\" width='500px'>&nbsp;</td>");
            writer.WriteLine("      <td width=\"79\" align=\"center\">");
            // Rendered on every site, including the MySite host itself.
            writer.WriteLine("          <a href=\"" + ProfileInfoUrl + "\"><img src=\"/_layouts/images/wiki_image/mysite_modfiy.gif\" border=\"0\"></a>");
            writer.WriteLine("      </td>");
            // The make-blog button only appears when the site has no subsites, which GetBlog takes
            // to mean no blog exists yet.
            if (!SPContext.Current.Web.Url.Contains(_MySiteUrl) && BlogUrl != "")
            {
                // The cell is added only in this case, so the row has one cell more when a create
                // link exists.
                writer.WriteLine("      <td width=\"85\" align=\"center\">");
                writer.WriteLine("          <a href=\"" + BlogUrl + "\"><img src=\"/_layouts/images/blog_image/make_blog.gif\" border=\"0\"></a>");
                writer.WriteLine("      </td>");
            }
            writer.WriteLine("      <td width=\"3\" align=\"right\" class=\"mysite_pix\"><img src=\"/_layouts/images/wiki_image/wiki_nav_right.gif\"></td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("</table>");
        }

        private string GetBlog()
        {
            string strReturnValue = string.Empty;

            // The delegate runs before RunWithElevatedPrivileges returns, so strReturnValue is set
            // by the time it is returned.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // A new SPSite is opened inside the delegate, because objects taken from SPContext
                // keep the caller's identity rather than the elevated one.
                using (SPSite site = new SPSite(SPContext.Current.Web.Url))
                using (SPWeb web = site.OpenWeb())
                {
                    // Any subsite is taken as a blog already existing, and no link is returned.
                    if (!web.Webs.Count.Equals(0))
                    {
                        // The empty string is what tells Render to leave out the make-blog cell.
                        strReturnValue = "";
                    }
                    else
                    {
                        // The MySite page with Blog=1 is used to create the blog.
                        strReturnValue = web.Url + "/_layouts/MySite.aspx?Blog=1";
                    }
                }
            });
                // Gives either an empty string or the create-blog URL of the current web.
                return strReturnValue;
        }
    }
}
