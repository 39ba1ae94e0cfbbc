// Stand-in for SharePoint Server: the stored data of the in-memory farm (site collections, webs, users, items).
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>The farm's one lock and the path rules shared by the handles.</summary>
    internal static class Store
    {
        internal static readonly object Sync = new object();

        /// <summary>True when path is prefix itself or lies below it ("" is the root and holds every path).</summary>
        internal static bool IsUnder(string path, string prefix)
        {
            return prefix.Length == 0 || path.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A server-relative path without its trailing slash: "/" becomes "", "/my/" becomes "/my".</summary>
        internal static string NormalizePath(string path)
        {
            path = (path ?? string.Empty).Trim();
            if (!path.StartsWith("/")) path = "/" + path;
            return path.TrimEnd('/');
        }
    }

    internal class SiteData
    {
        internal Guid Id = Guid.NewGuid();
        internal SPWebApplication WebApplication;
        internal string Path;
        internal WebData RootWeb;
        internal List<WebData> AllWebs = new List<WebData>();
        internal List<UserData> Users = new List<UserData>();
        internal int NextUserId = 1;
        internal Dictionary<Guid, SPFeatureDefinition> Features = new Dictionary<Guid, SPFeatureDefinition>();

        internal string Url { get { return WebApplication.BaseUrl + Path; } }

        internal UserData FindUser(string loginName)
        {
            return Users.Find(u => u.LoginName.Equals(loginName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The user with this login, added with the name and e-mail the farm knows for it when new.</summary>
        internal UserData EnsureUser(string loginName, string email, string name)
        {
            lock (Store.Sync)
            {
                UserData user = FindUser(loginName);
                if (user != null) return user;
                UserData known = null;
                foreach (SPWebApplication app in SPFarm.Local.WebApplicationList())
                    foreach (SiteData site in app.SiteList())
                        if (known == null) known = site.FindUser(loginName);
                user = new UserData
                {
                    Id = NextUserId++,
                    LoginName = loginName,
                    Name = name ?? (known != null ? known.Name : loginName),
                    Email = email ?? (known != null ? known.Email : string.Empty)
                };
                Users.Add(user);
                return user;
            }
        }

        /// <summary>The web whose path is the longest prefix of the given server-relative path.</summary>
        internal WebData FindWeb(string path)
        {
            lock (Store.Sync)
            {
                WebData best = null;
                foreach (WebData web in AllWebs)
                    if (Store.IsUnder(path, web.Path) && (best == null || web.Path.Length > best.Path.Length))
                        best = web;
                return best;
            }
        }
    }

    internal class WebData
    {
        internal Guid Id = Guid.NewGuid();
        internal SiteData Site;
        internal WebData Parent;
        internal string Path;
        internal string Title;
        internal string Description;
        internal string WebTemplate;
        internal uint Lcid;
        internal DateTime Created = DateTime.UtcNow;
        internal string MasterUrl;
        internal string CustomMasterUrl;
        internal Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal List<WebData> Webs = new List<WebData>();
        internal List<SPList> Lists = new List<SPList>();
        internal List<int> UserIds = new List<int>();
        internal Dictionary<Guid, SPFeatureDefinition> Features = new Dictionary<Guid, SPFeatureDefinition>();
        internal SPFolder RootFolder;

        internal string Url { get { return Site.WebApplication.BaseUrl + Path; } }
        internal string ServerRelativeUrl { get { return Path.Length == 0 ? "/" : Path; } }

        /// <summary>This web and every web below it, parents first.</summary>
        internal void CollectTree(List<WebData> into)
        {
            into.Add(this);
            foreach (WebData child in Webs) child.CollectTree(into);
        }
    }

    internal class UserData
    {
        internal int Id;
        internal string LoginName;
        internal string Name;
        internal string Email;
        internal string Notes;
        internal bool IsSiteAdmin;
    }

    internal class ItemData
    {
        internal int Id;
        internal Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
