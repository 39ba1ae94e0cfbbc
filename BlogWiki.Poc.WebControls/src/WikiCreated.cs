/*
 * Renders the wiki navigation image map with three links: a "what is wiki" page, a Q&A page and
 * the create-page form of the current web's "Wiki Pages" list. The first two URLs come from
 * ViewState-backed properties that fall back to "#". Render builds the third from the list's ID
 * and root folder.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls;

namespace BlogWiki.Poc.WebControls
{
    public class WikiCreated : WebControl
    {
        /// <summary>
        /// What_is_Wiki URL(RelativeUrl=/WikiPortal)
        /// </summary>
        public string WhatisWikiURL
        {
            // Returns "#" until a value is set, so the area links back to the current page.
            get { return this.ViewState["_WhatisWikiURL"] == null ? "#" : this.ViewState["_WhatisWikiURL"].ToString(); }
            set { this.ViewState["_WhatisWikiURL"] = value; }
        }

        /// <summary>
        /// Q&A URL(RelativeUrl=/WikiPortal/Q&A.aspx)
        /// </summary>
        public string WikiQandAURL
        {
            get { return this.ViewState["_WikiQandAURL"] == null ? "#" : this.ViewState["_WikiQandAURL"].ToString(); }
            set { this.ViewState["_WikiQandAURL"] = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string url = string.Empty;
            string listID = string.Empty;
            string rootFolderUrl = string.Empty;
            string linktxt = string.Empty;

            SPWeb wrk_web = SPContext.Current.Web;
            SPListCollection liscol = wrk_web.Lists;
            foreach (SPList li in liscol)
            {
                // The first list titled "Wiki Pages", in any letter case, is used; with no such
                // list linktxt stays empty and the third area gets an empty href.
                if (li.Title.Equals("Wiki Pages", StringComparison.CurrentCultureIgnoreCase))
                {
                    url = SPContext.Current.Web.Url + "/_layouts/WikiCreateWebPage.aspx";
                    listID = li.ID.ToString();
                    rootFolderUrl = SPEncode.UrlEncode(li.RootFolder.ServerRelativeUrl);
                    // Result shape: <web url>/_layouts/WikiCreateWebPage.aspx?List=<list
                    // GUID>&RootFolderUrl=<URL-encoded server-relative folder path>.
                    linktxt = url + "?List=" + listID + "&RootFolderUrl=" + rootFolderUrl;
                    break;
                }
            }
            writer.WriteLine("<img src=\"/_layouts/images/wiki_image/wiki_nav_crmenu.gif\" usemap=\"#wiki_menu\" border=\"0\">");
            writer.WriteLine("<map name=\"wiki_menu\">");
            // The map coordinates divide the image into three side-by-side regions 21 pixels high,
            // left to right: what is wiki, Q&A, create page.
            writer.WriteLine("  <area shape=\"rect\" coords=\"4,1,74,21\" href=\"{0}\">", WhatisWikiURL);
            writer.WriteLine("  <area shape=\"rect\" coords=\"78,1,147,21\" href=\"{0}\">", WikiQandAURL);
            writer.WriteLine("  <area shape=\"rect\" coords=\"150,1,258,21\" href=\"" + linktxt + "\">");
            writer.WriteLine("</map>");
        }
    }
}
