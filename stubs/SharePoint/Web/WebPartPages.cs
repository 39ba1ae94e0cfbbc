// Stand-in for SharePoint Server: SharePoint's WebPart base class and the limited web part manager
// that keeps a page's web parts by zone and order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// SharePoint's web part: Render calls RenderWebPart, whose default renders the contents, without
    /// the panel markup of the ASP.NET WebPart.
    /// </summary>
    public abstract class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        protected override void Render(HtmlTextWriter writer)
        {
            RenderWebPart(writer);
        }

        protected virtual void RenderWebPart(HtmlTextWriter output)
        {
            RenderContents(output);
        }
    }

    /// <summary>
    /// The web parts of one page (SPFile), from SPFile.GetLimitedWebPartManager. Each manager hands out
    /// its own instances of the stored parts. AddWebPart, MoveWebPart and DeleteWebPart change the stored
    /// page at once; SaveChanges stores a part's Title and ChromeType.
    /// </summary>
    public class SPLimitedWebPartManager : IDisposable
    {
        /// <summary>A stored part: its type, its saved properties, its place.</summary>
        internal class StoredPart
        {
            public Type Type;
            public string Title;
            public PartChromeType ChromeType;
            public string ZoneId;
        }

        /// <summary>The parts of one page, zone by zone in the order the zones were first used.</summary>
        internal class PageStore
        {
            public readonly List<KeyValuePair<string, List<StoredPart>>> Zones = new List<KeyValuePair<string, List<StoredPart>>>();

            public List<StoredPart> Zone(string zoneId)
            {
                foreach (var zone in Zones)
                    if (string.Equals(zone.Key, zoneId, StringComparison.OrdinalIgnoreCase)) return zone.Value;
                var parts = new List<StoredPart>();
                Zones.Add(new KeyValuePair<string, List<StoredPart>>(zoneId, parts));
                return parts;
            }
        }

        private readonly PageStore store;
        private readonly Dictionary<System.Web.UI.WebControls.WebParts.WebPart, StoredPart> instances =
            new Dictionary<System.Web.UI.WebControls.WebParts.WebPart, StoredPart>();
        private SPLimitedWebPartCollection webParts;

        internal SPLimitedWebPartManager(PageStore store)
        {
            this.store = store;
        }

        /// <summary>The page's parts, zone by zone, each zone in order; instances made on first use.</summary>
        public SPLimitedWebPartCollection WebParts
        {
            get
            {
                if (webParts == null)
                {
                    var list = new List<System.Web.UI.WebControls.WebParts.WebPart>();
                    lock (store)
                    {
                        foreach (var zone in store.Zones)
                            foreach (StoredPart stored in zone.Value)
                                list.Add(InstanceOf(stored));
                    }
                    webParts = new SPLimitedWebPartCollection(list);
                }
                return webParts;
            }
        }

        public void AddWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart, string zoneId, int zoneIndex)
        {
            if (webPart == null) throw new ArgumentNullException("webPart");
            if (string.IsNullOrEmpty(zoneId)) throw new ArgumentException("A zone ID is required.", "zoneId");
            if (zoneIndex < 0) throw new ArgumentOutOfRangeException("zoneIndex");
            lock (store)
            {
                if (instances.ContainsKey(webPart)) throw new ArgumentException("The web part is already on this page.", "webPart");
                var stored = new StoredPart { Type = webPart.GetType(), Title = webPart.Title, ChromeType = webPart.ChromeType };
                Insert(stored, zoneId, zoneIndex);
                instances[webPart] = stored;
            }
            webParts = null;
        }

        /// <summary>Puts the part before the part now at zoneIndex of the zone (at the end if there is none).</summary>
        public void MoveWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart, string zoneId, int zoneIndex)
        {
            if (string.IsNullOrEmpty(zoneId)) throw new ArgumentException("A zone ID is required.", "zoneId");
            if (zoneIndex < 0) throw new ArgumentOutOfRangeException("zoneIndex");
            lock (store)
            {
                StoredPart stored = Stored(webPart);
                store.Zone(stored.ZoneId).Remove(stored);
                Insert(stored, zoneId, zoneIndex);
            }
            webParts = null;
        }

        public void DeleteWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            lock (store)
            {
                StoredPart stored = Stored(webPart);
                store.Zone(stored.ZoneId).Remove(stored);
                instances.Remove(webPart);
            }
            webParts = null;
        }

        /// <summary>Stores the part's Title and ChromeType.</summary>
        public void SaveChanges(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            lock (store)
            {
                StoredPart stored = Stored(webPart);
                stored.Title = webPart.Title;
                stored.ChromeType = webPart.ChromeType;
            }
        }

        public string GetZoneID(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            lock (store)
            {
                return Stored(webPart).ZoneId;
            }
        }

        /// <summary>Lets go of this manager's part instances.</summary>
        public void Dispose()
        {
            instances.Clear();
            webParts = null;
        }

        private void Insert(StoredPart stored, string zoneId, int zoneIndex)
        {
            List<StoredPart> zone = store.Zone(zoneId);
            stored.ZoneId = zoneId;
            zone.Insert(Math.Min(zoneIndex, zone.Count), stored);
        }

        private StoredPart Stored(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            if (webPart == null) throw new ArgumentNullException("webPart");
            StoredPart stored;
            if (!instances.TryGetValue(webPart, out stored) || !store.Zones.Any(z => z.Value.Contains(stored)))
                throw new ArgumentException("The web part is not on this page.", "webPart");
            return stored;
        }

        private System.Web.UI.WebControls.WebParts.WebPart InstanceOf(StoredPart stored)
        {
            foreach (var pair in instances)
                if (pair.Value == stored) return pair.Key;
            var part = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(stored.Type);
            part.Title = stored.Title;
            part.ChromeType = stored.ChromeType;
            instances[part] = stored;
            return part;
        }
    }

    /// <summary>The web parts of a page as SPLimitedWebPartManager.WebParts gives them.</summary>
    public class SPLimitedWebPartCollection : IEnumerable<System.Web.UI.WebControls.WebParts.WebPart>
    {
        private readonly List<System.Web.UI.WebControls.WebParts.WebPart> parts;

        internal SPLimitedWebPartCollection(List<System.Web.UI.WebControls.WebParts.WebPart> parts)
        {
            this.parts = parts;
        }

        public int Count
        {
            get { return parts.Count; }
        }

        public System.Web.UI.WebControls.WebParts.WebPart this[int index]
        {
            get { return parts[index]; }
        }

        public IEnumerator<System.Web.UI.WebControls.WebParts.WebPart> GetEnumerator()
        {
            return parts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages.Communication
{
    /// <summary>A web part that provides a cell to connected parts.</summary>
    public interface ICellProvider
    {
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPFile
    {
        private SPLimitedWebPartManager.PageStore webPartStore;

        /// <summary>A manager of this page's shared web parts; the parts are kept with the file.</summary>
        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            lock (this)
            {
                if (webPartStore == null) webPartStore = new SPLimitedWebPartManager.PageStore();
            }
            return new SPLimitedWebPartManager(webPartStore);
        }
    }
}
