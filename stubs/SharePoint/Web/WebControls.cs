// Stand-in for SharePoint Server: the Microsoft.SharePoint.WebControls types the project uses
// (field controls, the form toolbar button, the stylesheet link).
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode
    {
        Invalid = 0,
        Display = 1,
        Edit = 2,
        New = 3
    }

    /// <summary>
    /// A control that shows or edits one field of the list item of the current form
    /// (SPContext.Current.ListItem, from the List and ID query parameters); as such, a text field.
    /// </summary>
    public class BaseFieldControl : Control, INamingContainer
    {
        private SPControlMode? controlMode;
        private object value;
        private TextBox textBox;

        public string FieldName { get; set; }

        /// <summary>
        /// As set by the form; unset, Display on a page with a list item, else Invalid.
        /// </summary>
        public SPControlMode ControlMode
        {
            get
            {
                if (controlMode.HasValue) return controlMode.Value;
                return ListItem != null ? SPControlMode.Display : SPControlMode.Invalid;
            }
            set { controlMode = value; }
        }

        public SPListItem ListItem
        {
            get { return SPContext.Current == null ? null : SPContext.Current.ListItem; }
        }

        public Guid ListId
        {
            get { return SPContext.Current == null ? Guid.Empty : SPContext.Current.ListId; }
        }

        public SPField Field
        {
            get
            {
                if (string.IsNullOrEmpty(FieldName) || SPContext.Current == null || SPContext.Current.List == null) return null;
                return SPContext.Current.List.Fields[FieldName];
            }
        }

        /// <summary>The current list item's value of FieldName.</summary>
        public object ItemFieldValue
        {
            get { return ListItem == null || string.IsNullOrEmpty(FieldName) ? null : ListItem[FieldName]; }
        }

        /// <summary>What the control holds: the text of its box in Edit and New mode.</summary>
        public virtual object Value
        {
            get
            {
                EnsureChildControls();
                return textBox != null ? textBox.Text : value;
            }
            set
            {
                EnsureChildControls();
                if (textBox != null) textBox.Text = value == null ? string.Empty : value.ToString();
                else this.value = value;
            }
        }

        /// <summary>A text box for the value in Edit and New mode (derived controls make their own).</summary>
        protected override void CreateChildControls()
        {
            if (ControlMode == SPControlMode.Edit || ControlMode == SPControlMode.New)
            {
                textBox = new TextBox();
                textBox.ID = "TextField";
                Controls.Add(textBox);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A form opened (not posted back) in Edit or New mode starts from the item's value.
            if (Page != null && !Page.IsPostBack && (ControlMode == SPControlMode.Edit || ControlMode == SPControlMode.New))
                Value = ItemFieldValue;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (ControlMode == SPControlMode.Display)
            {
                object v = ItemFieldValue;
                writer.Write(SPHttpUtility.HtmlEncode(v == null ? string.Empty : v.ToString()));
                return;
            }
            base.Render(writer);
        }
    }

    /// <summary>
    /// A button of a list form's toolbar: a link that posts the form back and raises Click on the
    /// server, for the form's item.
    /// </summary>
    public class FormButton : WebControl, IPostBackEventHandler
    {
        public string Text { get; set; }
        public string ImageUrl { get; set; }

        public event EventHandler Click;

        public SPListItem ListItem
        {
            get { return SPContext.Current == null ? null : SPContext.Current.ListItem; }
        }

        public Guid ListId
        {
            get { return SPContext.Current == null ? Guid.Empty : SPContext.Current.ListId; }
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.A; }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Href, Page.ClientScript.GetPostBackClientHyperlink(this, string.Empty));
            base.AddAttributesToRender(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(ImageUrl))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Src, ImageUrl);
                writer.AddAttribute(HtmlTextWriterAttribute.Alt, Text ?? string.Empty);
                writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.Write("&nbsp;");
            }
            writer.WriteEncodedText(Text ?? string.Empty);
        }

        protected virtual void OnClick(EventArgs e)
        {
            EventHandler handler = Click;
            if (handler != null) handler(this, e);
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            OnClick(EventArgs.Empty);
        }
    }

    /// <summary>Links a stylesheet into the page head.</summary>
    public class CssLink : Control
    {
        public string DefaultUrl { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            if (string.IsNullOrEmpty(DefaultUrl)) return;
            writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"");
            writer.WriteEncodedText(DefaultUrl);
            writer.Write("\"/>");
        }
    }
}
