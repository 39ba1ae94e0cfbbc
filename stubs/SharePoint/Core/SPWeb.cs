// Stand-in for SharePoint Server: SPWeb (a handle onto a stored web), its subweb collection and property bag.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A handle onto a stored web. Title, MasterUrl, CustomMasterUrl (saved by Update()), Properties
    /// (saved by Properties.Update()) and AllowUnsafeUpdates are this handle's copies; everything else is shared.
    /// </summary>
    public partial class SPWeb : IDisposable
    {
        private readonly WebData data;
        private readonly Guid missingId;
        private SPSite site;
        private string title, masterUrl, customMasterUrl;
        private bool titleSet, masterUrlSet, customMasterUrlSet;
        private SPPropertyBag properties;

        internal SPWeb(WebData data, SPSite site)
        {
            this.data = data;
            this.site = site;
            if (data != null)
            {
                lock (Store.Sync)
                {
                    title = data.Title;
                    masterUrl = data.MasterUrl;
                    customMasterUrl = data.CustomMasterUrl;
                }
            }
        }

        /// <summary>A handle for a web that does not exist (Exists is false).</summary>
        internal SPWeb(Guid missingId, SPSite site)
            : this((WebData)null, site)
        {
            this.missingId = missingId;
        }

        internal WebData Data
        {
            get
            {
                if (data == null) throw new FileNotFoundException("There is no web with the id " + missingId + ".");
                return data;
            }
        }

        public bool Exists
        {
            get { return data != null; }
        }

        public Guid ID
        {
            get { return data == null ? missingId : data.Id; }
        }

        public string Title
        {
            get { Touch(); return title; }
            set { Touch(); title = value; titleSet = true; }
        }

        /// <summary>Absolute URL without a trailing slash, e.g. "http://127.0.0.1:8080/WikiPortal".</summary>
        public string Url
        {
            get { return Data.Url; }
        }

        /// <summary>"/" for the root web of the root site collection, else e.g. "/WikiPortal".</summary>
        public string ServerRelativeUrl
        {
            get { return Data.ServerRelativeUrl; }
        }

        public string WebTemplate
        {
            get { return Data.WebTemplate; }
        }

        /// <summary>When the web was created, in UTC.</summary>
        public DateTime Created
        {
            get { return Data.Created; }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public string MasterUrl
        {
            get { Touch(); return masterUrl; }
            set { Touch(); masterUrl = value; masterUrlSet = true; }
        }

        public string CustomMasterUrl
        {
            get { Touch(); return customMasterUrl; }
            set { Touch(); customMasterUrl = value; customMasterUrlSet = true; }
        }

        public SPSite Site
        {
            get { return site ?? (site = new SPSite(Data.Site, Data.Path)); }
        }

        /// <summary>The webs directly below this one.</summary>
        public SPWebCollection Webs
        {
            get { return new SPWebCollection(Site, Data); }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(this); }
        }

        public SPPropertyBag Properties
        {
            get { return properties ?? (properties = new SPPropertyBag(Data.Properties)); }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(this, Data.Features, SPFeatureScope.Web); }
        }

        public SPFolder RootFolder
        {
            get { return Data.RootFolder; }
        }

        /// <summary>The users given access to this web (the site collection owner is in its root web's).</summary>
        public SPUserCollection Users
        {
            get { return new SPUserCollection(Data.Site, Data); }
        }

        /// <summary>Every user of the site collection.</summary>
        public SPUserCollection SiteUsers
        {
            get { return new SPUserCollection(Data.Site, null); }
        }

        /// <summary>Inside an HTTP request, the signed-in user as a user of this site collection; else null.</summary>
        public SPUser CurrentUser
        {
            get
            {
                HttpContext http = HttpContext.Current;
                string name = http == null || http.User == null || http.User.Identity == null ? null : http.User.Identity.Name;
                return string.IsNullOrEmpty(name) ? null : EnsureUser(name);
            }
        }

        public SPUser EnsureUser(string logonName)
        {
            return new SPUser(Data.Site.EnsureUser(logonName, null, null), Data.Site);
        }

        /// <summary>Whether the current user has the permissions here.</summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            SPUser user = CurrentUser;
            return user != null && SPUser.Allows(user.Data, permissionMask);
        }

        public bool DoesUserHavePermissions(string login, SPBasePermissions permissionMask)
        {
            UserData user;
            lock (Store.Sync) user = Data.Site.FindUser(login);
            return SPUser.Allows(user, permissionMask);
        }

        /// <summary>Saves this handle's Title, MasterUrl and CustomMasterUrl where they were set.</summary>
        public void Update()
        {
            lock (Store.Sync)
            {
                if (titleSet) Data.Title = title;
                if (masterUrlSet) Data.MasterUrl = masterUrl;
                if (customMasterUrlSet) Data.CustomMasterUrl = customMasterUrl;
            }
            titleSet = masterUrlSet = customMasterUrlSet = false;
        }

        /// <summary>Items of the lists the query picks in this web (and below), see SPSiteDataQuery.</summary>
        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            return query.Run(Data);
        }

        public void Dispose()
        {
            properties = null;
        }

        private void Touch()
        {
            if (data == null) throw new FileNotFoundException("There is no web with the id " + missingId + ".");
        }
    }

    /// <summary>The webs below a web, or all webs of a site collection (enumerates a snapshot of new handles).</summary>
    public partial class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly SPSite site;
        private readonly WebData parent;

        internal SPWebCollection(SPSite site, WebData parent)
        {
            this.site = site;
            this.parent = parent;
        }

        private List<WebData> Snapshot()
        {
            lock (Store.Sync) return new List<WebData>(parent != null ? parent.Webs : site.Data.AllWebs);
        }

        public int Count
        {
            get { return Snapshot().Count; }
        }

        /// <summary>The web with this id in the collection; a handle whose Exists is false when there is none.</summary>
        public SPWeb this[Guid id]
        {
            get
            {
                WebData web = Snapshot().Find(w => w.Id == id);
                return web == null ? new SPWeb(id, site) : new SPWeb(web, site);
            }
        }

        /// <summary>Creates a web below the collection's web (or the site collection's root), e.g. Webs.Add("WikiPortal", ...).</summary>
        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            string basePath = parent != null ? parent.Path : site.Data.Path;
            string path = basePath + Store.NormalizePath(strWebUrl);
            WebData web;
            lock (Store.Sync)
            {
                WebData under = site.Data.FindWeb(path);
                if (under.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                    throw new SPException("A web already exists at " + path + ".");
                web = CreateWeb(site.Data, under, path, strTitle, strDescription, nLCID, strWebTemplate);
            }
            return new SPWeb(web, site);
        }

        internal static WebData CreateWeb(SiteData site, WebData parent, string path, string title, string description, uint lcid, string template)
        {
            WebData web = new WebData
            {
                Site = site,
                Parent = parent,
                Path = path,
                Title = title,
                Description = description,
                Lcid = lcid,
                WebTemplate = template,
                MasterUrl = path + "/_catalogs/masterpage/default.master",
                CustomMasterUrl = path + "/_catalogs/masterpage/default.master"
            };
            web.RootFolder = new SPFolder(web, web.ServerRelativeUrl, string.Empty);
            site.AllWebs.Add(web);
            if (parent != null) parent.Webs.Add(web);
            return web;
        }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            return Snapshot().ConvertAll(w => new SPWeb(w, site)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A web's properties as read when the handle first asked for them; Update() writes the keys
    /// changed through this bag back to the web.
    /// </summary>
    public partial class SPPropertyBag : StringDictionary
    {
        private readonly Dictionary<string, string> stored;
        private readonly HashSet<string> changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal SPPropertyBag(Dictionary<string, string> stored)
        {
            this.stored = stored;
            lock (Store.Sync)
                foreach (KeyValuePair<string, string> pair in stored) base.Add(pair.Key, pair.Value);
        }

        public override string this[string key]
        {
            get { return base[key]; }
            set { base[key] = value; changed.Add(key); }
        }

        public override void Add(string key, string value)
        {
            base.Add(key, value);
            changed.Add(key);
        }

        public override void Remove(string key)
        {
            base.Remove(key);
            changed.Add(key);
        }

        public override void Clear()
        {
            foreach (string key in Keys) changed.Add(key);
            base.Clear();
        }

        public void Update()
        {
            lock (Store.Sync)
            {
                foreach (string key in changed)
                {
                    if (ContainsKey(key)) stored[key] = base[key];
                    else stored.Remove(key);
                }
            }
            changed.Clear();
        }
    }
}
