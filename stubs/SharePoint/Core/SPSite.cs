// Stand-in for SharePoint Server: SPSite, a handle onto a stored site collection.
using System;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public partial class SPSite : IDisposable
    {
        internal readonly SiteData Data;
        private readonly string requestPath;
        private SPWeb rootWeb;

        /// <summary>The site collection holding the URL; OpenWeb() then opens the web the URL names.</summary>
        public SPSite(string requestUrl)
        {
            Uri uri = new Uri(requestUrl);
            requestPath = Store.NormalizePath(Uri.UnescapeDataString(uri.AbsolutePath));
            SPWebApplication app = SPFarm.Local.FindWebApplication(uri, false);
            Data = app == null ? null : app.FindSite(requestPath);
            if (Data == null)
                throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found.");
        }

        public SPSite(Guid id)
        {
            Data = SPFarm.Local.FindSite(id);
            if (Data == null)
                throw new FileNotFoundException("The site with the id " + id + " could not be found.");
            requestPath = Data.Path;
        }

        internal SPSite(SiteData data, string requestPath)
        {
            Data = data;
            this.requestPath = requestPath;
        }

        public Guid ID
        {
            get { return Data.Id; }
        }

        /// <summary>Absolute URL without a trailing slash, e.g. "http://127.0.0.1:8080/my".</summary>
        public string Url
        {
            get { return Data.Url; }
        }

        public string ServerRelativeUrl
        {
            get { return Data.Path.Length == 0 ? "/" : Data.Path; }
        }

        public SPWebApplication WebApplication
        {
            get { return Data.WebApplication; }
        }

        public SPWeb RootWeb
        {
            get { return rootWeb ?? (rootWeb = new SPWeb(Data.RootWeb, this)); }
        }

        /// <summary>Every web of the site collection.</summary>
        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(this, null); }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(this, Data.Features, SPFeatureScope.Site); }
        }

        /// <summary>The web the constructor's URL names: the one whose URL is its longest prefix.</summary>
        public SPWeb OpenWeb()
        {
            return new SPWeb(Data.FindWeb(requestPath), this);
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            WebData web;
            lock (Store.Sync) web = Data.AllWebs.Find(w => w.Id == gWebId);
            if (web == null)
                throw new FileNotFoundException("There is no web with the id " + gWebId + " in this site collection.");
            return new SPWeb(web, this);
        }

        /// <summary>
        /// In this stub Dispose only drops the cached RootWeb handle, unlike SharePoint, where
        /// disposing an SPSite also releases the unmanaged resources it holds.
        /// </summary>
        public void Dispose()
        {
            rootWeb = null;
        }
    }
}
