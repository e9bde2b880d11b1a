using System;
using System.IO;

namespace SPThumbnailExtender.Interne
{
    /// <summary>
    /// Chooses the thumbnail generator by the document's extension.
    /// </summary>
    internal static class ThumbnailFactory
    {
        /// <summary>
        /// Returns null for a type that no generator handles.
        /// </summary>
        internal static ThumbnailBase GenerateThumbnail(Uri FileUri)
        {
            switch (Path.GetExtension(FileUri.AbsolutePath).ToLowerInvariant())
            {
                case ".pdf":
                    return new ThumbnailPDF(FileUri);
                case ".wmv":
                    return new ThumbnailWMV(FileUri);
                case ".htm":
                case ".html":
                case ".aspx":
                    return new ThumbnailHtml(FileUri);
                case ".docx":
                case ".xlsx":
                case ".pptx":
                    return new ThumbnailOpenXML(FileUri);
                case ".zip":
                    return new ThumbnailImage(FileUri);
                default:
                    return null;
            }
        }
    }
}
