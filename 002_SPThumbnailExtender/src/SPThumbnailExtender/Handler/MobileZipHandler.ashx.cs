/*
 * HTTP handler that turns query-string values into typed arguments and passes them, with
 * typeof(ThumbnailImage), to HandlerHelper.ProcessRequest, which writes the response. The PNG
 * content type is set first, before any output is written.
 */
using System.Web;
using SPThumbnailExtender.Interne;

namespace SPThumbnailExtender.Handler
{
    public class MobileZipHandler : IHttpHandler
    {

        #region property
        /// <summary>
        /// Returning true lets ASP.NET reuse one instance for many requests, which is possible
        /// because the handler keeps no per-request fields.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
        #endregion property
        #region methode
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "image/png";

            //get params
            string cachedZip = context.Request.QueryString["zip"];
            string sWidth = context.Request.QueryString["width"];
            string sHeight = context.Request.QueryString["height"];
            string sCount = context.Request.QueryString["count"];
            string sNPages = context.Request.QueryString["n"];


            // These stay null when the parameter is absent or does not parse, so the helper can
            // tell "not given" apart from a real value.
            int? width = null, height = null;
            bool? useCache = null;
            bool? bCount = null;

            int width_tmp, height_tmp;

            if (int.TryParse(sWidth, out width_tmp))
            {
                width = width_tmp;
            }

            if (int.TryParse(sHeight, out height_tmp))
            {
                height = height_tmp;
            }

            int nPage = 0;
            // On failure TryParse sets nPage to 0, so a missing or invalid "n" becomes page 0.
            int.TryParse(sNPages, out nPage);

            bool useCache_tmp;
            // Unlike the other values, usecache is read through the Request indexer, which also
            // searches form fields, cookies and server variables.
            if (bool.TryParse(context.Request["usecache"], out useCache_tmp))
            {
                useCache = useCache_tmp;
            }

            bool count_tmp;
            if (bool.TryParse(sCount, out count_tmp))
            {
                bCount = count_tmp;
            }

            HandlerHelper.ProcessRequest(context, cachedZip, width, height, nPage, bCount, useCache, typeof(ThumbnailImage));

        }
        #endregion methode
    }
}
