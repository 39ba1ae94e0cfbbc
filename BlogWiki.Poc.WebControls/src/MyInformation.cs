/*
 * Renders a card for the current user with a profile picture, preferred and account name, a link
 * to the user's personal site, a link to a blog and a drop-down of team blogs. CreateChildControls
 * builds the drop-down and fills it with blog subwebs of the current web that the user may view.
 * Render then reads profile values through ProfileHelper, resolves the two links and writes the
 * HTML with the drop-down rendered in place. Choosing a blog posts back, and the change handler
 * redirects to its URL.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Linq;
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
using BlogWiki.Poc.Common;

namespace BlogWiki.Poc.WebControls
{
    [DefaultProperty("ID"),
    ToolboxData("<{0}:MyInformation runat=server></{0}:MyInformation>")]
    public class MyInformation : WebControl, INamingContainer
    {
        private DropDownList _ddlQuickTeamBlog;
        /// <summary>
        /// Read from the MySiteUrl app setting when the control is constructed and used only to
        /// build fallback links; a missing setting turns them into the relative path
        /// /_layouts/MySite.aspx.
        /// </summary>
        private string _MySiteRootUrl = System.Configuration.ConfigurationManager.AppSettings.Get("MySiteUrl");

        protected override void CreateChildControls()
        {
            _ddlQuickTeamBlog = new DropDownList();
            // Each selection posts back so the change handler below can redirect at once.
            _ddlQuickTeamBlog.AutoPostBack = true;
            _ddlQuickTeamBlog.Width = System.Web.UI.WebControls.Unit.Pixel(150);
            _ddlQuickTeamBlog.SelectedIndexChanged += new EventHandler(_ddlQuickTeamBlog_SelectedIndexChanged);
            GetTeamBlogs();
            this.Controls.Add(_ddlQuickTeamBlog);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string SharePointUserName = string.Empty;
            string SharePointAccountName = string.Empty;
            string SharePointPicture = string.Empty;
            string SharePointDepartment = string.Empty;
            string MyWorks = string.Empty;
            string BlogUrl = string.Empty;

            SharePointUserName = ProfileHelper.GetProfileInfo("PreferredName");
            SharePointAccountName = ProfileHelper.GetProfileInfo("AccountName");
            SharePointAccountName = SharePointAccountName.Split('\\').Length > 1 ? SharePointAccountName.Split('\\')[1] : SharePointAccountName;
            SharePointPicture = ProfileHelper.GetProfileInfo("PictureURL");
            SharePointDepartment = ProfileHelper.GetProfileInfo("Department");
            MyWorks = ProfileHelper.GetProfileInfo("mysite");

            try
            {
                // Opening the profile's personal-site URL checks it and replaces it with the site
                // collection's URL. Any failure, such as an empty or malformed value, points both
                // links at the configured My Site page instead.
                using (SPSite mySite = new SPSite(MyWorks))
                    MyWorks = mySite.Url;
            }
            catch
            {
                MyWorks = _MySiteRootUrl + "/_layouts/MySite.aspx";
                BlogUrl = _MySiteRootUrl + "/_layouts/MySite.aspx";
            }

            // The case-sensitive test skips the blog lookup after the fallback above, whose URL
            // contains MySite. A real personal-site URL containing that text also skips it and
            // leaves BlogUrl empty.
            if (!MyWorks.Contains("MySite"))
            {
                string strBlogUrl = ConfirmBlog(MyWorks);
                // ConfirmBlog returns an empty string when no blog subweb exists and null when the
                // lookup fails; in both cases the link falls back to the current web's My Site
                // page.
                if (string.IsNullOrEmpty(strBlogUrl))
                {
                    BlogUrl = SPContext.Current.Web.Url + "/_layouts/MySite.aspx";
                }
                else
                {
                    BlogUrl = strBlogUrl;
                }
            }

            // A picture value of "--" is swapped for a stock image.
            if (SharePointPicture.Equals("--"))
            {
                SharePointPicture = "/_layouts/Images/NO_PIC.GIF";
            }

            writer.WriteLine("<table width=\"185\" height=\"220\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td height=\"36\" align=\"center\" background=\"/_layouts/images/blog_image/myinfo_top.gif\"><b>My Information</b></td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td height=\"100%\" valign=\"top\" align=\"center\" background=\"/_layouts/images/blog_image/myinfo_bg.gif\">");
            writer.WriteLine("          <table width=\"79\"cellpadding=\"0\" cellspacing=\"0\" bordercolor=\"#CCCCCC\">");
            writer.WriteLine("              <tr>");
            writer.WriteLine("                  <td height=\"95\"><img src=\"" + HttpUtility.HtmlAttributeEncode(SharePointPicture) + "\" width=\"84\" height=\"104\" class=\"border01\"></td>");
            writer.WriteLine("              </tr>");
            writer.WriteLine("          </table>");
            writer.WriteLine("          <div align=\"center\" class=\"my_info_mame\">");
            writer.WriteLine(HttpUtility.HtmlEncode(SharePointUserName) + "(" + HttpUtility.HtmlEncode(SharePointAccountName) + ")&nbsp;&nbsp;");
            writer.WriteLine("              <a href=\"" + HttpUtility.HtmlAttributeEncode(MyWorks) + "\"><img src=\"/_layouts/images/blog_image/myinfo_ico.gif\"></a>");
            writer.WriteLine("          </div>");
            writer.WriteLine("          <div align=\"center\" class=\"my_info\">");
            writer.WriteLine("              <a href=\"" + HttpUtility.HtmlAttributeEncode(BlogUrl) + "\"><img src=\"/_layouts/images/blog_image/myinfo_blogbt.gif\"></a></div>");
            writer.WriteLine("          <div align=\"center\">");
            // Render is overridden, so child controls are not written automatically; the drop-down
            // must be rendered here to appear inside the card.
            _ddlQuickTeamBlog.RenderControl(writer);
            writer.WriteLine("          </div>");
            writer.WriteLine("      </td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("  <tr>");
            writer.WriteLine("      <td height=\"7\"><img src=\"/_layouts/images/blog_image/myinfo_bottom.gif\" width=\"185\" height=\"7\"></td>");
            writer.WriteLine("  </tr>");
            writer.WriteLine("</table>");
        }

        private void GetTeamBlogs()
        {
            // This placeholder has an empty value and sits at index 0, where it stays selected
            // until the user picks a blog.
            _ddlQuickTeamBlog.Items.Add(new ListItem("-- 팀 블로그 바로가기--", ""));

            try
            {
                // Runs elevated so every subsite can be listed, then keeps only blogs whose pages
                // the current user may view. Any error is swallowed, so the list may end up holding
                // only the placeholder.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite ESite = new SPSite(SPContext.Current.Web.Url))
                    using (SPWeb EWeb = ESite.OpenWeb())
                    {
                        foreach (SPWeb web in EWeb.Webs)
                        using (web)
                        {
                            // Matches the BLOG template name exactly. The permission check below
                            // uses the current user's login name, so the elevated objects do not
                            // widen what the list shows.
                            if (web.WebTemplate.Equals("BLOG"))
                            {
                                //조작 - 권한 있는 블로그만 추가
                                if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewPages))
                                {
                                    _ddlQuickTeamBlog.Items.Add(new ListItem(web.Title, web.Url));
                                }

                            }
                        }
                    }
                });

            }
            catch
            {
            }

        }

        /// <summary>
        /// Returns the URL of the first direct subweb using the BLOG template under the site at the
        /// given URL. It returns an empty string when there is none, or null if opening or
        /// enumerating fails. The break stops enumeration after the matching web is disposed.
        /// </summary>
        private string ConfirmBlog(string strBlogUrl)
        {
            string BlogUrl = string.Empty;

            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite ESite = new SPSite(strBlogUrl))
                    using (SPWeb EWeb = ESite.OpenWeb())
                    {
                        foreach (SPWeb web in EWeb.Webs)
                        using (web)
                        {
                            if (web.WebTemplate.Equals("BLOG"))
                            {
                                BlogUrl = web.Url;
                                break;

                            }
                        }
                    }
                });
            }
            catch
            {
                BlogUrl = null;
            }
            return BlogUrl;
        }

        private void _ddlQuickTeamBlog_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedValue is the chosen blog's URL, taken from the item added in GetTeamBlogs.
            Page.Response.Redirect(_ddlQuickTeamBlog.SelectedValue.ToString());
        }
    }

}
