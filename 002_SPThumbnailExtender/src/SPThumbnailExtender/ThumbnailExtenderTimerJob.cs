using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;
using System.Data;
using Microsoft.SharePoint;
using SPThumbnailExtender.Interne;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;
using System.Data.Odbc;
using Microsoft.SharePoint.Utilities;

namespace SPThumbnailExtender
{
    /// <summary>
    /// Pages through search results for one content source and regenerates thumbnails for the
    /// documents listed.
    /// </summary>
    public class ThumbnailExtenderTimerJob : SPJobDefinition
    {
        /// <summary>
        /// The name of your timer job.  This is used in the FeatureActivated event
        /// when the job is created, as well as the below constructors.
        /// </summary>
        public static string JobName = "ThumbnailExtenderTimerJob";

        /// <summary>
        /// The default parameterless constructor.  <strong>Important note:</strong> You
        /// must provide this constructor so that the timer job can be re-instantiated
        /// after a server restart.
        /// </summary>
        public ThumbnailExtenderTimerJob()
            : base()
        {
        }
        /// <summary>
        /// An overloaded constructor that sets the name of this timer job, as well as
        /// the web application that the job will work with.  You should also specify
        /// a target (full farm, web app or server), and a SPJobLockType that is
        /// appropriate to the job.
        /// </summary>
        /// <param name="webApplication"></param>
        public ThumbnailExtenderTimerJob(SPWebApplication webApplication)
            : base(JobName, webApplication, null, SPJobLockType.ContentDatabase)
        {
            this.Title = JobName;
        }

        /// <summary>
        /// This is the method that is called when the timer job is fired.  It queries the
        /// search index for the documents of the configured content source and generates
        /// their thumbnails.
        /// </summary>
        /// <param name="targetInstanceId"></param>
        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                // Both parameters must be set. A missing one throws here and the run ends in the
                // outer catch.
                string strAppServiceName = Helper.GetParameter(@"SPThumbnailExtender.ServiceApplication").ToString();
                string strContentSource = Helper.GetParameter(@"SPThumbnailExtender.ContentSource").ToString();

                SearchQueryAndSiteSettingsServiceProxy settingsServiceProxy = SPFarm.Local.ServiceProxies.GetValue<SearchQueryAndSiteSettingsServiceProxy>();
                SearchServiceApplicationProxy proxy = settingsServiceProxy.ApplicationProxies.GetValue<SearchServiceApplicationProxy>(strAppServiceName);

                using (KeywordQuery query = new KeywordQuery(proxy))
                {
                    query.QueryText = "IsDocument=\"true\"  ContentSource=\"" + strContentSource + "\"";
                    query.TrimDuplicates = false;
                    // Results are read 50 rows at a time, and start is the offset of the next row.
                    query.RowLimit = 50;

                    // -1 marks that the total is still unknown. It is taken once, from the first
                    // page read.
                    int nb = -1;

                    int start = 0;
                    do
                    {
                        try
                        {
                            query.StartRow = start;

                            // FAST returns duplicates because TrimDuplicates is off, so its total
                            // includes them.
                            if (proxy.FASTAdminProxy != null)
                            {
                                query.ResultTypes = ResultType.RelevantResults | ResultType.DefinitionResults;
                                query.ResultsProvider = SearchProvider.FASTSearch;
                            }
                            else
                            {
                                query.ResultTypes = ResultType.RelevantResults;
                                query.ResultsProvider = SearchProvider.SharepointSearch;
                            }
                            ResultTableCollection resultTableCollection = query.Execute();
                            ResultTable relevantResultTable = resultTableCollection[ResultType.RelevantResults];
                            if (nb == -1)
                                if (proxy.FASTAdminProxy != null)
                                    nb = relevantResultTable.TotalRowsIncludingDuplicates;
                                else
                                    nb = relevantResultTable.TotalRows;

                            DataTable dt = new DataTable();
                            dt.TableName = @"RelevantResults";
                            dt.Load(relevantResultTable, LoadOption.OverwriteChanges);

                            int count = dt.Rows.Count;

                            string FieldName = "";
                            // The result URL comes from a column named Url if present, otherwise
                            // from Path.
                            if (dt.Columns.Contains("Url"))
                                FieldName = "Url";
                            else
                                FieldName = "Path";
                            foreach (DataRow dr in dt.Rows)
                            {
                                // start moves past a row that fails too, so the retry begins after it.
                                try
                                {
                                    ProcessRow(dr, FieldName);
                                }
                                finally
                                {
                                    start++;
                                }
                            }
                            // For example, start 150 and nb 400 report 37%.
                            int percent = (start * 100) / nb;
                            this.UpdateProgress(percent);
                        }
                        catch (Exception ex)
                        {
                            LogManager.LogInfo(ex);
                        }
                    }
                    while (start < nb);
                }
            }
            catch (Exception ex)
            {
                LogManager.LogInfo(ex);
            }

            // The base job still runs after any logged failure.
            base.Execute(targetInstanceId);
        }

        private void ProcessRow(DataRow dr, string FieldUrl)
        {
            string strUrl = dr[FieldUrl] as string;
            // We check if the the file is always there!
            Uri ur = new Uri(strUrl);
            // Indexed files that no longer exist are skipped.
            if (Helper.IsFileExist(ur) == false)
                return;

            DateTime dtWrite;
            char[] lastChar = dr["Write"].ToString().ToCharArray();
            // Values containing 'Z' are treated as ISO 8601 UTC strings. Other formats go to
            // Helper.GetDateTime with the file's URI.
            if (lastChar.Contains('Z'))
                dtWrite = SPUtility.CreateDateTimeFromISO8601DateTimeString(dr["Write"].ToString());
            else
                dtWrite = Helper.GetDateTime(ur, dr["Write"].ToString());

            // A URL crawled through any alternate URL is rewritten to the default-zone URL, so
            // each document is processed under one address.
            foreach (SPAlternateUrl url in WebApplication.AlternateUrls)
            {
                if (strUrl.StartsWith(url.IncomingUrl))
                {
                    strUrl = strUrl.Replace(url.Uri.AbsoluteUri, WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri);

                }
            }

            if (strUrl != string.Empty)
                ProcessFile(strUrl, dtWrite);
        }

        private void ProcessFile(string strUrl, DateTime dtWrite)
        {
            LogManager.LogInfo(strUrl);
            Uri ur = new Uri(strUrl);

            // Only http and https URLs are processed. Other crawled schemes are ignored.
            if (ur.Scheme.ToLower().StartsWith("http"))
            {
                try
                {
                    DateTime? docDate = Helper.GetDocumentDate(ur);
                    // A document date later than the indexed write time skips the file. A null
                    // date compares false, so the file is processed.
                    if (docDate > dtWrite)
                        return;

                    ThumbnailBase tf = ThumbnailFactory.GenerateThumbnail(ur);

                    // Null means the factory had no generator for this file.
                    if (tf == null)
                        return;

                    tf.GenerateThumbnails();
                }
                catch (Exception ex)
                {
                    LogManager.LogInfo(ex);
                }
            }
        }
    }
}
