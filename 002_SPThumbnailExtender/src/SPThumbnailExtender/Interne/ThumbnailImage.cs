/*
 * Reads a zip archive from SharePoint and treats each image entry as one page, in the archive's
 * own order. GetImageEntries decides which entries are pages; it is virtual so a subclass can pick
 * others. Each public method reads and opens the archive afresh through GetFileStream, so a page
 * index is only meaningful against the same version of the document. GenerateThumbnail(page) both
 * returns the page and hands it to Helper's delete and insert calls for that page, while
 * GenerateThumbnails clears the document's stored pages once and inserts every image at its index
 * from 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace SPThumbnailExtender.Interne
{
    /// <summary>
    /// A zip archive of images: one page per image entry, in the archive's order.
    /// </summary>
    internal class ThumbnailImage : ThumbnailBase
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        public ThumbnailImage(Uri FileURI) : base(FileURI) { }
        public ThumbnailImage(Uri FileURI, int Width, int Height) : base(FileURI, Width, Height) { }

        /// <summary>
        /// The entries that are pages, in page order.
        /// </summary>
        protected virtual List<ZipEntry> GetImageEntries(ZipFile Zip)
        {
            // The extension test ignores case, so "Scan.JPG" is a page, while folders and other
            // files such as "readme.txt" are skipped and take no page number.
            return Zip.Entries.Where(e => !e.IsDirectory && ImageExtensions.Contains(Path.GetExtension(e.FileName).ToLowerInvariant())).ToList();
        }

        private static Bitmap ReadImage(ZipEntry Entry)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Entry.Extract(ms);
                ms.Position = 0;
                using (Image img = Image.FromStream(ms))
                {
                    // A new bitmap has GDI+'s 96 dpi, which Helper.FixedSize divides by; libgdiplus leaves 0.
                    Bitmap bmp = new Bitmap(img);
                    bmp.SetResolution(96f, 96f);
                    return bmp;
                }
            }
        }

        public override Bitmap GenerateThumbnail()
        {
            return GenerateThumbnail(0);
        }

        /// <summary>
        /// Returns null for a page the archive does not hold.
        /// </summary>
        public override Bitmap GenerateThumbnail(int Page)
        {
            using (ZipFile zip = ZipFile.Read(GetFileStream()))
            {
                List<ZipEntry> entries = GetImageEntries(zip);
                // Pages count from 0: with three images, 0 to 2 are valid, and -1 or 3 give null,
                // which HandlerHelper answers with 404.
                if (Page < 0 || Page >= entries.Count) return null;

                Bitmap bmp = ReadImage(entries[Page]);
                // Delete comes before insert so that the pair replaces whatever was kept for this
                // one page.
                Helper.DeleteThumbnail(FileUri, Page);
                Helper.InsertThumbnail(FileUri, Page, bmp);
                // The bitmap is returned undisposed, so the caller owns it; HandlerHelper disposes
                // it after writing the PNG.
                return bmp;
            }
        }

        public override void GenerateThumbnails()
        {
            using (ZipFile zip = ZipFile.Read(GetFileStream()))
            {
                List<ZipEntry> entries = GetImageEntries(zip);
                // Cleared once before the loop, so each image is then inserted at its index.
                Helper.DeleteThumbnailsForDocument(FileUri);
                for (int i = 0; i < entries.Count; i++)
                {
                    // Unlike the single-page path, nothing is returned here, so each bitmap is
                    // disposed as soon as it is inserted.
                    using (Bitmap bmp = ReadImage(entries[i]))
                    {
                        Helper.InsertThumbnail(FileUri, i, bmp);
                    }
                }
            }
        }

        public override int GetCount()
        {
            using (ZipFile zip = ZipFile.Read(GetFileStream()))
            {
                // Counting reads and opens the whole archive, just as a page request does.
                return GetImageEntries(zip).Count;
            }
        }
    }
}
