// Stand-in for SharePoint Server: folders and the files in them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public partial class SPFolder
    {
        private readonly string webRelativeUrl;
        private readonly List<SPFile> files = new List<SPFile>();

        internal SPFolder(WebData web, string serverRelativeUrl, string webRelativeUrl)
        {
            ServerRelativeUrl = serverRelativeUrl;
            this.webRelativeUrl = webRelativeUrl;
        }

        /// <summary>E.g. "/WikiPortal/Wiki Pages", or the web's own URL for its root folder.</summary>
        public string ServerRelativeUrl { get; private set; }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(this); }
        }

        internal List<SPFile> FileList
        {
            get { return files; }
        }

        internal string WebRelativeUrl(string name)
        {
            return webRelativeUrl.Length == 0 ? name : webRelativeUrl + "/" + name;
        }

        internal string ServerRelativeFileUrl(string name)
        {
            return ServerRelativeUrl.TrimEnd('/') + "/" + name;
        }
    }

    /// <summary>The files of a folder (enumerates a snapshot).</summary>
    public partial class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPFolder folder;

        internal SPFileCollection(SPFolder folder)
        {
            this.folder = folder;
        }

        private List<SPFile> Snapshot()
        {
            lock (Store.Sync) return new List<SPFile>(folder.FileList);
        }

        public int Count
        {
            get { return Snapshot().Count; }
        }

        /// <summary>The file with this name (or folder-relative URL); ArgumentException when there is none.</summary>
        public SPFile this[string urlOfFile]
        {
            get
            {
                SPFile file = Snapshot().Find(f => f.Name.Equals(urlOfFile, StringComparison.OrdinalIgnoreCase) || f.Url.Equals(urlOfFile, StringComparison.OrdinalIgnoreCase));
                if (file == null) throw new ArgumentException("The file " + urlOfFile + " does not exist.");
                return file;
            }
        }

        /// <summary>Adds a file to the folder; its content is not kept, since nothing reads it back.</summary>
        public SPFile Add(string urlOfFile, byte[] file)
        {
            lock (Store.Sync)
            {
                string url = folder.WebRelativeUrl(urlOfFile.TrimStart('/'));
                if (folder.FileList.Exists(f => f.Url.Equals(url, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException("A file with the name " + url + " already exists.");
                SPFile added = new SPFile(url, folder.ServerRelativeFileUrl(urlOfFile.TrimStart('/')));
                folder.FileList.Add(added);
                return added;
            }
        }

        public IEnumerator<SPFile> GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A stored file (one object per file).</summary>
    public partial class SPFile
    {
        internal SPFile(string url, string serverRelativeUrl)
        {
            Url = url;
            ServerRelativeUrl = serverRelativeUrl;
            TimeLastModified = DateTime.UtcNow;
        }

        /// <summary>Web-relative, e.g. "default.aspx".</summary>
        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public DateTime TimeLastModified { get; private set; }

        public string Name
        {
            get { return Url.Substring(Url.LastIndexOf('/') + 1); }
        }

        /// <summary>Saves the file's changes (its web parts are kept with it): marks it modified now.</summary>
        public void Update()
        {
            lock (Store.Sync) TimeLastModified = DateTime.UtcNow;
        }
    }
}
