/*
 * Renders PDF pages to PNG thumbnails with Ghostscript. The document stream is written to a
 * temporary PDF, Ghostscript writes PNG files beside it, and each PNG is loaded, stored through
 * Helper under a zero-based page number, then deleted along with the PDF. GenerateThumbnail
 * renders one page at the instance size. GenerateThumbnails renders many pages at a fixed size
 * into a "%d" file pattern and recovers each page number from its output name. GetCount counts
 * page objects in the raw file text.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text.RegularExpressions;


namespace SPThumbnailExtender.Interne
{
    internal class ThumbnailPDF : ThumbnailBase, IDisposable
    {
        public ThumbnailPDF(Uri FileURI) : base(FileURI) { }
        public ThumbnailPDF(Uri FileURI, int Width, int Height) : base(FileURI, Width, Height) { }


        public override Bitmap GenerateThumbnail()
        {
            // Pages count from 0, as GenerateThumbnails stores them: 0 is the first page.
            return GenerateThumbnail(0);
        }

        public override Bitmap GenerateThumbnail(int Page)
        {
            // A page number above 0 names the file itself; 0 would give the "%d" pattern that Ghostscript expands.
            string destFile = Helper.GetSourceFilename(FileUri.AbsoluteUri, Width, Height, Page + 1, ".png");
            FileInfo fiDest = new FileInfo(destFile);
            if (!fiDest.Directory.Exists) fiDest.Directory.Create();
            string srcFile = Helper.GetSourceFilename(FileUri.AbsoluteUri, Width, Height, 0, ".pdf");

            byte[] PDFBytes = Helper.ReadToEnd(GetFileStream());
            File.WriteAllBytes(srcFile, PDFBytes);

            var gs = new GhostscriptSharp.GhostscriptSettings();
            gs.Device = GhostscriptSharp.Settings.GhostscriptDevices.png16m;
            string tmpPage = (Page + 1).ToString();
            // Start and End are equal, so Ghostscript renders a single page numbered from 1: Page
            // 2 renders the third page.
            gs.Page.Start = int.Parse(tmpPage);
            gs.Page.End = int.Parse(tmpPage);

            // Width and Height serve as both the resolution and the manual page size.
            gs.Resolution = new System.Drawing.Size(Width, Height);
            var size = new GhostscriptSharp.Settings.GhostscriptPageSize();
            size.Manual = gs.Resolution;
            gs.Size = size;

            GhostscriptSharp.GhostscriptWrapper.GenerateOutput(srcFile, destFile, gs);

            File.Delete(srcFile);

            Bitmap bmp;
            // Copying into a new Bitmap frees the file that a file-loaded Bitmap keeps locked, so
            // destFile can be deleted below.
            using (Bitmap fileBmp = new Bitmap(destFile))
            {
                bmp = new Bitmap(fileBmp);
                // A new bitmap has GDI+'s 96 dpi, which Helper.FixedSize divides by; libgdiplus leaves 0.
                bmp.SetResolution(96f, 96f);
            }

            Helper.DeleteThumbnail(FileUri, Page);
            Helper.InsertThumbnail(FileUri, Page, bmp);
            File.Delete(destFile);

            return bmp;
        }


        public override int GetCount()
        {
            using (System.IO.Stream strm = GetFileStream())
            {
                System.IO.StreamReader rr = new System.IO.StreamReader(strm);
                string temp = rr.ReadToEnd();

                // The [^s] excludes /Type /Pages tree nodes: "/Type /Page/" counts but "/Type
                // /Pages" does not, and a match needs one more character after Page.
                Regex regex = new Regex(@"/Type\s*/Page[^s]");
                MatchCollection matches = regex.Matches(temp);

                string res = matches.Count.ToString();
                int nRes;
                // A count's own string always parses, so this returns the match count.
                if (int.TryParse(res, out nRes))
                    return nRes;
                else
                    return 0;
            }
        }
        public void Dispose() { }

        public override void GenerateThumbnails()
        {
            // Page -1 yields a name containing "%d", which the substring arithmetic below
            // requires.
            string destFile = Helper.GetSourceFilename(FileUri.AbsoluteUri, Width, Height, -1, ".png");

            int Lassi = destFile.LastIndexOf(Path.DirectorySeparatorChar) + 1;
            int Largeur = destFile.LastIndexOf("%d") - Lassi;

            // The file name between the last separator and "%d", such as "doc_" from a
            // ".../doc_%d.png" path, becomes the search prefix for Ghostscript's output files.
            string srcFileName = destFile.Substring(Lassi, Largeur);

            // The text before and after "%d" is stripped from each output path, leaving only its
            // page number.
            string part1 = destFile.Substring(0, destFile.LastIndexOf("%d"));
            string part2 = destFile.Substring(destFile.LastIndexOf("%d") + 2);
            FileInfo fiDest = new FileInfo(destFile);
            if (!fiDest.Directory.Exists) fiDest.Directory.Create();
            string srcFile = Helper.GetSourceFilename(FileUri.AbsoluteUri, Width, Height, 0, ".pdf");

            byte[] PDFBytes = Helper.ReadToEnd(GetFileStream());
            File.WriteAllBytes(srcFile, PDFBytes);

            var gs = new GhostscriptSharp.GhostscriptSettings();
            gs.Device = GhostscriptSharp.Settings.GhostscriptDevices.png16m;
            object NbPageS = Helper.GetParameter("SPThumbnailExtender.NbPage");

            // A missing SPThumbnailExtender.NbPage parameter or a value of -1 renders every page;
            // any other value N renders pages 1 to N, and a non-numeric value makes int.Parse
            // throw.
            if (NbPageS == null || int.Parse(NbPageS.ToString()) == -1)
            {
                gs.Page.AllPages = true;
            }
            else
            {
                gs.Page.Start = 1;
                gs.Page.End = int.Parse(NbPageS.ToString());
            }
            // Bulk thumbnails use a fixed 60 by 85 size rather than Width and Height.
            gs.Resolution = new System.Drawing.Size(60, 85);
            var size = new GhostscriptSharp.Settings.GhostscriptPageSize();
            size.Manual = gs.Resolution;
            gs.Size = size;

            GhostscriptSharp.GhostscriptWrapper.GenerateOutput(srcFile, destFile, gs);

            File.Delete(srcFile);

            string dir = Path.GetDirectoryName(destFile);
            string[] lst = Directory.GetFiles(dir, srcFileName + "*.png");

            // All earlier thumbnails of the document are cleared before the new set is inserted.
            Helper.DeleteThumbnailsForDocument(FileUri);

            foreach (string f in lst)
            {
                string pageNumberStr = f.Replace(part1, "").Replace(part2, "");
                // Ghostscript numbers pages from 1 while the store is zero-based: ".../doc_3.png"
                // becomes page 2.
                int _PageNumber = int.Parse(pageNumberStr) - 1;

                // Disposing the bitmap releases its file lock so the file can be deleted.
                using (Bitmap bmp = (Bitmap)System.Drawing.Bitmap.FromFile(f))
                {
                    Helper.InsertThumbnail(FileUri, _PageNumber, bmp);
                }

                File.Delete(f);
            }
        }
    }
}
