/*
 * Signs in as kim to switch a feature on a web from the running site's admin page, reading each
 * web's master page and feature list back from the page's table of webs, and checks that the
 * portal page shows the site-admin area to kim but not to lee. ChangeFeature posts back whatever
 * page the client last loaded, so every call follows a Get of the admin page or an earlier
 * postback of it. WebRow parses the HTML the client currently holds, so no extra Get is needed
 * after a postback.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;
using static BlogWiki.Poc.Tests.ExampleSiteClient;

namespace BlogWiki.Poc.Tests
{
    /// <summary>
    /// The example site as SharePoint's host, over HTTP against the running site (example/start.sh):
    /// the admin page (feature activation with the receivers' master pages, then a blog's first visit) and SiteAdminArea on the portal page.
    /// </summary>
    public class ExampleSiteTests
    {
        const string AdminPage = "/_layouts/BlogWikiAdmin.aspx";
        const string LeeBlog = "/personal/lee/Blog";
        const string BlogCksId = "66ddcfab-d230-4ee5-aa39-a9ef4956ae7e";

        [Fact]
        public void AdminPage_BlogCksOnPersonalBlog_SwitchesMasterAndBack()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                kim.Get(AdminPage);
                if (WebRow(kim.Html, LeeBlog).Features.Contains("CKS EBE"))
                    ChangeFeature(kim, LeeBlog, "Deactivate"); // left active by an earlier visit: start from default.master
                Assert.EndsWith("/default.master", WebRow(kim.Html, LeeBlog).MasterUrl);

                // The activation postback's response is the admin page again, so WebRow reads the
                // updated row from kim.Html; the receiver sets the master to MyBlog.master in the
                // web's own master page catalog.
                ChangeFeature(kim, LeeBlog, "Activate");
                Assert.Equal(LeeBlog + "/_catalogs/masterpage/MyBlog.master", WebRow(kim.Html, LeeBlog).MasterUrl);
                Assert.Contains("CKS EBE", WebRow(kim.Html, LeeBlog).Features);

                // Deactivating restores default.master in that same catalog, asserted here as the
                // full path rather than only the ending checked before activation.
                ChangeFeature(kim, LeeBlog, "Deactivate");
                Assert.Equal(LeeBlog + "/_catalogs/masterpage/default.master", WebRow(kim.Html, LeeBlog).MasterUrl);
                Assert.DoesNotContain("CKS EBE", WebRow(kim.Html, LeeBlog).Features);
            }
        }

        [Fact]
        public void MyBlogFeatureAvtivate_BlogWithCksEbeAlreadyOn_RendersWithoutRedirect()
        {
            using (var kim = new ExampleSiteClient(Kim))
            {
                kim.Get(AdminPage);
                if (!WebRow(kim.Html, "/DevTeam").Features.Contains("CKS EBE"))
                    ChangeFeature(kim, "/DevTeam", "Activate"); // before the blog's first visit
                // The blog's first visit with the feature already on must render at once: status
                // OK, zero redirects, and the visit statistics part's heading in the HTML.
                string html = kim.Get("/DevTeam/");
                Assert.Equal(HttpStatusCode.OK, kim.Status);
                Assert.Equal(0, kim.Redirects);
                Assert.Contains("<b>방문 통계</b>", html);

                // That visit marked the blog as done: switched off, it stays off.
                kim.Get(AdminPage);
                // The Get just above is needed because ChangeFeature posts the last page's form.
                ChangeFeature(kim, "/DevTeam", "Deactivate");
                // The finally switches the feature back on, so /DevTeam is left active for later
                // runs whatever fails inside.
                try
                {
                    kim.Get("/DevTeam/");
                    // Zero redirects, and the feature still missing from the row, show that the
                    // visit did not switch the feature on again.
                    Assert.Equal(0, kim.Redirects);
                    Assert.DoesNotContain("CKS EBE", WebRow(kim.Get(AdminPage), "/DevTeam").Features);
                }
                finally
                {
                    kim.Get(AdminPage);
                    ChangeFeature(kim, "/DevTeam", "Activate");
                }
            }
        }

        [Fact]
        public void PortalPage_ShowsSiteAdminAreaToTheSiteAdminOnly()
        {
            using (var kim = new ExampleSiteClient(Kim))
            using (var lee = new ExampleSiteClient(Lee))
            {
                string forKim = kim.Get("/");
                string forLee = lee.Get("/");
                Assert.Equal(HttpStatusCode.OK, kim.Status);
                Assert.Equal(HttpStatusCode.OK, lee.Status);
                // The portal heading in lee's page shows the portal rendered, so the
                // DoesNotContain checks below cannot pass on an error page.
                Assert.Contains("BlogWiki 포털", forLee);
                Assert.Contains("site-admin-area", forKim);
                // The admin area links to the admin page by its site-relative path.
                Assert.Contains("href=\"" + AdminPage + "\"", forKim);
                Assert.DoesNotContain("site-admin-area", forLee);
                Assert.DoesNotContain(AdminPage, forLee);
            }
        }

        /// <summary>
        /// Posts the admin page's form with the target given as "web|" plus the absolute web URL,
        /// the feature id, and the chosen button's field set to its own text, as a browser sends a
        /// clicked submit button, since FormFields leaves buttons out. FieldName finds each field
        /// by the end of its id, so control nesting prefixes do not matter. The OK check stops the
        /// test at a failed postback.
        /// </summary>
        static void ChangeFeature(ExampleSiteClient admin, string webPath, string button)
        {
            admin.PostBack(new Dictionary<string, string>
            {
                { admin.FieldName("_Target"), "web|" + ExampleSiteClient.BaseUrl + webPath },
                { admin.FieldName("_Feature"), BlogCksId },
                { admin.FieldName("_" + button), button },
            });
            Assert.Equal(HttpStatusCode.OK, admin.Status);
        }

        class Row { public string MasterUrl; public string Features; }

        /// <summary>A web's row in the admin page's table of webs.</summary>
        static Row WebRow(string html, string webPath)
        {
            // The pattern spells out the row's cells in order (url, template, master,
            // custommaster, features) with no whitespace between tags; group 1 is the master cell
            // and group 2 the features cell, both HTML-decoded.
            Match m = Regex.Match(html, "<tr class=\"web\"><td class=\"url\">" + Regex.Escape(webPath) + "</td><td class=\"template\">[^<]*</td>"
                + "<td class=\"master\">([^<]*)</td><td class=\"custommaster\">[^<]*</td><td class=\"features\">([^<]*)</td>");
            Assert.True(m.Success, "no row for " + webPath + " on the admin page");
            return new Row { MasterUrl = WebUtility.HtmlDecode(m.Groups[1].Value), Features = WebUtility.HtmlDecode(m.Groups[2].Value) };
        }
    }
}
