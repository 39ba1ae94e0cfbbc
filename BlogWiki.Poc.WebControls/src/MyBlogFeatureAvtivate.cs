/*
 * On page load, checks the current web's property bag for a marker. When the marker is missing, it
 * runs elevated and scans every site collection in the web application for root webs built on one
 * blog portal template. For each feature active on such a root web whose definition's display name
 * matches, the same definition is activated on the current web, the marker is written and the page
 * is redirected. The marker is written only when a matching feature is found, so without one the
 * whole scan repeats on every load.
 */
using System;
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
using System.ComponentModel;
using Microsoft.SharePoint.Administration;


namespace BlogWiki.Poc.WebControls
{
    public class MyBlogFeatureAvtivate : WebControl
    {
        /// <summary>
        /// Property-bag key whose presence on the current web skips the scan; its value is never
        /// read.
        /// </summary>
        private string KEY_CHK = "CKSActivate"; 
        protected override void OnLoad(EventArgs e)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
            
            // New site and web objects are opened inside the delegate so they carry the elevated
            // rights; the context web is used only for its URL.
            using (SPSite MySite = new SPSite(SPContext.Current.Web.Url))
            using (SPWeb MyWeb = MySite.OpenWeb())
            {
                try
                {
                    if (!MyWeb.Properties.ContainsKey(KEY_CHK))
                    {

                        // Each enumerated site collection is disposed by the using block once its
                        // root web has been checked.
                        foreach (SPSite site in MyWeb.Site.WebApplication.Sites)
                        using (site)
                        {

                            if (site.RootWeb.WebTemplate == "BLOGWIKI.POC.BLOGPORTALTEMPLATE")
                            {
                                foreach (SPFeature feature in site.RootWeb.Features)
                                {
                                    if (feature.Definition.DisplayName == "CKS EBE")
                                    {
                                        if (MyWeb.Features[feature.DefinitionId] == null)
                                        {
                                            // Writes made from a page request need unsafe updates
                                            // allowed; they are turned off again after the marker
                                            // is saved.
                                            MyWeb.AllowUnsafeUpdates = true;
                                            MyWeb.Features.Add(feature.DefinitionId);
                                            MyWeb.Update();

                                            MyWeb.Properties.Add(KEY_CHK, "true");
                                            MyWeb.Properties.Update();

                                            MyWeb.AllowUnsafeUpdates = false;
                                            // Reloads so the page renders with the feature on.
                                            Page.Response.Redirect(SPContext.Current.Web.Url);
                                        }
                                        else
                                        {
                                            // Already on: the marker alone ends the scan on later loads.
                                            MyWeb.AllowUnsafeUpdates = true;
                                            MyWeb.Properties[KEY_CHK] = "true";
                                            MyWeb.Properties.Update();
                                            MyWeb.AllowUnsafeUpdates = false;
                                        }

                                    }

                                }

                            }

                        }
                    }
                }
                catch
                {
                    // A failure leaves the marker unwritten and the page renders; only a failure
                    // after the feature was added (the marker is there) reloads the page.
                    if (MyWeb.Properties.ContainsKey(KEY_CHK))
                        Page.Response.Redirect(SPContext.Current.Web.Url);
                }
            }
            });
        }

    }

}
