/*
 * Renders a photo-gallery strip from a picture library in the current web. It reads up to ten
 * items, newest ID first, and turns each into an ImagesItem with a title, a display-form link, an
 * image URL, a created date, an author and a file name. PhotoListHTML groups the items into blocks
 * of ColNum thumbnails, each an absolutely positioned div. GetHTML places those blocks in a
 * fixed-size container between left and right arrow images whose click handlers call scrolling
 * functions. RenderControl writes that markup directly, and OnPreRender registers the script
 * include before rendering.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Runtime.InteropServices;

namespace  BlogWiki.Poc.WebParts
{
    [Guid("44952e77-8624-423a-99ee-ad820081dce3")]
    public class MySitePhoto : Microsoft.SharePoint.WebPartPages.WebPart
    {
        #region 속성
        /// <summary>
        /// Number of thumbnails per block, 3 by default. A value of zero makes the modulo in
        /// PhotoListHTML throw DivideByZeroException as soon as there is one image.
        /// </summary>
        private int photoCnt = 3;

        public int ColNum
        {
            get { return photoCnt; }
            set { photoCnt = value; }
        }
        /// <summary>
        /// Recomputed on every read. The loop keeps overwriting the result, so it returns the ID of
        /// the last picture library in the web, or an empty string when there is none.
        /// </summary>
        public string ListID
        {
            get
            {
                SPWeb web = SPContext.Current.Web;
                string list_id = string.Empty;

                foreach (SPList list in web.Lists)
                {
                    if (list is SPPictureLibrary)
                    {
                        list_id = list.ID.ToString();
                    }
                }
                return list_id;
            }
        }

        #endregion

        #region 메서드 및 이벤트
        private List<ImagesItem> GetimagesList()
        {
            string listId = ListID;
            if (listId == string.Empty) return new List<ImagesItem>(); // no picture library: an empty gallery
            SPList list = SPContext.Current.Web.Lists[new Guid(listId)];
            SPQuery query = new SPQuery();
            // At most ten items, ordered by descending ID so the newest come first; the recursive
            // scope also picks up items inside folders.
            query.RowLimit = 10;
            query.RecurrenceOrderBy = true;
            query.Query = "<OrderBy><FieldRef Name=\"ID\" Ascending=\"FALSE\" /></OrderBy>";
            query.ViewAttributes = "Scope=\"Recursive\"";

            SPListItemCollection items = list.GetItems(query);
            List<ImagesItem> ItemsList = new List<ImagesItem>();
            foreach (SPListItem item in items)
            {
                // The author field text is parsed as a user value; the user's name is shown when
                // it resolves, otherwise the lookup text.
                string author = item[SPBuiltInFieldId.Author] as string;
                SPFieldUserValue user = new SPFieldUserValue(SPContext.Current.Web, author);

                ItemsList.Add(
                    new ImagesItem
                    (
                    item.Title,
                   item.ParentList.ParentWeb.Url + "/" + item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + item.ID,
                    FirstImages(item),
                      Convert.ToDateTime(item[SPBuiltInFieldId.Created].ToString()).ToString("MM-dd"),
                      user.User != null ? user.User.Name : user.LookupValue,
                       item.Name
                    )
                );
            }

            return ItemsList;
        }
        /// <summary>
        /// Returns the item's own URL under the current web when the library's default view
        /// contains a field whose static name is NameOrTitle; otherwise it returns the placeholder
        /// image path.
        /// </summary>
        public string FirstImages(SPListItem item)
        {
            SPList list = SPContext.Current.Web.Lists[new Guid(ListID)];
            SPView view = list.DefaultView;
            string urlfilename = "/_layouts/images/mno/noImages_img.jpg";
            foreach (string fieldName in view.ViewFields)
            {
                SPField viewField = list.Fields.GetFieldByInternalName(fieldName);
                if (viewField.StaticName == "NameOrTitle")
                {
                    string source = item[viewField.StaticName].ToString();
                    urlfilename = SPContext.Current.Web.Url + "/" + item.Url;
                    break;
                }
            }
            return urlfilename;
        }

        protected override void OnPreRender(EventArgs e)
        {
            ClientScriptManager cl = this.Page.ClientScript;
            // Registering the include during pre-render puts the script on the page so the
            // gallery's onclick handlers have something to call.
            cl.RegisterClientScriptInclude(this.Page.GetType(), "", "/_layouts/1033/Scroller.js");
        }

        /// <summary>
        /// Overriding RenderControl sends GetHTML's markup straight to the writer, bypassing the
        /// normal render pipeline.
        /// </summary>
        public override void RenderControl(HtmlTextWriter writer)
        {
            writer.Write(GetHTML());
        }


        public string GetHTML()
        {
            StringBuilder sb = new StringBuilder(1024);

            string[] PHEObjects = PhotoListHTML();
            sb.AppendLine();
            sb.AppendLine("<!-- 포토 겔러리 (이미지 롤업 웹 파트) Start-->");
            sb.AppendLine("<table width=\"100%\" cellSpacing=\"0\" cellPadding=\"0\" border=\"0\">");
            sb.AppendLine("    <tr>");
            sb.AppendLine("        <td width=\"334\" height=\"23\" class=\"mysite_btbg2\" colspan=\"3\">포토 갤러리</td>");
            sb.AppendLine("    </tr>");
            sb.AppendLine("    <tr bgcolor=\"#F3F3F3\">");
            sb.AppendLine("        <td width=\"27\" height=\"120\" valign=\"middle\"><div align=\"center\"><img onclick=\"DirectLeftgallery('3');\" style=\"cursor:pointer\" border=\"0\" src=\"/_layouts/images/wiki_image/mysite_pic_bt_left.gif\" width=\"12\" alt=\"이전\"></div></td>");
            sb.AppendLine("        <td width=\"408\" vAlign=\"top\" align=\"center\">");
            sb.AppendLine("        <div style=\"left: 0px; overflow : hidden; width : 408px; position: relative; top: 0px; height: 130px\" align=\"center\">");
            // When there is exactly one block, it is written twice, so the scrolling container
            // then holds two copies of it.
            for (int i = 0; i < PHEObjects.Length; i++)
            {
                sb.AppendLine(PHEObjects[i].ToString());
                if (PHEObjects.Length == 1)
                    sb.AppendLine(PHEObjects[i].ToString());
            }
            sb.AppendLine("        </div>");
            sb.AppendLine("        </td>");
            sb.AppendLine("        <td width=\"19\" valign=\"middle\"><img style=\"cursor:pointer\" onclick=\"DirectRightgallery('3');\" border=\"0\" src=\"/_layouts/images/wiki_image/mysite_pic_bt_right.gif\" width=\"12\" alt=\"다음\" /></td>");
            sb.AppendLine("    </tr>");
            sb.AppendLine("</table>");
            // The initial scroll call is emitted only when there is at least one block.
            if(PHEObjects.Length > 0)
                sb.AppendLine("<script language=\"javascript\">DirectLeftgallery(3);</script>");
            sb.AppendLine("<!-- 포토 겔러리 (이미지 롤업 웹 파트) End -->");

            return sb.ToString();
        }



        private string[] PhotoListHTML()
        {
            List<ImagesItem> Images = GetimagesList();

            List<string> SBList = new List<string>();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Images.Count; i++)
            {
                // A new block opens every ColNum items: with ColNum 3 and 7 images, blocks start
                // at indexes 0, 3 and 6.
                if (i == 0 || i % ColNum == 0)
                {
                    sb.AppendLine();
                    // Every block is written with the same id and is absolutely positioned at the
                    // container's top-left corner.
                    sb.AppendLine(" <div id=DropHitgallery3 style=\"Z-INDEX: 1; LEFT: 0px; VISIBILITY: visible; WIDTH: 408px; POSITION: absolute; TOP: 0px; HEIGHT: 120\">");
                    sb.AppendLine("    <table width=\"408\" height=\"120\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" >");
                    sb.AppendLine("        <tr>");
                }
                sb.AppendLine("        <td width=\"125\" align=\"center\" >");
                sb.AppendLine("            <table border=\"0\" cellpadding=\"0\" cellspacing=\"0\">");
                sb.AppendLine("                <tr>");
                sb.AppendLine("                    <td height=\"94\" ><table width=\"125\" class=\"MNO_galleryBG\" align=\"center\">");
                sb.AppendLine("                        <tr>");
                sb.AppendFormat("                          <td valign=\"top\" align=\"center\" width=\"125\" height=\"81\" class=\"MNO_gallerypadding\"><a href=\"{0}\"><img src=\"{1}\" width=\"120\" height=\"80\" border=\"0\" /></a></td>", Images[i].ItemUrl, Images[i].ImageURL).AppendLine();
                sb.AppendLine("                       </tr>");
                sb.AppendLine("                    </table></td>");
                sb.AppendLine("                </tr>");
                sb.AppendLine("                <tr>");
                sb.AppendLine("                    <td height=\"0\"></td>");
                sb.AppendLine("                </tr>");
                sb.AppendLine("                <tr>");
                if (!string.IsNullOrEmpty(Images[i].Title))
                {
                    // Titles longer than 11 characters are cut to 10 characters plus "..". An
                    // 11-character title is shown whole.
                    sb.AppendFormat("                  <td class=\"MNO_text\"><nobr><div align=\"center\"><a href=\"{0}\"><span>{1}</span></a></div><nobr></td>", Images[i].ItemUrl, HttpUtility.HtmlEncode(Images[i].Title.Length > 11 ? Images[i].Title.Remove(10) + ".." : Images[i].Title)).AppendLine();
                }
                else
                {
                    // Without a title, the second-to-last dot-separated part of the file name is
                    // used: "photo.jpg" gives "photo" and "a.b.jpg" gives "b". A name with no dot
                    // makes the index -1 and throws.
                    string[] FileItems = Images[i].Fname.Split('.');
                    string title = FileItems[FileItems.Length - 2].ToString();

                    sb.AppendFormat("                  <td class=\"MNO_text\"><nobr><div align=\"center\"><a href=\"{0}\"><span>{1}</span></a></div><nobr></td>", Images[i].ItemUrl, HttpUtility.HtmlEncode(title.Length > 11 ? title.Remove(10) + ".." : title)).AppendLine();

                }
                sb.AppendLine("                </tr>");
                sb.AppendLine("            </table>");
                sb.AppendLine("        </td>");
                // A block closes after its last column or after the last image. With 7 images and
                // ColNum 3, blocks close after indexes 2, 5 and 6.
                if (i % ColNum == (ColNum - 1) || (i + 1) == Images.Count)
                {
                    sb.AppendLine("        </tr>");
                    sb.AppendLine("    </table>");
                    sb.AppendLine("</div>");

                    // Each finished block becomes one array entry, and a fresh builder starts the
                    // next block.
                    SBList.Add(sb.ToString());
                    sb = new StringBuilder();
                }
            }

            return SBList.ToArray();
        }

        #endregion
    }
}
