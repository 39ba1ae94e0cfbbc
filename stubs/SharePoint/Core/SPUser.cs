// Stand-in for SharePoint Server: users of a site collection and the permission rule (site admin: all, others: read).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        Open = 0x10000,
        ViewPages = 0x20000,
        ManagePermissions = 0x2000000,
        ManageWeb = 0x40000000,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    /// <summary>A user of a site collection. IsSiteAdmin is kept on the handle until Update().</summary>
    public partial class SPUser
    {
        internal readonly UserData Data;
        private bool isSiteAdmin;

        internal SPUser(UserData data, SiteData site)
        {
            Data = data;
            lock (Store.Sync) isSiteAdmin = data.IsSiteAdmin;
        }

        public int ID
        {
            get { return Data.Id; }
        }

        /// <summary>E.g. "BLOGWIKI\kim".</summary>
        public string LoginName
        {
            get { return Data.LoginName; }
        }

        /// <summary>The display name.</summary>
        public string Name
        {
            get { return Data.Name; }
        }

        public string Email
        {
            get { return Data.Email; }
        }

        public bool IsSiteAdmin
        {
            get { return isSiteAdmin; }
            set { isSiteAdmin = value; }
        }

        public void Update()
        {
            lock (Store.Sync) Data.IsSiteAdmin = isSiteAdmin;
        }

        private const SPBasePermissions Read = SPBasePermissions.ViewListItems | SPBasePermissions.ViewPages | SPBasePermissions.Open;

        /// <summary>A site admin has every permission, anyone else read only.</summary>
        internal static bool Allows(UserData user, SPBasePermissions permissions)
        {
            bool admin;
            lock (Store.Sync) admin = user != null && user.IsSiteAdmin;
            // Permission checks here look only at IsSiteAdmin and a fixed read mask. SharePoint
            // decides from the user's role assignments and group memberships on the object.
            return admin || (permissions & ~Read) == 0;
        }
    }

    /// <summary>The users of a site collection, or of one web (enumerates a snapshot).</summary>
    public partial class SPUserCollection : IEnumerable<SPUser>
    {
        private readonly SiteData site;
        private readonly WebData web;

        internal SPUserCollection(SiteData site, WebData web)
        {
            this.site = site;
            this.web = web;
        }

        private List<UserData> Snapshot()
        {
            lock (Store.Sync)
                return web == null ? new List<UserData>(site.Users) : site.Users.FindAll(u => web.UserIds.Contains(u.Id));
        }

        public int Count
        {
            get { return Snapshot().Count; }
        }

        public SPUser this[string loginName]
        {
            get
            {
                UserData user = Snapshot().Find(u => u.LoginName.Equals(loginName, StringComparison.OrdinalIgnoreCase));
                if (user == null) throw new SPException("User cannot be found.");
                return new SPUser(user, site);
            }
        }

        internal SPUser GetByID(int id)
        {
            UserData user = Snapshot().Find(u => u.Id == id);
            if (user == null) throw new SPException("User cannot be found.");
            return new SPUser(user, site);
        }

        /// <summary>Adds the user to the site collection (and to this web's users for web.Users).</summary>
        public void Add(string loginName, string email, string name, string notes)
        {
            lock (Store.Sync)
            {
                UserData user = site.EnsureUser(loginName, email, name);
                user.Name = name;
                user.Email = email;
                user.Notes = notes;
                if (web != null && !web.UserIds.Contains(user.Id)) web.UserIds.Add(user.Id);
            }
        }

        public IEnumerator<SPUser> GetEnumerator()
        {
            return Snapshot().ConvertAll(u => new SPUser(u, site)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
