/*
 * Serves a thumbnail for the Open XML document named by the oxml query value. Width, height, count
 * and usecache are parsed into nullable values and the page is fixed at 0. All of it goes to
 * HandlerHelper.ProcessRequest along with the ThumbnailOpenXML type.
 */
using System;
using System.Web;

namespace SPThumbnailExtender.Handler
{
    public class MobileOpenXmlHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string url = context.Request.QueryString["oxml"];
            string widthStr = context.Request.QueryString["width"];
            string paramHeight = context.Request.QueryString["height"];
            String countStr = context.Request.QueryString["count"];

            // A missing or unparsable parameter stays null rather than taking a default: width=abc
            // leaves width null.
            int? width = null;
            int? height = null;
            bool? count = null;
            bool? useCache = null;
            int page = 0;
            bool useCacheBool;
            int widthInt;
            if (int.TryParse(widthStr, out widthInt))
            {
                width = widthInt;
            }

            int heightInt;
            if (int.TryParse(paramHeight, out heightInt))
            {
                height = heightInt;
            }

            // Unlike the others, usecache is read through the Request indexer, which also searches
            // form fields, cookies and server variables.
            if (bool.TryParse(context.Request["usecache"], out useCacheBool))
            {
                useCache = useCacheBool;
            }

            bool countBool;
            if (bool.TryParse(countStr, out countBool))
            {
                count = countBool;
            }

            HandlerHelper.ProcessRequest(context, url, width, height, page, count, useCache, typeof(SPThumbnailExtender.Interne.ThumbnailOpenXML));
            return;
        }
    }
}
