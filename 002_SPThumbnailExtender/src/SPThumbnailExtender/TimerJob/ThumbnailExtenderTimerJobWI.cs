/*
 * Processes queued SharePoint work items whose text payload is a document URL. When Helper reports
 * that the document needs an update, ThumbnailFactory supplies a generator and all of the
 * document's thumbnails are regenerated. The work item is then deleted through its site and web.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using SPThumbnailExtender.Interne;

namespace SPThumbnailExtender.TimerJob
{
    public class ThumbnailExtenderTimerJobWI : SPWorkItemJobDefinition
    {
        /// <summary>
        /// Returned by WorkItemType, so this job handles only work items queued under this GUID.
        /// </summary>
        public const string WITID = "{EC519E95-36FD-4F68-A965-D38FE159792F}";
        public const string jobName = "Thumbnail extender work item timer job";

        /// <summary>
        /// SharePoint needs a parameterless constructor to rebuild the job from storage.
        /// </summary>
        public ThumbnailExtenderTimerJobWI()
        {
            this.Title = jobName;
        }

        public ThumbnailExtenderTimerJobWI(SPWebApplication app) : base(jobName, app)
        {
            this.Title = jobName;
        }

        protected override bool ProcessWorkItem(SPContentDatabase contentDatabase, SPWorkItemCollection workItems, SPWorkItem workItem, SPJobState jobState)
        {
            try
            {
                Guid webId = workItem.WebId;
                Guid siteId = workItem.SiteId;
                // A payload that is not an absolute URI throws here, so the catch logs it and the
                // delete below is skipped.
                Uri DocURI = new Uri(workItem.TextPayload, UriKind.Absolute);
                if (Helper.IsDocumentNeedUpdate(DocURI))
                {
                    LogManager.LogInfo(workItem.TextPayload);
                    ThumbnailBase th = ThumbnailFactory.GenerateThumbnail(new Uri(workItem.TextPayload, UriKind.Absolute));
                    if (th != null)
                        th.GenerateThumbnails();
                }
                using (SPSite ss = new SPSite(siteId))
                {
                    using (SPWeb web = ss.OpenWeb(webId))
                    {
                        workItems.SubCollection(ss, web, 0, (uint)workItems.Count).DeleteWorkItem(workItem.Id);
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.LogInfo(e);
            }
            // Returns true even when processing failed, because errors are only logged.
            return true;
        }

        public override Guid WorkItemType()
        {
            return new Guid(WITID);
        }
    }
}
