// Stand-in for SharePoint Server: SPQuery and SPSiteDataQuery, evaluating the CAML the project sends.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A query on one list: Query holds Where and OrderBy.</summary>
    public partial class SPQuery
    {
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public string ViewFields { get; set; }
        public string ViewAttributes { get; set; }
        public bool RecurrenceOrderBy { get; set; }
    }

    /// <summary>
    /// A query across lists: Lists (ServerTemplate), Webs (Scope="Recursive" for the web and all below it),
    /// Query (Where, OrderBy), ViewFields and RowLimit. Run by SPWeb.GetSiteData.
    /// </summary>
    public partial class SPSiteDataQuery
    {
        public string Lists { get; set; }
        public string Webs { get; set; }
        public string Query { get; set; }
        public string ViewFields { get; set; }
        public uint RowLimit { get; set; }

        /// <summary>
        /// Rows with ListId, WebId, ID and the view fields as strings: FileLeafRef, FileRef (without the leading
        /// slash) as "id;#value", users as "id;#Name", dates as "yyyy-MM-dd HH:mm:ss", "" where a list lacks the field.
        /// </summary>
        internal DataTable Run(WebData web)
        {
            List<WebData> webs = new List<WebData>();
            string scope = Webs == null ? null : (string)XElement.Parse(Webs).Attribute("Scope");
            lock (Store.Sync)
            {
                if (string.Equals(scope, "Recursive", StringComparison.OrdinalIgnoreCase)) web.CollectTree(webs);
                else if (string.Equals(scope, "SiteCollection", StringComparison.OrdinalIgnoreCase)) web.Site.RootWeb.CollectTree(webs);
                else webs.Add(web);
            }
            // Only the ServerTemplate attribute of Lists is read here. SharePoint also honours
            // BaseType and child List elements naming lists by ID, which this stub ignores.
            string template = Lists == null ? null : (string)XElement.Parse(Lists).Attribute("ServerTemplate");

            List<Caml.Row> rows = new List<Caml.Row>();
            foreach (WebData w in webs)
            {
                List<SPList> lists;
                lock (Store.Sync) lists = new List<SPList>(w.Lists);
                foreach (SPList list in lists)
                    if (template == null || ((int)list.BaseTemplate).ToString(CultureInfo.InvariantCulture) == template.Trim())
                        rows.AddRange(list.Snapshot().ConvertAll(d => new Caml.Row(list, d)));
            }
            rows = Caml.Apply(rows, Query, RowLimit);

            DataTable table = new DataTable();
            table.Columns.Add("ListId", typeof(string));
            table.Columns.Add("WebId", typeof(string));
            table.Columns.Add("ID", typeof(string));
            List<string> viewFields = Caml.FieldRefs(ViewFields).Where(f => !table.Columns.Contains(f)).ToList();
            foreach (string name in viewFields) table.Columns.Add(name, typeof(string));
            foreach (Caml.Row row in rows)
            {
                DataRow dr = table.NewRow();
                dr["ListId"] = row.List.ID.ToString("B").ToUpperInvariant();
                dr["WebId"] = row.List.Web.Id.ToString("B").ToUpperInvariant();
                dr["ID"] = row.Item.Id.ToString(CultureInfo.InvariantCulture);
                // A list without the field gets an empty string here. SharePoint leaves out lists
                // that lack a view field unless that FieldRef has Nullable="TRUE".
                foreach (string name in viewFields) dr[name] = SiteValue(row, name);
                table.Rows.Add(dr);
            }
            return table;
        }

        private static string SiteValue(Caml.Row row, string name)
        {
            SPField field = row.List.Fields.Find(name);
            object value = field == null ? null : SPListItem.Read(row.List, row.Item, field);
            if (value == null) return string.Empty;
            switch (field.InternalName)
            {
                case "FileLeafRef": return row.Item.Id + ";#" + value;
                case "FileRef": return row.Item.Id + ";#" + value.ToString().TrimStart('/');
            }
            if (value is DateTime) return ((DateTime)value).ToString(SPField.DateFormat, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Evaluates CAML: Where with Eq and And, OrderBy with Ascending, and a row limit.</summary>
    internal static class Caml
    {
        internal class Row
        {
            internal readonly SPList List;
            internal readonly ItemData Item;

            internal Row(SPList list, ItemData item)
            {
                List = list;
                Item = item;
            }

            /// <summary>The item's value of the field, null where it has none or the list lacks the field.</summary>
            internal object Value(string fieldName)
            {
                SPField field = List.Fields.Find(fieldName);
                return field == null ? null : SPListItem.Read(List, Item, field);
            }
        }

        internal static List<string> FieldRefs(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return new List<string>();
            return XElement.Parse("<ViewFields>" + xml + "</ViewFields>").Descendants("FieldRef")
                .Select(f => (string)f.Attribute("Name")).ToList();
        }

        internal static List<Row> Apply(List<Row> rows, string query, uint rowLimit)
        {
            XElement root = XElement.Parse("<Query>" + (query ?? string.Empty) + "</Query>");
            XElement where = root.Element("Where");
            IEnumerable<Row> result = rows;
            if (where != null)
            {
                XElement condition = where.Elements().Single();
                result = result.Where(r => Matches(condition, r));
            }
            XElement orderBy = root.Element("OrderBy");
            if (orderBy != null)
            {
                IOrderedEnumerable<Row> ordered = result.OrderBy(r => 0);
                foreach (XElement fieldRef in orderBy.Elements("FieldRef"))
                {
                    string name = (string)fieldRef.Attribute("Name");
                    bool descending = string.Equals((string)fieldRef.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    ordered = descending
                        ? ordered.ThenByDescending(r => r.Value(name), ValueComparer.Instance)
                        : ordered.ThenBy(r => r.Value(name), ValueComparer.Instance);
                }
                result = ordered;
            }
            if (rowLimit > 0) result = result.Take((int)rowLimit);
            return result.ToList();
        }

        private static bool Matches(XElement condition, Row row)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    return condition.Elements().All(c => Matches(c, row));
                case "Eq":
                    return Equal(condition, row);
                default:
                    // Any other CAML element, such as Or, Neq, Lt or Contains, throws here, while
                    // SharePoint evaluates them.
                    throw new NotSupportedException("The SharePoint stand-in does not evaluate CAML <" + condition.Name.LocalName + ">.");
            }
        }

        private static bool Equal(XElement eq, Row row)
        {
            string name = (string)eq.Element("FieldRef").Attribute("Name");
            XElement valueElement = eq.Element("Value");
            string type = (string)valueElement.Attribute("Type") ?? "Text";
            string expected = valueElement.Value;
            object actual = row.Value(name);
            if (actual == null) return false;
            switch (type)
            {
                case "User":
                    string user = actual.ToString();
                    int split = user.IndexOf(";#", StringComparison.Ordinal);
                    return string.Equals(split < 0 ? user : user.Substring(split + 2), expected, StringComparison.OrdinalIgnoreCase);
                case "DateTime":
                    DateTime date = actual is DateTime ? (DateTime)actual : DateTime.Parse(actual.ToString(), CultureInfo.InvariantCulture);
                    // Only the date part is compared and IncludeTimeValue is ignored, so times
                    // never matter here. SharePoint also compares the time when IncludeTimeValue
                    // is TRUE.
                    return date.Date == DateTime.Parse(expected, CultureInfo.InvariantCulture).Date;
                case "ModStat":
                    int status;
                    if (!int.TryParse(expected, out status))
                        status = (int)(SPModerationStatusType)Enum.Parse(typeof(SPModerationStatusType), expected, true);
                    return Convert.ToInt32(actual, CultureInfo.InvariantCulture) == status;
                default:
                    return string.Equals(Convert.ToString(actual, CultureInfo.InvariantCulture), expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Orders values of one field: no value first, then by the values' own order (strings ignoring case).</summary>
        private class ValueComparer : IComparer<object>
        {
            internal static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null) return (x == null ? 0 : 1) - (y == null ? 0 : 1);
                if (x.GetType() == y.GetType() && x is IComparable && !(x is string))
                    return ((IComparable)x).CompareTo(y);
                return string.Compare(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture), StringComparison.CurrentCultureIgnoreCase);
            }
        }
    }
}
