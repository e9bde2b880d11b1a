/*
 * Renders a web page into a PNG thumbnail. ProcessRequest runs the work on a
 * single-threaded-apartment thread, as the WinForms WebBrowser control needs, and waits for it.
 * ProcessHtml then either serves a cached PNG from a CachedHTML folder beside the handler or loads
 * the page off-screen. A freshly drawn page is captured at 1280x1024, stretched to the requested
 * size and written to both the cache and the response. A static lock lets only one browser load a
 * page at a time in the process.
 */
using System;
using System.Linq;
using System.IO;
using System.Web;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace SPThumbnailExtender
{
    public class MobileHTMLHandler : IHttpHandler
    {

        /// <summary>
        /// Static, so it serializes browser loads across all instances and requests.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Viewport size of the off-screen browser; the capture is later stretched to the requested
        /// size without keeping its aspect ratio.
        /// </summary>
        const int Width = 1280;
        const int Height = 1024;

        private void DoWork(object context)
        {
            HttpContext hcontext = context as HttpContext;
            // An exception left on this thread would end the whole worker process.
            try
            {
                if (hcontext != null)
                    ProcessHtml(hcontext);
            }
            catch (Exception)
            {
                hcontext.Response.StatusCode = 500;
            }
        }


        private void ProcessHtml(HttpContext context)
        {
            context.Response.ContentType = "image/png";

            String url = context.Request.QueryString["html"];
            String i = context.Request.QueryString["n"];

            string w = context.Request.QueryString["width"];
            string h = context.Request.QueryString["height"];

            // Only pages of this farm's sites are drawn; any other address gets the no-thumbnail image.
            if (String.IsNullOrEmpty(url) || !Interne.Helper.IsSiteExists(new Uri(url)))
            {
                using (Bitmap bmp = new Bitmap(this.GetType().Assembly.GetManifestResourceStream("SPThumbnailExtender.no_thumbnail.jpg")))
                {
                    bmp.Save(context.Response.OutputStream, ImageFormat.Png);
                }
                context.Response.Flush();
                return;
            }

            int page;
            Int32.TryParse(i, out page);

            int width;
            // A missing or non-numeric width or height ends the request with an empty body.
            if (!Int32.TryParse(w, out width))
                return;

            int height;
            if (!Int32.TryParse(h, out height))
                return;

            string sFile = GetSourceFilename(url, context, width, height);

            FileInfo fi = new FileInfo(sFile);

            // The cached file is rebuilt when it is absent or was created more than 30 days ago.
            if (!fi.Exists || fi.CreationTime < DateTime.Now.AddDays(-30))
            {
                if (!fi.Directory.Exists)
                    fi.Directory.Create();

                using (Bitmap image = GetPreviewImage(new Uri(url)))
                {
                    using (Bitmap tnail = CreateThumbnail(image, width, height))
                    {
                        tnail.Save(sFile, ImageFormat.Png);
                        tnail.Save(context.Response.OutputStream, ImageFormat.Png);
                    }
                }
            }
            else
            {

                using (Bitmap thumb = new Bitmap(sFile))
                {
                    thumb.Save(context.Response.OutputStream, ImageFormat.Png);
                }
            }

            context.Response.Flush();
        }

        private Bitmap GetPreviewImage(Uri url)
        {
            lock (_lock)
            {
                using (WebBrowser webBrowser = new WebBrowser
                {
                    ScrollBarsEnabled = false,
                    Size = new Size(Width, Height),
                    ScriptErrorsSuppressed = true,
                })
                {
                    webBrowser.NewWindow += new System.ComponentModel.CancelEventHandler(wb_NewWindow);
                    webBrowser.Navigate(url);

                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                    // Loop until complete or 10 seconds lapse.
                    while (!(webBrowser.ReadyState == WebBrowserReadyState.Complete))
                    {
                        // Pumps window messages so the browser can make progress on this thread.
                        // After 10000 ms whatever has been drawn so far is captured.
                        System.Windows.Forms.Application.DoEvents();
                        if (stopwatch.ElapsedMilliseconds > 10000)
                            break;
                    }

                    Bitmap img = new Bitmap(Width, Height);
                    var rect = new Rectangle(0, 0, Width, Height);
                    webBrowser.DrawToBitmap(img, rect);
                    return img;
                }
            }
        }

        void wb_NewWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling stops pages from opening pop-up windows.
            e.Cancel = true;
        }

        /// <summary>
        /// Stretches the source to exactly width x height; it returns null if the bitmap cannot be
        /// made, such as for a zero size.
        /// </summary>
        public Bitmap CreateThumbnail(Bitmap sourceFilename, int width, int height)
        {
            try
            {

                var img = new Bitmap(width, height);
                using (var g = Graphics.FromImage(img))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(sourceFilename, 0, 0, width, height);
                }
                return img;
            }
            catch
            {
                return null;
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            // HttpContext.Current is passed as the thread argument, because the new thread has no
            // ambient context of its own.
            ParameterizedThreadStart ts = new ParameterizedThreadStart(DoWork);
            Thread thread = new Thread(ts);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(HttpContext.Current);
            // Join blocks the request thread until DoWork ends, so the image is written before
            // ProcessRequest returns.
            thread.Join();
        }

        public string GetSourceFilename(string url, HttpContext context, int width, int height)
        {
            var fileUri = new Uri(url);
            // The query is kept, escaped, so that pages differing only by it get files of their own.
            string fullPath = fileUri.Host.Replace(".", "_") + fileUri.LocalPath.Replace("/", "_") + Uri.EscapeDataString(fileUri.Query);

            fullPath += String.Format("-{0}x{1}", width, height) + ".png";

            return this.GetPath(context) + fullPath;
        }

        private string GetPath(HttpContext context)
        {
            // MapPath of the handler's own URL gives its physical file. CachedHTML is a folder in
            // that same directory, and the trailing separator lets the file name be appended
            // directly.
            string localPath = context.Server.MapPath(context.Request.Url.LocalPath);
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(localPath), "CachedHTML") + System.IO.Path.DirectorySeparatorChar;
        }
    }
}
