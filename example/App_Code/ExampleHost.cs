// Example site (SharePoint's web front end, played by a plain ASP.NET site): sign-in and page routing.
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;

namespace BlogWiki.Poc.Example
{
    /// <summary>
    /// Sign-in stand-in: HTTP Basic, any password, the user name is the login (e.g. BLOGWIKI\kim).
    /// No credentials: 401 with WWW-Authenticate. HttpContext.User carries the login, which the
    /// SharePoint stand-in reads for SPContext.Current.Web.CurrentUser.
    /// </summary>
    public class BasicSignInModule : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.AuthenticateRequest += delegate
            {
                HttpContext context = app.Context;
                string login = ReadLogin(context.Request.Headers["Authorization"]);
                if (string.IsNullOrEmpty(login))
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"BlogWiki.Poc example (user BLOGWIKI\\kim or BLOGWIKI\\lee, any password)\"");
                    context.Response.Write("Sign in with HTTP Basic: user name BLOGWIKI\\kim or BLOGWIKI\\lee, any password.");
                    app.CompleteRequest();
                    return;
                }
                context.User = new GenericPrincipal(new GenericIdentity(login, "Basic"), new string[0]);
            };
        }

        static string ReadLogin(string header)
        {
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                int colon = pair.IndexOf(':');
                return (colon < 0 ? pair : pair.Substring(0, colon)).Trim();
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Serves URLs the way SharePoint does, keeping the requested URL (Request.RawUrl, from which
    /// SPContext takes its web) while running a page of this folder:
    ///   /&lt;web&gt;/_layouts/&lt;rest&gt;  -> /_layouts/&lt;rest&gt; (the one _layouts folder);
    ///   a file of this folder          -> itself (a folder: its default.aspx);
    ///   /&lt;web&gt;/&lt;rest&gt; otherwise     -> /_webtemplates/&lt;web template&gt;/&lt;rest or default.aspx&gt;, when that file
    ///                                    exists (the pages a site definition gives every web made from it);
    ///                                    a web's home page otherwise -> /_webtemplates/default.aspx;
    ///   a page of a wiki library       -> /_webtemplates/&lt;web template&gt;/wkpstd.aspx?List=&lt;id&gt;&amp;ID=&lt;n&gt;.
    /// A page's form posts back to the requested URL, as SharePoint's pages do.
    /// </summary>
    public class SharePointUrlModule : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.PostAuthenticateRequest += delegate { Route(app.Context); };
            app.PreSendRequestHeaders += delegate { KeepRedirectInWeb(app.Context); };
            app.PreRequestHandlerExecute += delegate
            {
                Page page = app.Context.Handler as Page;
                if (page == null)
                    return;
                string rawUrl = app.Context.Request.RawUrl;
                page.PreRender += delegate
                {
                    if (page.Form != null && string.IsNullOrEmpty(page.Form.Action))
                        page.Form.Action = rawUrl;
                };
            };
        }

        static void Route(HttpContext context)
        {
            HttpRequest request = context.Request;
            string path = request.Path;

            int layouts = path.IndexOf("/_layouts/", StringComparison.OrdinalIgnoreCase);
            if (layouts > 0)
            {
                context.RewritePath(path.Substring(layouts));
                return;
            }
            if (layouts == 0 || File.Exists(request.PhysicalPath))
                return;
            if (Directory.Exists(request.PhysicalPath))
            {
                if (File.Exists(Path.Combine(request.PhysicalPath, "default.aspx")))
                    context.RewritePath(path.TrimEnd('/') + "/default.aspx");
                return;
            }

            string templatePage = WebTemplatePage(request.Url.GetLeftPart(UriPartial.Authority), path);
            if (templatePage == null)
                return;
            if (File.Exists(context.Server.MapPath(templatePage.Split('?')[0])))
                context.RewritePath(templatePage);
            else if (templatePage.EndsWith("/default.aspx") && templatePage.IndexOf('/', "/_webtemplates/".Length) == templatePage.Length - "/default.aspx".Length)
                context.RewritePath("/_webtemplates/default.aspx"); // a web whose template has no home page of its own
        }

        /// <summary>"/_webtemplates/&lt;template&gt;/&lt;page&gt;" for the web the path falls in, or null.</summary>
        static string WebTemplatePage(string authority, string path)
        {
            try
            {
                using (SPSite site = new SPSite(authority + path))
                using (SPWeb web = site.OpenWeb())
                {
                    string webPath = web.ServerRelativeUrl.TrimEnd('/');
                    string rest = path.Length > webPath.Length ? path.Substring(webPath.Length).Trim('/') : "";
                    if (rest == "")
                        rest = "default.aspx";
                    foreach (SPList list in web.Lists) // a wiki page: its library's page template with the item, as List and ID
                        if (list.BaseTemplate == SPListTemplateType.WebPageLibrary && path.StartsWith(list.RootFolder.ServerRelativeUrl + "/"))
                            foreach (SPListItem item in list.Items)
                                if (item.Url == rest)
                                    return "/_webtemplates/" + web.WebTemplate + "/wkpstd.aspx?List=" + list.ID + "&ID=" + item.ID;
                    return "/_webtemplates/" + web.WebTemplate + "/" + rest;
                }
            }
            catch (Exception)
            {
                return null; // no site collection there, or no farm yet
            }
        }

        /// <summary>
        /// A web's page served from /_webtemplates/&lt;template&gt;/ that redirects relative to itself (e.g.
        /// Response.Redirect("default.aspx")) means a page of that web, as on SharePoint, where the page's URL is
        /// the web's: the location is moved back under the web the request named.
        /// </summary>
        static void KeepRedirectInWeb(HttpContext context)
        {
            string location = context.Response.RedirectLocation;
            if (location == null || !location.StartsWith("/_webtemplates/") || context.Request.RawUrl.StartsWith("/_webtemplates/"))
                return;
            string rest = location.Substring(location.IndexOf('/', "/_webtemplates/".Length) + 1);
            using (SPSite site = new SPSite(context.Request.Url.GetLeftPart(UriPartial.Authority) + context.Request.RawUrl.Split('?')[0]))
            using (SPWeb web = site.OpenWeb())
                context.Response.RedirectLocation = web.ServerRelativeUrl.TrimEnd('/') + "/" + rest;
        }

        public void Dispose() { }
    }
}
