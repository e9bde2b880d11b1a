/*
 * Renders one page of an XPS document stored in SharePoint as a JPEG or PNG, or returns its page
 * count as text. ProcessRequest starts a single-threaded-apartment thread for the WPF rendering
 * and polls until it ends. ProcessXps reads the list item's bytes and opens them as a package. The
 * package is registered in PackageStore under a unique memorystream URI so XpsDocument can resolve
 * it. The requested page is then rendered with RenderTargetBitmap and the encoded image is written
 * to the response.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Packaging;
using System.Threading;
using System.Windows.Xps.Packaging;


using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web;

namespace SPThumbnailExtender
{
    public class MobileXPSHandler : IHttpHandler
    {
        private void DoWork(object context)
        {
            HttpContext hcontext = context as HttpContext;
            // An exception left on this thread would end the whole worker process.
            try
            {
                if (hcontext != null)
                    ProcessXps(hcontext);
            }
            catch (Exception)
            {
                hcontext.Response.StatusCode = 500;
            }
        }


        private void ProcessXps(System.Web.HttpContext context)
        {
            string sxps = context.Request.QueryString["xps"];
            string page = context.Request.QueryString["n"];
            string width = context.Request.QueryString["width"];
            string height = context.Request.QueryString["height"];
            string format = context.Request.QueryString["fmt"];
            string count = context.Request.QueryString["count"];

            int index;
            // With count=true every number may be missing, since only the page count is returned.
            // Otherwise the page index falls back to 0, while width and height are required.
            if (!int.TryParse(page, out index) && count != "true")
                index = 0;

            int iwidth;
            if (!int.TryParse(width, out iwidth) && count != "true")
                return;

            int iheight;
            if (!int.TryParse(height, out iheight) && count != "true")
                return;

            System.Uri relUri;
            System.Uri absUri;

            // Rebuilds the absolute URL of this request so the site collection hosting the handler
            // can be opened.
            System.Uri.TryCreate(context.Request.Url, context.Request.RawUrl, out absUri);
            string fileName;

            long fileLength;
            byte[] imageBytes = null;

            using (var site = new Microsoft.SharePoint.SPSite(absUri.AbsoluteUri))
            {
                // The xps value is resolved against the site URL, so a path starting with "/"
                // replaces the site's path and keeps only its host.
                System.Uri.TryCreate(new Uri(site.Url), sxps, out relUri);
                fileName = Path.GetFileNameWithoutExtension(relUri.AbsoluteUri);
                var web = site.OpenWeb();
                var doc = web.GetListItem(relUri.AbsoluteUri);
                var file = doc.File.OpenBinaryStream();
                fileLength = file.Length;
                using (BinaryReader reader = new BinaryReader(file))
                {
                    // get the bytes
                    imageBytes = reader.ReadBytes((int)fileLength);
                }
            }

            MemoryStream ms = new System.IO.MemoryStream(imageBytes);
            MemoryStream output;

            using (Package package = Package.Open(ms))
            {
                // Each request registers its own package, whatever the document's file name.
                Uri packageUri = new Uri("memorystream://" + Guid.NewGuid().ToString("N") + "/" + fileName + ".xps");
                if (PackageStore.GetPackage(packageUri) == null)
                    PackageStore.AddPackage(packageUri, package);
                try
                {
                    XpsDocument xpsd = new XpsDocument(package,
                                                        CompressionOption.Maximum,
                                                        packageUri.AbsoluteUri);

                    FixedDocumentSequence fds = xpsd.GetFixedDocumentSequence();

                    if (count == "true")
                    {
                        // Writes the page count as plain text and releases the package before
                        // returning.
                        context.Response.Write(fds.DocumentPaginator.PageCount.ToString());
                        context.Response.Flush();
                        context.Response.Close();
                        PackageStore.RemovePackage(packageUri);
                        xpsd.Close();
                        return;
                    }

                    string ext = string.Empty;
                    var bitmapEncoder = default(BitmapEncoder);

                    // fmt selects jpg or png; any other value, or none, gives JPEG.
                    switch (format)
                    {
                        case "jpg":
                            ext = ".jpg";
                            bitmapEncoder = new JpegBitmapEncoder();
                            break;
                        case "png":
                            ext = ".png";
                            bitmapEncoder = new PngBitmapEncoder();
                            break;
                        default:
                            ext = ".jpg";
                            bitmapEncoder = new JpegBitmapEncoder();
                            break;
                    }

                    DocumentPage dp = fds.DocumentPaginator.GetPage(index);

                    Size size = new Size(iwidth, iheight);

                    // The DPI scales the page into the bitmap. For example, a page 816 units wide
                    // rendered at width 408 gets 96*408/816 = 48 DPI, so the whole page fits into
                    // 408 pixels.
                    RenderTargetBitmap rtb = new RenderTargetBitmap((int)size.Width, (int)size.Height,
                                                                    96d * size.Width / dp.Size.Width,
                                                                    96d * size.Height / dp.Size.Height,
                                                                    PixelFormats.Pbgra32);

                    rtb.Render(dp.Visual);
                    bitmapEncoder.Frames.Add(BitmapFrame.Create(rtb));

                    string filePath = string.Format("{0}{1}", fileName, ext);
                    output = new MemoryStream();

                    bitmapEncoder.Save(output);

                    PackageStore.RemovePackage(packageUri);
                    //Cleanup
                    xpsd.Close();
                }
                finally
                {
                    // Also when rendering fails, so the store keeps no disposed package.
                    PackageStore.RemovePackage(packageUri);
                }
            }


            // Reached only on the render path, where output holds the encoded image.
            context.Response.BinaryWrite(output.ToArray());

            context.Response.Flush();
            context.Response.Close();
        }

        public bool IsReusable
        {
            // The handler keeps no per-request fields, so one instance can serve many requests.
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            ParameterizedThreadStart ts = new ParameterizedThreadStart(DoWork);
            Thread thread = new Thread(ts);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(HttpContext.Current);

            // Polls every 25 ms until the worker ends, so the response is complete before
            // ProcessRequest returns.
            while (thread.IsAlive)
            {
                Thread.Sleep(25);
            }

        }
    }

}
