/*
 * Defines a multi-column SharePoint field that is marked required as soon as it is constructed. It
 * renders through WikiCategoryControl, bound by internal name, and treats empty stored text as no
 * value. On save, it rejects a missing or empty value while Required stays true.
 */
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace BlogWiki.Poc.FieldTypes
{
    public class WikiCategoryField : SPFieldMultiColumn
    {
        public WikiCategoryField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            Required = true;
        }
        public WikiCategoryField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            Required = true;
        }
        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                BaseFieldControl fieldControl = new WikiCategoryControl();
                // Binding by InternalName lets the control load and save this column's value.
                fieldControl.FieldName = this.InternalName;
                return fieldControl;
            }
        }
        public override object GetFieldValue(string value)
        {
            // Both null and "" come back as null, so an empty column reads as unset.
            if (string.IsNullOrEmpty(value))
                return null;
            return value;
        }
        public override string GetValidatedString(object value)
        {
            // For example, null or "" with Required true throws the localized MissingRequiredField
            // message.
            if ((this.Required) && (value == null || string.IsNullOrEmpty(value.ToString())))
            {
                throw new SPFieldValidationException(SPResource.GetString("MissingRequiredField"));
            }
            if (value == null) return string.Empty;
            return value.ToString();
        }
    }
}
