// Stand-in for SharePoint (not the real product): the site, its webs, lists, files and work items,
// kept in the farm folder (see Farm.cs).
using System;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Unlike SharePoint, the farm holds one site with one web. Every constructor and lookup by URL
    /// or ID is checked against that single site and web. Lists are folders of the farm folder, and
    /// their items are the files in them.
    /// </summary>
    public enum SPUrlZone { Default, Intranet, Internet, Custom, Extranet }

    public enum SPBasePermissions : ulong { ViewListItems = 1 }

    public class SPSite : IDisposable
    {
        /// <summary>Throws FileNotFoundException for a URL of no site.</summary>
        public SPSite(string requestUrl)
        {
            if (!Farm.IsOnSite(Farm.UrlOf(requestUrl))) throw new FileNotFoundException("No site at " + requestUrl);
        }

        public SPSite(Guid id) : this(id, SPUrlZone.Default) { }

        public SPSite(Guid id, SPUrlZone zone)
        {
            if (id != Farm.SiteId) throw new FileNotFoundException("No site of ID " + id);
            Zone = zone;
        }

        public Guid ID { get { return Farm.SiteId; } }
        public SPUrlZone Zone { get; private set; }
        public string Url { get { return Farm.SiteUrl; } }
        public SPWebApplication WebApplication { get { return new SPWebApplication(); } }

        public SPWeb OpenWeb() { return new SPWeb(this); }

        public SPWeb OpenWeb(Guid gWebId)
        {
            if (gWebId != Farm.WebId) throw new FileNotFoundException("No web of ID " + gWebId);
            return new SPWeb(this);
        }

        /// <summary>Queues a work item for the SPWorkItemJobDefinition of its type.</summary>
        public Guid AddWorkItem(Guid gWorkItemId, DateTime schdDateTime, Guid gWorkItemType, Guid gWebId, Guid gParentId, int nItemId, bool fSetItemId,
            Guid gItemGuid, Guid gBatchId, int nUserId, byte[] rgbBinaryPayload, string strTextPayload, Guid gProcessingId)
        {
            Guid id = gWorkItemId == Guid.Empty ? Guid.NewGuid() : gWorkItemId;
            Directory.CreateDirectory(Farm.WorkItemFolder);
            // Only the type, site, web and text payload are kept. The schedule time, parent, item,
            // batch, user, binary payload and processing IDs are dropped, though SharePoint stores
            // them with the work item.
            File.WriteAllLines(Path.Combine(Farm.WorkItemFolder, id + ".txt"), new[] { gWorkItemType.ToString(), ID.ToString(), gWebId.ToString(), strTextPayload ?? "" });
            return id;
        }

        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site) { Site = site; }

        public SPSite Site { get; private set; }
        public Guid ID { get { return Farm.WebId; } }
        public string Url { get { return Farm.SiteUrl; } }
        public SPListCollection Lists { get { return new SPListCollection(); } }

        public SPFile GetFile(string strUrl) { return new SPFile(Farm.PathOf(Farm.UrlOf(strUrl))); }

        public SPListItem GetListItem(string strUrl)
        {
            SPFile file = GetFile(strUrl);
            if (!file.Exists) throw new FileNotFoundException("No item at " + strUrl);
            return new SPListItem(file);
        }

        public void Dispose() { }
    }

    public class SPFile
    {
        private readonly string path;

        internal SPFile(string path) { this.path = path; }

        internal string FilePath { get { return path; } }

        public bool Exists { get { return File.Exists(path); } }
        /// <summary>UTC, as SharePoint gives it.</summary>
        public DateTime TimeLastModified { get { return File.GetLastWriteTimeUtc(path); } }
        public DateTime TimeCreated { get { return File.GetCreationTimeUtc(path); } }
        public string ServerRelativeUrl { get { return Farm.ServerRelativeUrlOf(path); } }

        public Stream OpenBinaryStream() { return new MemoryStream(File.ReadAllBytes(path)); }
    }

    public class SPListCollection
    {
        public SPList this[Guid uniqueID]
        {
            get
            {
                string library = Farm.Libraries().FirstOrDefault(d => Farm.IdOf(Path.GetFileName(d)) == uniqueID);
                if (library == null) throw new ArgumentException("No list of ID " + uniqueID);
                return new SPList(library);
            }
        }
    }

    public class SPList
    {
        private readonly string folder;

        internal SPList(string folder) { this.folder = folder; }

        public SPListItemCollection Items { get { return new SPListItemCollection(folder); } }
    }

    public class SPListItemCollection
    {
        private readonly string folder;

        internal SPListItemCollection(string folder) { this.folder = folder; }

        public SPListItem GetItemById(int id)
        {
            var items = Farm.ItemsOf(folder);
            if (id < 1 || id > items.Count) throw new ArgumentException("No item of ID " + id);
            // An item's ID here is its 1-based position in Farm.ItemsOf(folder), not a stored ID
            // as in SharePoint.
            return new SPListItem(new SPFile(items[id - 1]));
        }
    }

    public class SPListItem
    {
        internal SPListItem(SPFile file) { File = file; }

        public SPFile File { get; private set; }

        /// <summary>
        /// For the request's user, who here is always the anonymous visitor: the visitor may view an
        /// item whose file the farm folder lets others read (mode o+r). Elevated code reads any file.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            // The permission mask is ignored, whereas SharePoint checks the user's rights against
            // it.
            return (new Mono.Unix.UnixFileInfo(File.FilePath).FileAccessPermissions & Mono.Unix.FileAccessPermissions.OtherRead) != 0;
        }
    }

    /// <summary>The site and web of the current request.</summary>
    public class SPContext
    {
        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : new SPContext(); }
        }

        public SPSite Site { get { return new SPSite(Farm.SiteUrl); } }
        public SPWeb Web { get { return Site.OpenWeb(); } }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // The code runs under the caller's own identity, whereas SharePoint runs it as the
            // application pool account.
            secureCode();
        }
    }
}
