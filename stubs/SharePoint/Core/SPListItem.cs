// Stand-in for SharePoint Server: list items (handles onto stored items) and item collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A handle onto a stored item. Assigned values stay on the handle until Update(), which passes each
    /// through its field's GetValidatedString and stores the result.
    /// </summary>
    public partial class SPListItem
    {
        private readonly SPList list;
        private ItemData data;
        private readonly Dictionary<string, object> pending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SPListItem(SPList list, ItemData data)
        {
            this.list = list;
            this.data = data;
        }

        public SPList ParentList
        {
            get { return list; }
        }

        public SPFieldCollection Fields
        {
            get { return list.Fields; }
        }

        public int ID
        {
            get { return data == null ? 0 : data.Id; }
        }

        public string Title
        {
            get { return this["Title"] as string; }
        }

        /// <summary>The file name in a library, else the title.</summary>
        public string Name
        {
            get { return list.IsLibrary ? this["FileLeafRef"] as string : Title; }
        }

        /// <summary>Web-relative, e.g. "Wiki Pages/Home.aspx" or "Lists/Posts/3_.000".</summary>
        public string Url
        {
            get { return list.WebRelativeRoot + "/" + (list.IsLibrary ? this["FileLeafRef"] as string : ID + "_.000"); }
        }

        /// <summary>By internal, static or display name; ArgumentException for a field the list lacks, null for no value.</summary>
        public object this[string fieldName]
        {
            get { return GetValue(list.Fields[fieldName]); }
            set { SetValue(list.Fields[fieldName], value); }
        }

        public object this[Guid fieldId]
        {
            get { return GetValue(list.Fields[fieldId]); }
            set { SetValue(list.Fields[fieldId], value); }
        }

        private object GetValue(SPField field)
        {
            object value;
            if (pending.TryGetValue(field.InternalName, out value)) return value;
            return data == null ? null : Read(list, data, field);
        }

        private void SetValue(SPField field, object value)
        {
            if (SPFieldCollection.IsComputed(field.InternalName))
                throw new ArgumentException("The field " + field.InternalName + " is read-only.");
            pending[field.InternalName] = value;
        }

        /// <summary>The stored value of a field of an item, as its field gives it (null for no value).</summary>
        internal static object Read(SPList list, ItemData data, SPField field)
        {
            string stored;
            switch (field.InternalName)
            {
                case "ID": return data.Id;
                case "FileRef":
                    string leaf = Read(list, data, list.Fields.GetFieldByInternalName("FileLeafRef")) as string;
                    return leaf == null ? null : list.RootFolder.ServerRelativeUrl + "/" + leaf;
                case "NameOrTitle": return Read(list, data, list.Fields.GetFieldByInternalName("FileLeafRef"));
                case "Last_x0020_Modified": return Read(list, data, list.Fields.GetFieldByInternalName("Modified"));
            }
            lock (Store.Sync) data.Values.TryGetValue(field.InternalName, out stored);
            return string.IsNullOrEmpty(stored) ? null : field.GetFieldValue(stored);
        }

        /// <summary>Validates and stores the values assigned since the last Update (a new item gets its ID and defaults).</summary>
        public void Update()
        {
            Dictionary<string, string> validated = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> pair in pending)
                validated[pair.Key] = list.Fields.GetFieldByInternalName(pair.Key).GetValidatedString(pair.Value);

            SPUser user = list.ParentWeb.CurrentUser;
            string userValue = user == null ? null : user.ID + ";#" + user.Name;
            string now = DateTime.Now.ToString(SPField.DateFormat, CultureInfo.InvariantCulture);
            lock (Store.Sync)
            {
                bool isNew = data == null;
                ItemData target = data ?? new ItemData();
                foreach (KeyValuePair<string, string> pair in validated) target.Values[pair.Key] = pair.Value;
                if (isNew)
                {
                    target.Id = list.NextId++;
                    SetDefault(target, validated, "Created", now);
                    SetDefault(target, validated, "Author", userValue);
                    SetDefault(target, validated, "ContentType", SPFieldCollection.ContentTypeOf(list.BaseTemplate));
                    SetDefault(target, validated, "_ModerationStatus", "0");
                }
                SetDefault(target, validated, "Modified", now);
                if (userValue != null) SetDefault(target, validated, "Editor", userValue);
                if (isNew) list.Store_.Add(target);
                data = target;
            }
            pending.Clear();
        }

        private static void SetDefault(ItemData target, Dictionary<string, string> assigned, string field, string value)
        {
            if (!assigned.ContainsKey(field)) target.Values[field] = value;
        }
    }

    /// <summary>Items of a list or a query result (a snapshot).</summary>
    public partial class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, List<SPListItem> items)
        {
            this.list = list;
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public SPListItem this[int index]
        {
            get { return items[index]; }
        }

        /// <summary>A new item of the list, stored by its Update().</summary>
        public SPListItem Add()
        {
            return new SPListItem(list, null);
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
