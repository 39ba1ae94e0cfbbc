/*
 * Provides a SharePoint field editor made of a hidden field, a 400-pixel text box and an image
 * button, added to the control tree in that order. In New and Edit modes it also registers two
 * client-side functions. OpenWikiCategory opens a popup page under the current site's URL and
 * passes the text box's client ID as ctrlid. window.setMyValue(v) writes a chosen value into both
 * the text box and the hidden field. The Value getter returns the trimmed text box content. The
 * setter ignores the value it is given and refills the box from ItemFieldValue.
 */
using System;
using System.Linq;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace BlogWiki.Poc.FieldTypes
{
    public class WikiCategoryControl : BaseFieldControl
    {
        private const string sCookieName = "WikiCategory";
        private const string sImageButtonUrl = "/_layouts/images/addressbook.gif";

        private TextBox txtTag;
        private HiddenField hiddenData;
        private ImageButton btnCategory;
        string sPopupPageUrl = "/_layouts/WikiCategory/wikicategory.aspx";

        public WikiCategoryControl()
        {
        }

        public override object Value
        {
            get
            {
                // Builds the child controls first if needed, because txtTag does not exist until
                // CreateChildControls has run.
                this.EnsureChildControls();
                return txtTag.Text.Trim();
            }
            set
            {
                this.EnsureChildControls();
                // A null stored value shows as an empty box rather than failing on ToString.
                txtTag.Text = ItemFieldValue == null ? string.Empty : ItemFieldValue.ToString();
            }
        }

        protected override void CreateChildControls()
        {
            hiddenData = new HiddenField();
            hiddenData.ID = "CategoryHiddenData";
            hiddenData.EnableViewState = true;
            this.Controls.Add(hiddenData);

            txtTag = new TextBox();
            btnCategory = new ImageButton();

            txtTag.Width = Unit.Pixel(400);
            this.Controls.Add(txtTag);

            btnCategory.ImageUrl = sImageButtonUrl;
            // Returning false from the script cancels the image button's postback, so a click only
            // opens the popup.
            btnCategory.OnClientClick = "return OpenWikiCategory();";
            this.Controls.Add(btnCategory);

            if (ControlMode == SPControlMode.Edit || ControlMode == SPControlMode.New)
            {
                StringBuilder js = new StringBuilder();
                js.AppendLine("window.setMyValue = function(v) ");
                js.AppendLine("{");
                // Uses the rendered ClientID rather than the server ID, so the script finds the
                // element after naming-container prefixes are added.
                js.AppendLine("    document.getElementById(\"" + txtTag.ClientID + "\").value = v;");
                js.AppendLine("    document.getElementById(\"" + hiddenData.ClientID + "\").value = v;");
                js.AppendLine("}");
                js.AppendLine();

                js.AppendLine("function OpenWikiCategory()");
                js.AppendLine("{ ");
                js.Append    ("    window.open(\"");
                js.Append    (SPContext.Current.Web.Url);
                js.Append    (sPopupPageUrl);
                js.Append    ("?ctrlid=");
                js.Append    (txtTag.ClientID);
                js.AppendLine("\", \"wiki\", \"height=330,width=600,status=yes,toolbar=no,menubar=no,location=no\");");
                js.AppendLine("    return false;");
                js.AppendLine("}");
                js.AppendLine();

                this.Page.ClientScript.RegisterHiddenField("CategoryHiddenValue", string.Empty);
                // The type and "key" pair is the registration key, so the page emits this block
                // once, even when the control is created more than once.
                this.Page.ClientScript.RegisterClientScriptBlock(GetType(), "key", js.ToString(), true);
            }
        }
    }
}
