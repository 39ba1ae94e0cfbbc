/*
 * Two feature receivers swap a web's master page when the feature is activated and swap it back
 * when it is deactivated. They do this by replacing the file name inside the stored URL, so
 * "/_catalogs/masterpage/default.master" becomes "/_catalogs/masterpage/MyBlog.master" and the
 * folder part stays as it was. The feature's parent is cast to SPWeb, so both features must be
 * activated on a web, or the cast throws. Install and uninstall do nothing.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;

namespace BlogWiki.Poc.FeatureReceiver
{
    public class BlogCKSReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWeb rootWeb = (SPWeb)properties.Feature.Parent;
            // A URL without default.master is left alone, so activating a second time changes
            // nothing.
            if (rootWeb.MasterUrl.Contains("default.master"))
            {
                rootWeb.MasterUrl = rootWeb.MasterUrl.Replace("default.master", "MyBlog.master");
                rootWeb.Update();
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWeb rootWeb = (SPWeb)properties.Feature.Parent;
            // Any URL not naming default.master enters this branch. When it doesn't name
            // MyBlog.master either, Replace leaves it unchanged and the web is still updated.
            if (!rootWeb.MasterUrl.Contains("default.master"))
            {
                rootWeb.MasterUrl =rootWeb.MasterUrl.Replace("MyBlog.master", "default.master");
                rootWeb.Update();
            }
        }
    }
}
namespace BlogWiki.Poc.FeatureReceiver
{
    public class BlogMySiteReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Every exception inside is swallowed, so activation succeeds and the feature counts
            // as active even when neither URL was changed.
            try
            {
                SPWeb rootWeb = (SPWeb)properties.Feature.Parent;
                if (rootWeb.MasterUrl.Contains("default.master"))
                {
                    rootWeb.MasterUrl = rootWeb.MasterUrl.Replace("default.master", "BlogWikiMySite.master");
                    rootWeb.Update();
                }
                // CustomMasterUrl is checked on its own, so each of the two URLs is switched only
                // when it still names default.master.
                if (rootWeb.CustomMasterUrl.Contains("default.master"))
                {
                    rootWeb.CustomMasterUrl = rootWeb.CustomMasterUrl.Replace("default.master", "BlogWikiMySite.master");
                    rootWeb.Update();
                }
            }
            catch { }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Unlike activation, a failure here is not caught and reaches the caller.
            SPWeb rootWeb = (SPWeb)properties.Feature.Parent;
            if (rootWeb.MasterUrl.Contains("BlogWikiMySite.master"))
            {
                rootWeb.MasterUrl = rootWeb.MasterUrl.Replace("BlogWikiMySite.master", "default.master");
                rootWeb.Update();
            }
            if (rootWeb.CustomMasterUrl.Contains("BlogWikiMySite.master"))
            {
                rootWeb.CustomMasterUrl = rootWeb.CustomMasterUrl.Replace("BlogWikiMySite.master", "default.master");
                rootWeb.Update();
            }
        }
    }
}
