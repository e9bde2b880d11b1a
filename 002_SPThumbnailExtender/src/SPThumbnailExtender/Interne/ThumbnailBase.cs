using System;
using System.Drawing;
using System.IO;
using Microsoft.SharePoint;

namespace SPThumbnailExtender.Interne
{
    /// <summary>
    /// Base of the thumbnail generators: one per document type, each giving the pages of one
    /// document as images of Width x Height.
    /// </summary>
    internal abstract class ThumbnailBase
    {
        public Uri FileUri { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        protected ThumbnailBase(Uri FileUri) : this(FileUri, Helper.Img_Width, Helper.Img_Height) { }

        protected ThumbnailBase(Uri FileUri, int Width, int Height)
        {
            this.FileUri = FileUri;
            this.Width = Width;
            this.Height = Height;
        }

        public abstract Bitmap GenerateThumbnail();
        public abstract Bitmap GenerateThumbnail(int Page);
        public abstract void GenerateThumbnails();
        public abstract int GetCount();

        /// <summary>
        /// The document's bytes, read through SharePoint into memory so that the stream can seek.
        /// </summary>
        protected Stream GetFileStream()
        {
            MemoryStream ms = new MemoryStream();
            using (SPSite ST = new SPSite(FileUri.AbsoluteUri))
            {
                using (SPWeb WEB = ST.OpenWeb())
                {
                    using (Stream s = WEB.GetFile(FileUri.AbsoluteUri).OpenBinaryStream())
                    {
                        s.CopyTo(ms);
                    }
                }
            }
            ms.Position = 0;
            return ms;
        }
    }
}
