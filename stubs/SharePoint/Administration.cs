// Stand-in for SharePoint's administration (not the real product): the farm's property bag, the
// web application, timer job definitions and the work-item queue, kept in the farm folder.
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private static string PropertiesFile { get { return Path.Combine(Farm.Root, "farm.properties"); } }

        private static readonly object Sync = new object();
        private static SPFarm local;
        private static string loadedText;

        /// <summary>The farm, read again from its folder whenever another process has changed it.</summary>
        public static SPFarm Local
        {
            get
            {
                lock (Sync)
                {
                    string text = File.Exists(PropertiesFile) ? File.ReadAllText(PropertiesFile) : "";
                    if (local == null || text != loadedText)
                    {
                        local = new SPFarm();
                        foreach (string line in text.Split('\n').Where(l => l.Contains("=")))
                            local.Properties[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1).TrimEnd('\r');
                        loadedText = text;
                    }
                    return local;
                }
            }
        }

        public Hashtable Properties { get; } = new Hashtable();
        public SPServiceProxyCollection ServiceProxies { get; } = new SPServiceProxyCollection();

        public void Update()
        {
            Directory.CreateDirectory(Farm.Root);
            lock (Sync)
            {
                File.WriteAllLines(PropertiesFile, Properties.Keys.Cast<object>().Select(k => k + "=" + Properties[k]));
                loadedText = File.ReadAllText(PropertiesFile);
            }
        }
    }

    public class SPServiceProxyCollection
    {
        /// <summary>
        /// Every call builds a new T, so a proxy is always found, whereas SharePoint returns the
        /// farm's registered proxy, or null when there is none.
        /// </summary>
        public T GetValue<T>() where T : new() { return new T(); }
    }

    public class SPServiceApplicationProxyCollection
    {
        public T GetValue<T>(string name) where T : new() { return new T(); }
    }

    public class SPAlternateUrl
    {
        public string IncomingUrl { get { return Farm.SiteUrl; } }
        public Uri Uri { get { return new Uri(Farm.SiteUrl); } }
    }

    public class SPWebApplication
    {
        public SPAlternateUrl[] AlternateUrls { get { return new[] { new SPAlternateUrl() }; } }

        /// <summary>
        /// The zone is ignored; every zone gives the one site URL.
        /// </summary>
        public Uri GetResponseUri(SPUrlZone zone) { return new Uri(Farm.SiteUrl); }
    }

    public class SPServer { }

    public enum SPJobLockType { None, ContentDatabase, Job }

    public class SPJobDefinition
    {
        public SPJobDefinition() { }

        /// <summary>
        /// The server and lock type are dropped here, while SharePoint keeps them on the job
        /// definition.
        /// </summary>
        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            WebApplication = webApplication;
        }

        public string Name { get; set; }
        public string Title { get; set; }
        public SPWebApplication WebApplication { get; private set; }
        public int Progress { get; private set; }

        public virtual void Execute(Guid targetInstanceId) { }

        public void UpdateProgress(int percentage) { Progress = percentage; }
    }

    public class SPContentDatabase { }

    public class SPJobState { }

    public class SPWorkItem
    {
        internal SPWorkItem(string file)
        {
            string[] lines = File.ReadAllLines(file);
            Id = new Guid(Path.GetFileNameWithoutExtension(file));
            Type = new Guid(lines[0]);
            SiteId = new Guid(lines[1]);
            WebId = new Guid(lines[2]);
            TextPayload = lines[3];
        }

        internal Guid Type { get; private set; }
        public Guid Id { get; private set; }
        public Guid SiteId { get; private set; }
        public Guid WebId { get; private set; }
        public string TextPayload { get; private set; }
    }

    public class SPWorkItemCollection
    {
        internal SPWorkItemCollection(int count) { Count = count; }

        public int Count { get; private set; }

        /// <summary>
        /// The site, web and ID range are ignored and the same collection is returned, unlike
        /// SharePoint, which narrows it to those items.
        /// </summary>
        public SPWorkItemCollection SubCollection(SPSite site, SPWeb web, uint nLowId, uint nHighId) { return this; }

        public void DeleteWorkItem(Guid workItemId)
        {
            File.Delete(Path.Combine(Farm.WorkItemFolder, workItemId + ".txt"));
        }
    }

    /// <summary>Runs the queued work items of its type through ProcessWorkItem.</summary>
    public abstract class SPWorkItemJobDefinition : SPJobDefinition
    {
        protected SPWorkItemJobDefinition() { }

        protected SPWorkItemJobDefinition(string name, SPWebApplication webApplication) : base(name, webApplication, null, SPJobLockType.ContentDatabase) { }

        public abstract Guid WorkItemType();

        protected abstract bool ProcessWorkItem(SPContentDatabase contentDatabase, SPWorkItemCollection workItems, SPWorkItem workItem, SPJobState jobState);

        public override void Execute(Guid targetInstanceId)
        {
            if (!Directory.Exists(Farm.WorkItemFolder)) return;
            var items = Directory.GetFiles(Farm.WorkItemFolder, "*.txt")
                .Select(f => new SPWorkItem(f)).Where(item => item.Type == WorkItemType()).ToList();
            SPWorkItemCollection collection = new SPWorkItemCollection(items.Count);
            foreach (SPWorkItem item in items)
                ProcessWorkItem(new SPContentDatabase(), collection, item, new SPJobState());
        }
    }
}
