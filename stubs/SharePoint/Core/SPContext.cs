// Stand-in for SharePoint Server: SPContext, the site, web and list item of the current HTTP request.
using System;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The web whose URL is the longest prefix of the requested URL (so /&lt;web&gt;/_layouts/x.aspx keeps
    /// &lt;web&gt;), and the list item the List and ID query parameters name. Null outside a request.
    /// </summary>
    public partial class SPContext
    {
        private const string ItemKey = "Microsoft.SharePoint.SPContext";

        private SPContext(SPSite site, SPWeb web)
        {
            Site = site;
            Web = web;
        }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext context = http.Items[ItemKey] as SPContext;
                if (context == null)
                {
                    context = FromRequest(http);
                    if (context != null) http.Items[ItemKey] = context;
                }
                return context;
            }
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPList List { get; private set; }
        public SPListItem ListItem { get; private set; }

        public Guid ListId
        {
            get { return List == null ? Guid.Empty : List.ID; }
        }

        private static SPContext FromRequest(HttpContext http)
        {
            HttpRequest request;
            try
            {
                request = http.Request;
            }
            catch (HttpException)
            {
                return null;
            }
            SPWebApplication app = SPFarm.Local.FindWebApplication(request.Url, false);
            if (app == null) return null;
            string rawUrl = request.RawUrl ?? request.Url.AbsolutePath;
            int query = rawUrl.IndexOf('?');
            string path = Store.NormalizePath(Uri.UnescapeDataString(query < 0 ? rawUrl : rawUrl.Substring(0, query)));
            SiteData siteData = app.FindSite(path);
            if (siteData == null) return null;
            SPSite site = new SPSite(siteData, path);
            SPContext context = new SPContext(site, site.OpenWeb());

            Guid listId;
            // This stub takes the list and item only from the List and ID query parameters;
            // SharePoint also takes them from the page the URL names, such as a wiki page.
            string list = request.QueryString["List"];
            if (list != null && Guid.TryParse(list, out listId))
            {
                try
                {
                    context.List = context.Web.Lists[listId];
                    int id;
                    if (int.TryParse(request.QueryString["ID"], out id)) context.ListItem = context.List.GetItemById(id);
                }
                catch (SPException)
                {
                }
                catch (ArgumentException)
                {
                }
            }
            return context;
        }
    }
}
