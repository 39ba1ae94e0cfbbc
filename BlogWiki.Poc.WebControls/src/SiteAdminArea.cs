/*
 * A panel that is visible only when the current user is a site collection administrator.
 */
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.Adapters;
using System.Web.UI;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace BlogWiki.Poc.WebControls
{
    [XmlRoot(Namespace = "BlogWiki.Poc.WebControls")]
    [ToolboxData("<{0}:SiteAdminArea runat=server></{0}:SiteAdminArea>")]
    public class SiteAdminArea : Panel
    {
        /// <summary>
        /// Both accessors ignore any assigned value: the getter re-reads the admin flag and the
        /// setter stores it.
        /// </summary>
        public override bool Visible
        {
            get
            {
                return SPContext.Current.Web.CurrentUser.IsSiteAdmin;
            }
            set
            {
                base.Visible = SPContext.Current.Web.CurrentUser.IsSiteAdmin;
            }
        }
    }
}
