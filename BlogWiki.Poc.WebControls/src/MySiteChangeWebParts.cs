/*
 * Rearranges the web parts on a personal site's default.aspx the first time the control loads
 * there. OnLoad acts only when the web uses the SPSPERS template and lacks the "ChangeWebParts"
 * property. It then deletes some stock parts by title, moves two others, adds four custom parts,
 * and saves the page and the web. Finally it writes that property as a marker and redirects to the
 * page so the new layout shows. Because the marker is written before the redirect, later loads
 * skip the whole block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages.Communication;
using BlogWiki.Poc.Common;
using BlogWiki.Poc.WebParts;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;

namespace BlogWiki.Poc.WebControls
{
    public class MySiteChangeWebParts : WebControl
    {
        /// <summary>
        /// Property bag key whose presence marks the site as already rearranged; its value is never
        /// read.
        /// </summary>
        private string KEY_CHK = "ChangeWebParts";

        protected override void OnLoad(EventArgs e)
        {
            using (SPSite site = new SPSite(SPContext.Current.Web.Url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    if (web.WebTemplate.Equals("SPSPERS") && !web.Properties.ContainsKey(KEY_CHK))
                    {
                        web.AllowUnsafeUpdates = true;
                        SPFile file = web.RootFolder.Files["default.aspx"];
                        
                        SPLimitedWebPartManager mgr = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        List<Microsoft.SharePoint.WebPartPages.WebPart> wpReadyList = new List<Microsoft.SharePoint.WebPartPages.WebPart>();
                        // The parts are copied to a separate list first so that DeleteWebPart does
                        // not change the collection being enumerated.
                        foreach (Microsoft.SharePoint.WebPartPages.WebPart webPart in mgr.WebParts)
                        {
                            wpReadyList.Add(webPart);
                        }

                        // Titles are matched by case-sensitive substring, so a part whose title
                        // contains none of these strings is left where it is.
                        foreach (Microsoft.SharePoint.WebPartPages.WebPart oWebPart in wpReadyList)
                        {
                            //삭제할 웹파트
                            if (oWebPart.Title.Contains("Get Started with My Site") ||
                            oWebPart.Title.Contains("RSS Viewer") ||
                            oWebPart.Title.Contains("My Calendar") ||
                            oWebPart.Title.Contains("Recent Blog Posts"))
                            {
                                mgr.DeleteWebPart(oWebPart);
                            }

                            //웹파트 이동
                            if (oWebPart.Title.Contains("SharePoint Sites"))
                            {
                                // Index 1 leaves index 0 of MiddleLeftZone for the photo gallery
                                // added below; Colleague Tracker likewise follows the team blog
                                // view in MiddleRightZone.
                                mgr.MoveWebPart(oWebPart, "MiddleLeftZone", 1);
                                mgr.SaveChanges(oWebPart);
                            }

                            if (oWebPart.Title.Contains("Colleague Tracker"))
                            {
                                mgr.MoveWebPart(oWebPart, "MiddleRightZone", 1);
                                mgr.SaveChanges(oWebPart);
                            }
                        }

                        //웹파트 추가
                        MySiteProfileInfo info = new MySiteProfileInfo();
                        info.Title = "내 프로필 정보";
                        info.ChromeType = PartChromeType.None;
                        // The profile info and social network parts take indexes 0 and 1 of
                        // TopZone.
                        mgr.AddWebPart(info, "TopZone", 0);
                        mgr.SaveChanges(info);

                        SocialNetwork network = new SocialNetwork();
                        network.Title = "Social Network";
                        network.ChromeType = PartChromeType.None;
                        mgr.AddWebPart(network, "TopZone", 1);
                        mgr.SaveChanges(network);

                        MySitePhoto galery = new MySitePhoto();
                        galery.Title = "포토 갤러리";
                        galery.ChromeType = PartChromeType.None;
                        mgr.AddWebPart(galery, "MiddleLeftZone", 0);
                        mgr.SaveChanges(galery);

                        MySiteTeamBlogView blogview = new MySiteTeamBlogView();
                        blogview.Title = "팀 블로그 최신글";
                        blogview.ChromeType = PartChromeType.None;
                        mgr.AddWebPart(blogview, "MiddleRightZone", 0);
                        mgr.SaveChanges(blogview);

                        mgr.Dispose();
                        file.Update();

                        web.Update();
                        // Adding the marker stops the rearrangement and the redirect from
                        // repeating on the next load.
                        web.Properties.Add(KEY_CHK, "true");
                        web.Properties.Update();
                        web.AllowUnsafeUpdates = false;

                        // Redirecting reloads the page, so the layout just saved is rendered
                        // instead of the one already loaded for this request.
                        Context.Response.Redirect(file.Url);
                    }
                }
            }
        }
    }
}
