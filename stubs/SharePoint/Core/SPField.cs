// Stand-in for SharePoint Server: fields of a list, their values, built-in field ids and messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Only some of SharePoint's field types are defined here, so names such as Currency or Guid
    /// are unknown to this enum, and parsing them in the constructor below gives Invalid where
    /// SharePoint would know the type.
    /// </summary>
    public enum SPFieldType
    {
        Invalid = 0,
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9,
        URL = 11,
        Computed = 12,
        MultiChoice = 15,
        File = 18,
        User = 20,
        ModStat = 23
    }

    public class SPException : Exception
    {
        public SPException(string message)
            : base(message)
        {
        }
    }

    public class SPFieldValidationException : SPException
    {
        public SPFieldValidationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The messages SharePoint shows, by resource key.</summary>
    public static class SPResource
    {
        private static readonly Dictionary<string, string> messages = new Dictionary<string, string>
        {
            { "MissingRequiredField", "You must specify a value for this required field." }
        };

        public static string GetString(string strName, params object[] values)
        {
            string message;
            if (!messages.TryGetValue(strName, out message))
                throw new ArgumentException("No SharePoint resource named " + strName + ".", "strName");
            return values == null || values.Length == 0 ? message : string.Format(message, values);
        }
    }

    /// <summary>Ids of the built-in fields.</summary>
    public static class SPBuiltInFieldId
    {
        public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
        public static readonly Guid Modified = new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f");
        public static readonly Guid Author = new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18");
        public static readonly Guid Editor = new Guid("d31655d1-1d5b-4511-95a1-7a09e9b75bf2");
        public static readonly Guid ContentType = new Guid("c042a256-787d-4a6f-8a8a-cf6ab767f12d");
        public static readonly Guid _ModerationStatus = new Guid("fdc3b2ed-5bf2-4835-a4bc-b885f3396a61");
        public static readonly Guid FileLeafRef = new Guid("8553196d-ec8d-4564-9861-3dbe931050c8");
        public static readonly Guid FileRef = new Guid("94f89715-e097-4e8b-ba79-ea02aa8b7adb");
        public static readonly Guid Last_x0020_Modified = new Guid("173f76c8-aebd-446a-9bc9-769a2bd2c18f");
        public static readonly Guid WikiField = new Guid("c33527b4-d920-4587-b791-45024d00068a");
    }

    /// <summary>A field of a list. Values are stored as the strings GetValidatedString gives and read back through GetFieldValue.</summary>
    public partial class SPField
    {
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>A field named fieldName (its internal, static and display name) for the collection's list.</summary>
        public SPField(SPFieldCollection fields, string fieldName)
            : this(fields, "Text", fieldName)
        {
            InternalName = fieldName;
            StaticName = fieldName;
        }

        /// <summary>A field of a type named typeName with a display name; its internal name is given when added.</summary>
        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            ParentFields = fields;
            SPFieldType type;
            Type = Enum.TryParse(typeName, out type) ? type : SPFieldType.Invalid;
            Title = displayName;
            Id = Guid.NewGuid();
        }

        internal SPFieldCollection ParentFields { get; private set; }
        public Guid Id { get; internal set; }
        public string InternalName { get; internal set; }
        public string StaticName { get; set; }
        public string Title { get; set; }
        public SPFieldType Type { get; internal set; }
        public bool Required { get; set; }

        /// <summary>The control list forms use for this field.</summary>
        public virtual BaseFieldControl FieldRenderingControl
        {
            // Every field gets a plain BaseFieldControl with only FieldName set. SharePoint's
            // field classes instead return a control suited to their type, such as a TextField for
            // a text field.
            get { return new BaseFieldControl { FieldName = InternalName }; }
        }

        /// <summary>The string stored for a value; a required field refuses an empty one.</summary>
        public virtual string GetValidatedString(object value)
        {
            if (value == null || (value is string && ((string)value).Length == 0))
            {
                if (Required) throw new SPFieldValidationException(SPResource.GetString("MissingRequiredField"));
                return string.Empty;
            }
            switch (Type)
            {
                case SPFieldType.DateTime:
                    DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                    if (date.Kind == DateTimeKind.Utc) date = date.ToLocalTime();
                    return date.ToString(DateFormat, CultureInfo.InvariantCulture);
                case SPFieldType.User:
                    SPUser user = value as SPUser;
                    return user != null ? user.ID + ";#" + user.Name : value.ToString();
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                case SPFieldType.ModStat:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case SPFieldType.Number:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case SPFieldType.Boolean:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "1" : "0";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The value object for a stored string (DateTime, int, double, bool or the string).</summary>
        public virtual object GetFieldValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            switch (Type)
            {
                case SPFieldType.DateTime:
                    return DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                case SPFieldType.ModStat:
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case SPFieldType.Number:
                    return double.Parse(value, CultureInfo.InvariantCulture);
                case SPFieldType.Boolean:
                    return value == "1";
                default:
                    return value;
            }
        }
    }

    /// <summary>A field whose value is several columns, stored as ";#a;#b;#".</summary>
    public partial class SPFieldMultiColumn : SPField
    {
        public SPFieldMultiColumn(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
        }

        public SPFieldMultiColumn(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }
    }

    public partial class SPFieldMultiChoice : SPField
    {
        public SPFieldMultiChoice(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            Type = SPFieldType.MultiChoice;
            Choices = new StringCollection();
        }

        public StringCollection Choices { get; private set; }
    }

    public partial class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            Type = SPFieldType.Note;
        }

        private static readonly Regex wikiLink = new Regex(@"\[\[([^\]\|]+)(?:\|([^\]]+))?\]\]");

        /// <summary>Turns [[Page]] (or [[Page|text]]) into a link to that page of the item's library.</summary>
        public string ProcessWikiLinks(string text, SPListItem item)
        {
            if (text == null) return null;
            string folder = item.ParentList.RootFolder.ServerRelativeUrl;
            return wikiLink.Replace(text, m =>
            {
                string page = m.Groups[1].Value.Trim();
                string label = m.Groups[2].Success ? m.Groups[2].Value : page;
                return "<a href=\"" + HttpUtility.HtmlAttributeEncode(folder + "/" + page + ".aspx") + "\">" + HttpUtility.HtmlEncode(label) + "</a>";
            });
        }
    }

    /// <summary>The fields of a list (enumerates a snapshot).</summary>
    public partial class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly SPList list;
        private readonly List<SPField> fields = new List<SPField>();

        internal SPFieldCollection(SPList list)
        {
            this.list = list;
        }

        private List<SPField> Snapshot()
        {
            lock (Store.Sync) return new List<SPField>(fields);
        }

        public int Count
        {
            get { return Snapshot().Count; }
        }

        /// <summary>By internal, static or display name; ArgumentException when the list has no such field.</summary>
        public SPField this[string strDisplayName]
        {
            get
            {
                List<SPField> all = Snapshot();
                // Here the name is matched against InternalName first, then StaticName, then
                // Title, all ignoring case. SharePoint's string indexer takes the display name,
                // and internal names are looked up through GetFieldByInternalName. So a name that
                // SharePoint would reject may resolve here, and where one field's internal name
                // equals another's title, the internal-name match wins.
                SPField field = all.Find(f => string.Equals(f.InternalName, strDisplayName, StringComparison.OrdinalIgnoreCase))
                    ?? all.Find(f => string.Equals(f.StaticName, strDisplayName, StringComparison.OrdinalIgnoreCase))
                    ?? all.Find(f => string.Equals(f.Title, strDisplayName, StringComparison.OrdinalIgnoreCase));
                if (field == null) throw new ArgumentException("Value does not fall within the expected range. (field " + strDisplayName + ")");
                return field;
            }
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = Snapshot().Find(f => f.Id == id);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range. (field " + id + ")");
                return field;
            }
        }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField field = Snapshot().Find(f => string.Equals(f.InternalName, strName, StringComparison.OrdinalIgnoreCase));
            if (field == null) throw new ArgumentException("Value does not fall within the expected range. (field " + strName + ")");
            return field;
        }

        internal SPField Find(string name)
        {
            try { return this[name]; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>Adds a field of a built-in type; returns its internal name.</summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            SPField field;
            if (type == SPFieldType.MultiChoice || type == SPFieldType.Choice) field = new SPFieldMultiChoice(this, null);
            else if (type == SPFieldType.Note) field = new SPFieldMultiLineText(this, null);
            else field = new SPField(this, type.ToString(), strDisplayName);
            field.InternalName = null;
            field.StaticName = null;
            field.Title = strDisplayName;
            field.Type = type;
            field.Required = bRequired;
            return Add(field);
        }

        /// <summary>Adds a field object (e.g. a custom field type); the same object is then found by name.</summary>
        public string Add(SPField field)
        {
            lock (Store.Sync)
            {
                if (field.InternalName == null) field.InternalName = UniqueName(EncodeName(field.Title));
                else if (fields.Exists(f => string.Equals(f.InternalName, field.InternalName, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException("A duplicate field name \"" + field.InternalName + "\" was found.");
                if (field.StaticName == null) field.StaticName = field.InternalName;
                if (field.Title == null) field.Title = field.InternalName;
                fields.Add(field);
                return field.InternalName;
            }
        }

        /// <summary>Adds a field from its schema: &lt;Field Type DisplayName Name StaticName Required&gt; with CHOICES for choice fields.</summary>
        public string AddFieldAsXml(string strSchemaXml)
        {
            XElement schema = XElement.Parse(strSchemaXml);
            SPFieldType type;
            if (!Enum.TryParse((string)schema.Attribute("Type"), out type)) type = SPFieldType.Text;
            string displayName = (string)schema.Attribute("DisplayName") ?? (string)schema.Attribute("Name");
            SPField field;
            if (type == SPFieldType.MultiChoice || type == SPFieldType.Choice)
            {
                SPFieldMultiChoice choice = new SPFieldMultiChoice(this, null);
                foreach (XElement c in schema.Descendants("CHOICE")) choice.Choices.Add(c.Value);
                field = choice;
            }
            else if (type == SPFieldType.Note) field = new SPFieldMultiLineText(this, null);
            else field = new SPField(this, type.ToString(), displayName);
            field.Type = type;
            field.Title = displayName;
            // The Name attribute becomes the internal name here as it stands. SharePoint's
            // AddFieldAsXml without option flags derives the internal name from DisplayName
            // instead. So code that depends on Name being kept can pass in this stub but get a
            // different internal name against SharePoint.
            field.InternalName = (string)schema.Attribute("Name");
            field.StaticName = (string)schema.Attribute("StaticName");
            field.Required = string.Equals((string)schema.Attribute("Required"), "TRUE", StringComparison.OrdinalIgnoreCase);
            return Add(field);
        }

        private string UniqueName(string name)
        {
            string unique = name;
            for (int i = 0; fields.Exists(f => string.Equals(f.InternalName, unique, StringComparison.OrdinalIgnoreCase)); i++)
                unique = name + i;
            return unique;
        }

        /// <summary>Internal name for a display name: characters other than ASCII letters and digits become _xHHHH_, at most 32 characters.</summary>
        private static string EncodeName(string displayName)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in displayName)
            {
                if ((c < 128 && char.IsLetterOrDigit(c)) || c == '_') sb.Append(c);
                else sb.AppendFormat("_x{0:x4}_", (int)c);
            }
            return sb.Length > 32 ? sb.ToString(0, 32) : sb.ToString();
        }

        internal static bool IsComputed(string internalName)
        {
            return internalName == "ID" || internalName == "FileRef" || internalName == "NameOrTitle" || internalName == "Last_x0020_Modified";
        }

        internal static string ContentTypeOf(SPListTemplateType template)
        {
            switch (template)
            {
                case SPListTemplateType.Posts: return "Post";
                case SPListTemplateType.Comments: return "Comment";
                case SPListTemplateType.WebPageLibrary: return "Wiki Page";
                case SPListTemplateType.PictureLibrary: return "Picture";
                case SPListTemplateType.DocumentLibrary: return "Document";
                default: return "Item";
            }
        }

        /// <summary>The fields every list of the template has.</summary>
        internal void AddBuiltIn(SPListTemplateType template)
        {
            BuiltIn("ID", "ID", SPFieldType.Counter, SPBuiltInFieldId.ID);
            BuiltIn("Title", "Title", SPFieldType.Text, SPBuiltInFieldId.Title);
            BuiltIn("Created", "Created", SPFieldType.DateTime, SPBuiltInFieldId.Created);
            BuiltIn("Modified", "Modified", SPFieldType.DateTime, SPBuiltInFieldId.Modified);
            BuiltIn("Last_x0020_Modified", "Last Modified", SPFieldType.DateTime, SPBuiltInFieldId.Last_x0020_Modified);
            BuiltIn("Author", "Created By", SPFieldType.User, SPBuiltInFieldId.Author);
            BuiltIn("Editor", "Modified By", SPFieldType.User, SPBuiltInFieldId.Editor);
            BuiltIn("ContentType", "Content Type", SPFieldType.Text, SPBuiltInFieldId.ContentType);
            BuiltIn("_ModerationStatus", "Approval Status", SPFieldType.ModStat, SPBuiltInFieldId._ModerationStatus);
            if (list.IsLibrary)
            {
                BuiltIn("FileLeafRef", "Name", SPFieldType.File, SPBuiltInFieldId.FileLeafRef);
                BuiltIn("FileRef", "URL Path", SPFieldType.Lookup, SPBuiltInFieldId.FileRef);
            }
            if (template == SPListTemplateType.PictureLibrary)
                BuiltIn("NameOrTitle", "Name or Title", SPFieldType.Computed, Guid.NewGuid());
            if (template == SPListTemplateType.WebPageLibrary)
                Add(new SPFieldMultiLineText(this, "WikiField") { Title = "Wiki Content", Id = SPBuiltInFieldId.WikiField });
            if (template == SPListTemplateType.Posts || template == SPListTemplateType.Comments)
                Add(new SPFieldMultiLineText(this, "Body"));
            if (template == SPListTemplateType.Posts)
            {
                BuiltIn("PostCategory", "Category", SPFieldType.Lookup, Guid.NewGuid());
                BuiltIn("Categories", "Categories", SPFieldType.Lookup, Guid.NewGuid());
                BuiltIn("PublishedDate", "Published", SPFieldType.DateTime, Guid.NewGuid());
            }
            if (template == SPListTemplateType.Comments)
                BuiltIn("PostTitle", "Post Title", SPFieldType.Lookup, Guid.NewGuid());
        }

        private void BuiltIn(string internalName, string displayName, SPFieldType type, Guid id)
        {
            Add(new SPField(this, internalName) { Title = displayName, Type = type, Id = id });
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A multi-column value: ";#a;#b;#" (or "12;#Page.aspx") split into its parts.</summary>
    public partial class SPFieldMultiColumnValue
    {
        private readonly List<string> parts = new List<string>();

        public SPFieldMultiColumnValue()
        {
        }

        public SPFieldMultiColumnValue(string fieldValue)
        {
            string value = fieldValue ?? string.Empty;
            if (value.StartsWith(";#")) value = value.Substring(2);
            if (value.EndsWith(";#")) value = value.Substring(0, value.Length - 2);
            if (value.Length > 0) parts.AddRange(value.Split(new[] { ";#" }, StringSplitOptions.None));
        }

        public int Count
        {
            get { return parts.Count; }
        }

        public string this[int index]
        {
            get { return parts[index]; }
            set { parts[index] = value; }
        }

        public void Add(string value)
        {
            parts.Add(value);
        }

        public override string ToString()
        {
            return ";#" + string.Join(";#", parts) + ";#";
        }
    }

    /// <summary>A user field value "id;#Name" of a web's site collection.</summary>
    public partial class SPFieldUserValue
    {
        private readonly SPWeb web;

        public SPFieldUserValue(SPWeb web, string fieldValue)
        {
            this.web = web;
            int split = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            LookupId = int.Parse(split < 0 ? fieldValue : fieldValue.Substring(0, split), CultureInfo.InvariantCulture);
            LookupValue = split < 0 ? null : fieldValue.Substring(split + 2);
        }

        public int LookupId { get; private set; }
        public string LookupValue { get; private set; }

        public SPUser User
        {
            get { return web.SiteUsers.GetByID(LookupId); }
        }

        public override string ToString()
        {
            return LookupId + ";#" + LookupValue;
        }
    }
}
