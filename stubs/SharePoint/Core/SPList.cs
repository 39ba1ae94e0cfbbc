// Stand-in for SharePoint Server: lists and libraries of a web, their views and forms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101,
        PictureLibrary = 109,
        WebPageLibrary = 119,
        Posts = 301,
        Comments = 302
    }

    /// <summary>
    /// This stub has only Approved, Denied and Pending, while SharePoint's SPModerationStatusType
    /// also has Draft and Scheduled.
    /// </summary>
    public enum SPModerationStatusType
    {
        Approved = 0,
        Denied = 1,
        Pending = 2
    }

    public enum PAGETYPE
    {
        PAGE_DISPLAYFORM = 4,
        PAGE_EDITFORM = 6,
        PAGE_NEWFORM = 8
    }

    /// <summary>A stored list (one object per list, shared by every web handle).</summary>
    public partial class SPList
    {
        internal readonly WebData Web;
        internal readonly List<ItemData> Store_ = new List<ItemData>();
        internal int NextId = 1;

        internal SPList(WebData web, string title, string description, SPListTemplateType template)
        {
            Web = web;
            ID = Guid.NewGuid();
            Title = title;
            Description = description;
            BaseTemplate = template;
            Fields = new SPFieldCollection(this);
            RootFolder = new SPFolder(web, (web.Path + "/" + WebRelativeRoot), WebRelativeRoot);
            Forms = new SPFormCollection(IsLibrary ? WebRelativeRoot + "/Forms" : WebRelativeRoot);
            DefaultView = new SPView();
            Fields.AddBuiltIn(template);
            foreach (string name in template == SPListTemplateType.PictureLibrary ? new[] { "NameOrTitle", "Title", "Modified" }
                     : IsLibrary ? new[] { "FileLeafRef", "Modified", "Editor" } : new[] { "Title", "Modified", "Author" })
                DefaultView.ViewFields.Add(name);
        }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        public string Description { get; private set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public SPFormCollection Forms { get; private set; }
        public SPView DefaultView { get; private set; }

        internal bool IsLibrary
        {
            get
            {
                return BaseTemplate == SPListTemplateType.DocumentLibrary || BaseTemplate == SPListTemplateType.PictureLibrary
                    || BaseTemplate == SPListTemplateType.WebPageLibrary;
            }
        }

        /// <summary>"Wiki Pages" for a library, "Lists/Posts" for a list.</summary>
        internal string WebRelativeRoot
        {
            get { return IsLibrary ? Title : "Lists/" + Title; }
        }

        /// <summary>
        /// Each call gives a new handle with its own copies of Title and Properties, so a change
        /// made through one ParentWeb is not seen through the next. In SharePoint, ParentWeb
        /// returns the web the list was got from.
        /// </summary>
        public SPWeb ParentWeb
        {
            get { return new SPWeb(Web, null); }
        }

        public int ItemCount
        {
            get { lock (Microsoft.SharePoint.Store.Sync) return Store_.Count; }
        }

        /// <summary>All items by ID; Items.Add() makes a new one (stored by its Update()).</summary>
        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, Snapshot().ConvertAll(d => new SPListItem(this, d))); }
        }

        internal List<ItemData> Snapshot()
        {
            lock (Microsoft.SharePoint.Store.Sync) return new List<ItemData>(Store_);
        }

        public SPListItem GetItemById(int id)
        {
            ItemData data = Snapshot().Find(d => d.Id == id);
            if (data == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return new SPListItem(this, data);
        }

        /// <summary>The items the query's CAML (Where, OrderBy) picks, at most RowLimit.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            // ViewFields, ViewAttributes and RecurrenceOrderBy are ignored here, so every field
            // stays readable on the returned items. SharePoint loads only the listed fields when
            // ViewFields is set.
            List<Caml.Row> rows = Snapshot().ConvertAll(d => new Caml.Row(this, d));
            rows = Caml.Apply(rows, query.Query, query.RowLimit);
            return new SPListItemCollection(this, rows.ConvertAll(r => new SPListItem(this, r.Item)));
        }
    }

    public partial class SPPictureLibrary : SPList
    {
        internal SPPictureLibrary(WebData web, string title, string description)
            : base(web, title, description, SPListTemplateType.PictureLibrary)
        {
        }
    }

    /// <summary>The lists of a web (enumerates a snapshot).</summary>
    public partial class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        private List<SPList> Snapshot()
        {
            lock (Store.Sync) return new List<SPList>(web.Data.Lists);
        }

        public int Count
        {
            get { return Snapshot().Count; }
        }

        public SPList this[Guid uniqueID]
        {
            get
            {
                SPList list = Snapshot().Find(l => l.ID == uniqueID);
                if (list == null) throw new SPException("List does not exist. The page you selected contains a list that does not exist.");
                return list;
            }
        }

        public SPList this[string strListName]
        {
            get
            {
                SPList list = Snapshot().Find(l => l.Title.Equals(strListName, StringComparison.OrdinalIgnoreCase));
                if (list == null) throw new ArgumentException("Value does not fall within the expected range.", "strListName");
                return list;
            }
        }

        /// <summary>Creates a list with the built-in fields of its template; returns its id.</summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            lock (Store.Sync)
            {
                WebData data = web.Data;
                if (data.Lists.Exists(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
                SPList list = templateType == SPListTemplateType.PictureLibrary
                    ? new SPPictureLibrary(data, title, description)
                    : new SPList(data, title, description, templateType);
                data.Lists.Add(list);
                return list.ID;
            }
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public partial class SPView
    {
        internal SPView()
        {
            ViewFields = new StringCollection();
        }

        /// <summary>Internal names of the view's fields.</summary>
        public StringCollection ViewFields { get; private set; }
    }

    public partial class SPForm
    {
        internal SPForm(string url)
        {
            Url = url;
        }

        /// <summary>Web-relative, e.g. "Lists/Posts/DispForm.aspx".</summary>
        public string Url { get; private set; }
    }

    public partial class SPFormCollection
    {
        private readonly string folder;

        internal SPFormCollection(string folder)
        {
            this.folder = folder;
        }

        public SPForm this[PAGETYPE type]
        {
            get
            {
                switch (type)
                {
                    case PAGETYPE.PAGE_DISPLAYFORM: return new SPForm(folder + "/DispForm.aspx");
                    case PAGETYPE.PAGE_EDITFORM: return new SPForm(folder + "/EditForm.aspx");
                    case PAGETYPE.PAGE_NEWFORM: return new SPForm(folder + "/NewForm.aspx");
                    default: throw new ArgumentException("No form of type " + type + ".");
                }
            }
        }
    }
}
