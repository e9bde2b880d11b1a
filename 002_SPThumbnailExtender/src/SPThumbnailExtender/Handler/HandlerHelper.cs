using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using Microsoft.SharePoint;
using SPThumbnailExtender.Interne;

namespace SPThumbnailExtender.Handler
{
    /// <summary>
    /// The request logic that the image handlers share: the page count, the stored page or a
    /// page made now, fitted to the asked size and written as PNG.
    /// </summary>
    internal static class HandlerHelper
    {
        internal static void ProcessRequest(HttpContext context, string url, int? width, int? height, int page, bool? count, bool? useCache, Type thumbnailType)
        {
            // A server-relative url is taken on the request's site.
            Uri fileUri = url.StartsWith("/") ? new Uri(new Uri(SPContext.Current.Site.Url), url) : new Uri(url);
            ThumbnailBase thumbnail = (ThumbnailBase)Activator.CreateInstance(thumbnailType, fileUri);

            if (count == true)
            {
                int n = useCache == true ? Helper.GetCacheThumbnailCount(fileUri) : thumbnail.GetCount();
                context.Response.ContentType = "text/plain";
                context.Response.Write(n.ToString());
                return;
            }

            Bitmap bmp;
            if (useCache == true)
            {
                // The stored page is served at once; a stale document is queued for the work-item job.
                Helper.GetThumbnail(fileUri, page, out bmp);
                if (Helper.IsDocumentNeedUpdate(fileUri)) Helper.CreateWorkItem(fileUri);
            }
            else
            {
                bmp = thumbnail.GenerateThumbnail(page);
            }

            if (bmp == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            using (bmp)
            {
                using (Image img = (width.HasValue && height.HasValue) ? Helper.FixedSize(bmp, width.Value, height.Value) : new Bitmap(bmp))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        img.Save(ms, ImageFormat.Png);
                        context.Response.ContentType = "image/png";
                        context.Response.BinaryWrite(ms.ToArray());
                    }
                }
            }
        }
    }
}
