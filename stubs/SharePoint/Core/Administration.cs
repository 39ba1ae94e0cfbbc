// Stand-in for SharePoint Server: the farm, its web applications, site collection list and timer job definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The process-wide in-memory farm.</summary>
    public partial class SPFarm
    {
        private static readonly SPFarm local = new SPFarm();
        private readonly Dictionary<string, SPWebApplication> webApplications = new Dictionary<string, SPWebApplication>(StringComparer.OrdinalIgnoreCase);

        private SPFarm()
        {
            FeatureDefinitions = new SPFeatureDefinitionCollection();
        }

        public static SPFarm Local
        {
            get { return local; }
        }

        /// <summary>The features installed in the farm.</summary>
        public SPFeatureDefinitionCollection FeatureDefinitions { get; private set; }

        internal SPWebApplication FindWebApplication(Uri uri, bool create)
        {
            string key = uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
            lock (Store.Sync)
            {
                SPWebApplication app;
                if (!webApplications.TryGetValue(key, out app) && create)
                {
                    app = new SPWebApplication(key);
                    webApplications.Add(key, app);
                }
                return app;
            }
        }

        internal List<SPWebApplication> WebApplicationList()
        {
            lock (Store.Sync) return new List<SPWebApplication>(webApplications.Values);
        }

        internal SiteData FindSite(Guid id)
        {
            foreach (SPWebApplication app in WebApplicationList())
                foreach (SiteData site in app.SiteList())
                    if (site.Id == id) return site;
            return null;
        }
    }

    /// <summary>One web application: the site collections and timer jobs of one scheme://host:port.</summary>
    public partial class SPWebApplication
    {
        internal readonly string BaseUrl;
        internal readonly List<SiteData> Sites_ = new List<SiteData>();
        internal readonly List<SPJobDefinition> Jobs = new List<SPJobDefinition>();

        internal SPWebApplication(string baseUrl)
        {
            BaseUrl = baseUrl;
        }

        /// <summary>The web application serving this URL's scheme, host and port; created on first use.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            return SPFarm.Local.FindWebApplication(requestUri, true);
        }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(this); }
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return new SPJobDefinitionCollection(this); }
        }

        internal List<SiteData> SiteList()
        {
            lock (Store.Sync) return new List<SiteData>(Sites_);
        }

        /// <summary>The site collection whose path is the longest prefix of the server-relative path.</summary>
        internal SiteData FindSite(string path)
        {
            SiteData best = null;
            foreach (SiteData site in SiteList())
                if (Store.IsUnder(path, site.Path) && (best == null || site.Path.Length > best.Path.Length))
                    best = site;
            return best;
        }
    }

    /// <summary>The site collections of a web application (enumerates a snapshot).</summary>
    public partial class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly SPWebApplication app;

        internal SPSiteCollection(SPWebApplication app)
        {
            this.app = app;
        }

        public int Count
        {
            get { return app.SiteList().Count; }
        }

        /// <summary>
        /// Creates a site collection at a server-relative URL ("/", "/my", "/personal/kim") with its root web;
        /// the owner becomes a user of it and its site admin.
        /// </summary>
        public SPSite Add(string siteUrl, string title, string description, uint nLCID, string webTemplate, string ownerLogin, string ownerName, string ownerEmail)
        {
            string path = siteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(siteUrl).AbsolutePath : siteUrl;
            path = Store.NormalizePath(Uri.UnescapeDataString(path));
            SiteData site;
            lock (Store.Sync)
            {
                if (app.Sites_.Exists(s => s.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException("A site collection already exists at " + app.BaseUrl + path + ".");
                site = new SiteData { WebApplication = app, Path = path };
                site.RootWeb = SPWebCollection.CreateWeb(site, null, path, title, description, nLCID, webTemplate);
                app.Sites_.Add(site);
                UserData owner = site.EnsureUser(ownerLogin, ownerEmail, ownerName);
                owner.IsSiteAdmin = true;
                site.RootWeb.UserIds.Add(owner.Id);
            }
            return new SPSite(site, path);
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            List<SPSite> handles = new List<SPSite>();
            foreach (SiteData site in app.SiteList()) handles.Add(new SPSite(site, site.Path));
            return handles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum SPJobLockType
    {
        None = 0,
        ContentDatabase = 1,
        Job = 2
    }

    /// <summary>A farm service a job can run for.</summary>
    public class SPService
    {
    }

    /// <summary>A server of the farm a job can be bound to.</summary>
    public class SPServer
    {
    }

    /// <summary>When a timer job runs. Nothing in the stand-in schedules: the host runs jobs.</summary>
    public abstract class SPSchedule
    {
    }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }

        public override string ToString()
        {
            return string.Format("every {0} minutes between seconds {1} and {2}", Interval, BeginSecond, EndSecond);
        }
    }

    /// <summary>A timer job. Update() registers it with its web application, Delete() removes it.</summary>
    public abstract partial class SPJobDefinition
    {
        protected SPJobDefinition()
        {
            Id = Guid.NewGuid();
        }

        protected SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
            : this()
        {
            Name = name;
            Title = name;
        }

        protected SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : this(name, (SPService)null, server, lockType)
        {
            WebApplication = webApplication;
        }

        public Guid Id { get; private set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public SPSchedule Schedule { get; set; }
        public SPWebApplication WebApplication { get; private set; }

        public virtual void Execute(Guid targetInstanceId)
        {
            throw new NotImplementedException("Job " + Name + " defines no work.");
        }

        /// <summary>Registers the job in its web application's JobDefinitions (a second job of the same name is refused).</summary>
        public virtual void Update()
        {
            if (WebApplication == null)
                throw new NotSupportedException("The stand-in keeps only jobs of a web application.");
            lock (Store.Sync)
            {
                if (WebApplication.Jobs.Contains(this)) return;
                if (WebApplication.Jobs.Exists(j => j.Name == Name))
                    throw new SPException("A job definition named " + Name + " already exists in this web application.");
                WebApplication.Jobs.Add(this);
            }
        }

        /// <summary>Removes the job from its web application's JobDefinitions.</summary>
        public virtual void Delete()
        {
            if (WebApplication == null) return;
            lock (Store.Sync) WebApplication.Jobs.Remove(this);
        }
    }

    /// <summary>The jobs registered in a web application (enumerates a snapshot).</summary>
    public partial class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        private readonly SPWebApplication app;

        internal SPJobDefinitionCollection(SPWebApplication app)
        {
            this.app = app;
        }

        private List<SPJobDefinition> Snapshot()
        {
            lock (Store.Sync) return new List<SPJobDefinition>(app.Jobs);
        }

        public int Count
        {
            get { return Snapshot().Count; }
        }

        public IEnumerator<SPJobDefinition> GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
