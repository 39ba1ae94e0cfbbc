/*
 * Shows up to three pictures taken from wiki pages named in an XML list stored on the current web,
 * each picture linking to the page it came from. CreateChildControls calls Retrive3Pictures to
 * fill aryPictureInfo, then builds the whole table markup into sbHtmlContent. Render only writes
 * that string after the base output, so CreateChildControls must have run first. Retrive3Pictures
 * reads the XML under elevated privileges and collects img src values from each listed page's wiki
 * HTML in list order. It then tops the list up with a placeholder image until there are three
 * entries.
 */
namespace BlogWiki.Poc.WebParts
{
    using System;
    using System.Text;
    using System.Web.UI;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebPartPages;

    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using Microsoft.SharePoint;
    using System.Xml;
    using BlogWiki.Poc.Common;

    public class WikiTodayPictures : WebPart
    {
        /// <summary>
        /// Pairs the page a picture came from (LinkUrl) with the picture's own URL (ImageUrl).
        /// </summary>
        private class PictureInfo
        {
            #region Private Member Variables

            private string _sUrl = string.Empty;
            private string _sImageUrl = string.Empty;
            #endregion Private Member Variables


            #region Constructors
            public PictureInfo()
            {
            }

            public PictureInfo(string sUrl, string sImageUrl)
            {
                LinkUrl = sUrl;
                ImageUrl = sImageUrl;
            }
            #endregion Constructors


            #region Public Properties
            public string LinkUrl
            {
                get { return _sUrl; }
                set { _sUrl = value; }
            }

            public string ImageUrl
            {
                get { return _sImageUrl; }
                set { _sImageUrl = value; }
            }
            #endregion Public Properties

        }


        /// <summary>
        /// Key in the web's property bag whose value is the XML list of wiki pages to take pictures
        /// from.
        /// </summary>
        public const string BestWikiKey = "_BestWiki";

        /// <summary>
        /// Filled by Retrive3Pictures and read by CreateChildControls.
        /// </summary>
        private List<PictureInfo> aryPictureInfo = new List<PictureInfo>(); 

        /// <summary>
        /// Null until CreateChildControls runs; Render calls ToString on it.
        /// </summary>
        StringBuilder sbHtmlContent = null;


        #region Event Handler

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            sbHtmlContent = new StringBuilder();

            // Pictures are collected before any markup is built, so the loop below sees the
            // already padded list.
            Retrive3Pictures();

            sbHtmlContent.AppendLine(@"<TABLE height=""132"" cellSpacing=""0"" cellPadding=""0"" width=""95%"" border=""0"">");
            sbHtmlContent.AppendLine(@"<TR><TD height=""9""><IMG height=""29"" src=""/_layouts/images/wiki_image/wiki_title_pic.gif"" width=""376"" /></TD></TR>");
            sbHtmlContent.AppendLine(@"<TR><TD height=""10"">&nbsp;</TD></TR>");
            sbHtmlContent.AppendLine(@"<TR>");
            sbHtmlContent.AppendLine(@"  <TD align=""left"" height=""10"">");
            sbHtmlContent.AppendLine(@"      <TABLE cellSpacing=""0"" cellPadding=""0"" width=""340px"" border=""0"">");
            sbHtmlContent.AppendLine(@"      <TR><!-- 이미지 크기 108 x 77 -->");

            // Each entry adds an image cell linking to LinkUrl, then a spacer cell; both URLs are
            // HTML-encoded with SPEncode.
            foreach (PictureInfo pi  in aryPictureInfo)
            {
                sbHtmlContent.AppendLine(@"          <TD vAlign=""middle"" width=""110px"" height=""90"">");
                sbHtmlContent.AppendLine(@"              <TABLE cellSpacing=""0"" cellPadding=""0"" align=""center"" border=""0"">");
                sbHtmlContent.AppendLine(@"              <TR>");
                sbHtmlContent.AppendLine(@"                  <TD class=""border01"">");
                sbHtmlContent.Append(@"                      <a href=""");
                sbHtmlContent.Append(SPEncode.HtmlEncode(pi.LinkUrl));
                sbHtmlContent.AppendLine(@""" >");
                sbHtmlContent.Append(@"                          <IMG height=""77"" src=""");
                sbHtmlContent.Append(SPEncode.HtmlEncode(pi.ImageUrl));
                sbHtmlContent.AppendLine(@""" id=""PictureViewImg01"" width=""108"" />");
                sbHtmlContent.AppendLine(@"                      </a>");
                sbHtmlContent.AppendLine(@"                  </TD>");
                sbHtmlContent.AppendLine(@"              </TR>");
                sbHtmlContent.AppendLine(@"              </TABLE>");
                sbHtmlContent.AppendLine(@"              <TD vAlign=""middle"" height=""90"">");
                sbHtmlContent.AppendLine(@"                  &nbsp;&nbsp;&nbsp;");
                sbHtmlContent.AppendLine(@"              </TD>");
            }
            // A trailing spacer cell follows the picture cells before the row closes.
            sbHtmlContent.AppendLine(@"          <TD vAlign=""middle"" width=""110px"" height=""90"">");
            sbHtmlContent.AppendLine(@"              &nbsp;");
            sbHtmlContent.AppendLine(@"          </TD>");
            sbHtmlContent.AppendLine(@"      </TR>");
            sbHtmlContent.AppendLine(@"      </TABLE>");
            sbHtmlContent.AppendLine(@"  </TD>");
            sbHtmlContent.AppendLine(@"  <TD vAlign=""top"" align=""center"">&nbsp;</TD>");
            sbHtmlContent.AppendLine(@"</TR>");
            sbHtmlContent.AppendLine(@"</TABLE>");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Base output comes first, then the prebuilt HTML.
            base.Render(writer);
            writer.Write(sbHtmlContent.ToString());
        }

        #endregion Event Handler


        #region Local Function
        public void Retrive3Pictures()
        {
                #region 베스트 위키 목록 조회             
                // The IDs are read from SPContext before elevation, and the site and web are
                // reopened by ID inside the delegate, so those objects carry the elevated identity
                // rather than the current user's.
                Guid siteId = SPContext.Current.Site.ID;
                Guid webId = SPContext.Current.Web.ID;

                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPSite site = new SPSite(siteId))
                    {
                        using (SPWeb web = site.OpenWeb(webId))
                        {
                            XmlDocument wikiContent = null;
                            // Expected to hold XML made of /Contents/content elements with Listid
                            // and id attributes.
                            string oldWikiContent = web.Properties[WikiTodayPictures.BestWikiKey];

                            if (!String.IsNullOrEmpty(oldWikiContent))
                            {
                                try
                                {
                                    wikiContent = new XmlDocument();
                                    // With XmlResolver set to null, LoadXml does not fetch
                                    // external DTDs or entities.
                                    wikiContent.XmlResolver = null;
                                    wikiContent.LoadXml(oldWikiContent);
                                }
                                catch
                                {
                                    // Malformed XML is treated like a missing property: the list
                                    // yields no pictures, and only placeholders are shown.
                                    wikiContent = null;
                                }
                            }
                            else
                                wikiContent = null;

                            if (wikiContent != null)
                            {
                                // Captures each img tag's src value, quoted or not, into group 1;
                                // e.g. <img class=x src="/a/b.png"> gives /a/b.png.
                                Regex regImgUrlPattern = new Regex(@"<img[^>]+?src\s*=\s*(?:""(?<1>[^""]*)""|(?<1>\S+))", RegexOptions.IgnoreCase);

                                XmlNodeList xnList = wikiContent.SelectNodes("/Contents/content");
                                Guid listId = Guid.Empty;
                                string sItemID = string.Empty;
                                SPList pageList = null;
                                SPListItem li = null;

                                foreach (XmlNode xn in xnList)
                                {
                                    try
                                    {
                                        // A missing attribute, a malformed GUID, an unknown list
                                        // or a failed item lookup lands in the catch and skips
                                        // only this entry.
                                        listId = new Guid(xn.Attributes["Listid"].Value);
                                        sItemID = xn.Attributes["id"].Value;

                                        pageList = web.Lists[listId];
                                        li = SPSCommon.GetItemById(pageList, sItemID);
                                    }
                                    catch
                                    {
                                        pageList = null;
                                        li = null;
                                    }

                                    if (pageList != null && li != null)
                                    {
                                        // An empty wiki field gives no pictures.
                                        string sContent = Convert.ToString(li[SPBuiltInFieldId.WikiField]);

                                        // FileRef is the page's server-relative URL, used as the
                                        // link for every picture found on that page.
                                        string sFileURL = li[SPBuiltInFieldId.FileRef].ToString();

                                        MatchCollection matches = regImgUrlPattern.Matches(sContent);
                                        if (matches.Count > 0)
                                        {
                                            // One page can supply all three pictures, because
                                            // pages are read in XML order and every img on a page
                                            // is taken.
                                            foreach (Match oMatch in matches)
                                            {
                                                // src values in stored HTML are entity-encoded, so
                                                // they are decoded here and then encoded again when
                                                // written out.
                                                string sUrl = SPEncode.HtmlDecode(oMatch.Groups[1].Value);
                                                aryPictureInfo.Add(new PictureInfo(sFileURL, sUrl));
                                                // Once three pictures are held, return leaves only
                                                // the elevated delegate, so the padding loop below
                                                // still runs.
                                                if (aryPictureInfo.Count > 2)
                                                    return;
                                            }
                                        }
                                    }
                                }

                            } 
                        }
                    }
                });
                #endregion

                    // Tops the list up to three with placeholder entries linking to #; e.g. one
                    // picture found gives two NO_PIC.GIF entries.
                    while (aryPictureInfo.Count < 3)
                    {
                        aryPictureInfo.Add(new PictureInfo("#", "/_layouts/Images/NO_PIC.GIF"));
                    }

            }
        #endregion
    }
}
