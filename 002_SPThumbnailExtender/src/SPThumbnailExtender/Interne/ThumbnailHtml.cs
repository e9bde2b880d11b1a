/*
 * Renders a web page to a bitmap with a WinForms WebBrowser on its own STA thread and stores it as
 * the page-0 thumbnail through Helper. GenerateThumbnail starts the thread and returns null at
 * once, so the image can only be reached through the stored thumbnail after BitmapRendered runs. A
 * static lock lets only one page render at a time across all instances.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Diagnostics;

namespace SPThumbnailExtender.Interne
{
    /// <summary>
    /// Bundles the URL and the completion callback so both reach the worker thread as its single
    /// start argument.
    /// </summary>
    internal class BmpWebBrowser
    {
        public Uri Url;
        public Action<Bitmap> ResultDelegate;
    }

    internal class ThumbnailHtml : ThumbnailBase
    {
        /// <summary>
        /// Static, so renders from every instance are serialized.
        /// </summary>
        private static readonly object _lock = new object();
        protected void BitmapRendered(Bitmap result)
        {
            // Deleting before inserting replaces the page-0 entry instead of adding a second one.
            Helper.DeleteThumbnail(FileUri, 0);
            Helper.InsertThumbnail(FileUri, 0, result);
        }

        public ThumbnailHtml(Uri uri): base(uri)
        {
            // Without a given size, the browser viewport and the bitmap are 1280 by 1024.
            Width = 1280;
            Height = 1024;
        }
        public ThumbnailHtml(Uri uri, int Width, int Height) : base(uri, Width, Height) { }


        public override Bitmap GenerateThumbnail()
        {
            return GenerateThumbnail(0);
        }

        /// <summary>
        /// Page is ignored, and every render is stored as page 0.
        /// </summary>
        public override Bitmap GenerateThumbnail(int Page)
        {
            BmpWebBrowser bwb = new BmpWebBrowser();
            Action<Bitmap> result = new Action<Bitmap>(BitmapRendered);
            bwb.Url = FileUri;
            bwb.ResultDelegate = result;

            ParameterizedThreadStart ts = new ParameterizedThreadStart(DoWork);
            Thread thread = new Thread(ts);
            // The WebBrowser control requires a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(bwb);

            return null;
        }


        private void DoWork(object bwr)
        {
            Bitmap b = null;
            BmpWebBrowser bwb = bwr as BmpWebBrowser;
            // An exception left on this thread would end the whole process.
            try
            {
                if (bwb != null)
                    b = ProcessHtml(bwb);
                bwb.ResultDelegate(b);
            }
            catch (Exception ex)
            {
                LogManager.LogInfo(ex);
            }
        }

        private Bitmap ProcessHtml(BmpWebBrowser bwb)
        {
            Bitmap rslt = new Bitmap(Width, Height);
            // A new bitmap has GDI+'s 96 dpi, which Helper.FixedSize divides by; libgdiplus leaves 0.
            rslt.SetResolution(96f, 96f);
            lock (_lock)
            {
                using (WebBrowser browser = new WebBrowser
                {
                    ScrollBarsEnabled = false,
                    Size = new Size(Width, Height),
                    ScriptErrorsSuppressed = true,
                })
                {
                    browser.NewWindow += new System.ComponentModel.CancelEventHandler(wb_NewWindow);
                    browser.Navigate(bwb.Url);

                    Stopwatch sw = Stopwatch.StartNew();

                    // DoEvents pumps the thread's messages so navigation can advance; the ready
                    // state is then checked again only after each 5-second sleep.
                    while (browser.ReadyState != WebBrowserReadyState.Complete)
                    {
                        Application.DoEvents();
                        Thread.Sleep(5000);
                        // A page that never completes is drawn as it stands after 10 seconds.
                        if (sw.ElapsedMilliseconds > 10000)
                            break;
                    }
                    Rectangle r = new Rectangle(0, 0, Width, Height);
                    browser.DrawToBitmap(rslt, r);
                }
            }

            return rslt;

        }

        /// <summary>
        /// Cancelling keeps the page from opening popup windows during the render.
        /// </summary>
        private void wb_NewWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
        }



        public override void GenerateThumbnails()
        {
            GenerateThumbnail();
        }

        public override int GetCount()
        {
            return 1;
        }
    }
}
