/*
 * A form button, shown only while one specific feature is active on the current web, that toggles
 * an entry for the current list item in XML kept in the web's property bag under _BestWiki. Each
 * click loads that XML and looks for a content element with the item's ID and list ID. If one is
 * found it is removed; if not, one is added with the page name, both IDs and the creation date.
 * The XML is then written back. Stored XML that cannot be parsed is replaced by an empty Contents
 * document.
 */
using System;
using System.Linq;
using System.Xml;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace BlogWiki.Poc.WebControls
{
    public class BestWiki : FormButton
    {
        /// <summary>
        /// Property bag key. Its value is a Contents root holding one content element per item that
        /// is toggled on.
        /// </summary>
        public const string BestWikiKey = "_BestWiki";

        #region ID
        public const string BestWikiID = "3EE8F35C-8F0F-456a-BDFE-504220A79A54";
        #endregion
        /// <summary>
        /// Initial value of the property, also written back when the stored value fails to parse.
        /// </summary>
        private const string EmptyXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Contents/>";

        public BestWiki()
        {
            this.Text = "Best Wiki";
            this.ImageUrl = "/_layouts/images/exportspread.gif";
            this.Visible = isVisible();

            this.Click += new EventHandler(BestWiki_Click);
        }
        
        #region Method


        /// <summary>
        /// Returns true only when the feature with BestWikiID is activated on the current web. The
        /// indexer gives null when it is not, and any exception also hides the button.
        /// </summary>
        private bool isVisible()
        {
            try
            {
                Guid _ID = new Guid(BestWikiID);
                SPFeature feature = SPContext.Current.Web.Features[_ID];

                if (feature == null) //이 기능이 하나의 Feature를 갖는다.
                {
                    return false; 
                }
            }
            catch
            {
                return false; 
            }
            return true;
        }

        public void BestWiki_Click(object sender, EventArgs e)
        {
            using (SPSite spSite = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb spWeb = spSite.OpenWeb(SPContext.Current.Web.ID)) //Web 컨텍스트개체 활용.
                {
                    //현재 저장된 XML 정보 가져오기.
                    string CurrentXML = EmptyXML;

                    // The first click on a web creates the property with the empty document and
                    // saves it, so the write at the end updates an existing key.
                    if (!spWeb.Properties.ContainsKey(BestWikiKey))
                    {
                        spWeb.AllowUnsafeUpdates = true;
                        spWeb.Properties.Add(BestWikiKey, EmptyXML);
                        spWeb.Properties.Update();
                    }
                    else
                    {
                        CurrentXML = spWeb.Properties[BestWikiKey].ToString();
                    }

                    //현재 클릭한 항목의 Item이 가진 아이디를 구함
                    string tID = this.ListItem.ID.ToString();
                    string LID = this.ListId.ToString();
                    // Entries are matched by item ID and list ID together, so items with the same
                    // ID in different lists stay separate.
                    string nodeXpath = string.Format("/Contents/content[@id='{0}' and @Listid ='{1}']", tID, LID);

                    XmlDocument xdoc = new XmlDocument();
                    try
                    {
                        xdoc.LoadXml(CurrentXML);
                    }
                    catch
                    {
                        // With xdoc null the toggle is skipped and the empty document is written
                        // back in place of the unreadable value.
                        xdoc = null;
                        CurrentXML = EmptyXML;
                    }

                    if (xdoc != null)
                    {
                        XmlNode node = xdoc.SelectSingleNode(nodeXpath);

                        if (node != null) //이전에 기록된 XML을 가진 경우 . Delete
                        {
                            xdoc.DocumentElement.RemoveChild(node);
                        }
                        else //기록이 없을 경우에 대해서 Add
                        {
                            XmlNode xn = xdoc.CreateElement("content");

                            // The file name field is parsed as a multi-column value and its last
                            // part is kept. Every .aspx is then removed, so a last part of
                            // Home.aspx gives the title Home.
                            SPFieldMultiColumnValue oSPFieldMultiColumnValue = new SPFieldMultiColumnValue(this.ListItem[SPBuiltInFieldId.FileLeafRef].ToString());
                            string SCPageName = oSPFieldMultiColumnValue[oSPFieldMultiColumnValue.Count - 1].Replace(".aspx", "");

                            XmlAttribute Title = xdoc.CreateAttribute("title");
                            Title.Value = SPEncode.HtmlEncode(SCPageName);
                            XmlAttribute id = xdoc.CreateAttribute("id");
                            id.Value = tID;
                            XmlAttribute listid = xdoc.CreateAttribute("Listid");
                            listid.Value = LID;
                            XmlAttribute tdate = xdoc.CreateAttribute("Date");
                            // The created date is stored as a long date string that depends on the
                            // current culture.
                            tdate.Value = ((DateTime)this.ListItem[SPBuiltInFieldId.Created]).ToLongDateString();
                            xn.Attributes.Append(Title);
                            xn.Attributes.Append(id);
                            xn.Attributes.Append(listid);
                            xn.Attributes.Append(tdate);

                            xdoc.DocumentElement.AppendChild(xn);
                        }
                        CurrentXML = xdoc.OuterXml;
                    }

                    // Runs whether the item was added, removed or the XML was reset.
                    spWeb.AllowUnsafeUpdates = true;
                    spWeb.Properties[BestWikiKey] = CurrentXML;
                    spWeb.Properties.Update();
                    spWeb.AllowUnsafeUpdates = false;
                }
            }
        }
        #endregion
    }
}
