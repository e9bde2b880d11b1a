/*
 * Narrows ThumbnailImage's page list to the one thumbnail part of an Open XML package, so reading,
 * storing and counting all come from the base class and the count is always 0 or 1. The
 * package-level relationships part is read, the first relationship of the thumbnail type is taken,
 * and its target is looked up as an archive entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Ionic.Zip;

namespace SPThumbnailExtender.Interne
{
    /// <summary>
    /// An Open XML package (.docx, .xlsx, .pptx): its one page is the thumbnail image that the
    /// package's relationships name; a package without one has no page.
    /// </summary>
    internal class ThumbnailOpenXML : ThumbnailImage
    {
        private const string ThumbnailRelationship = "http://schemas.openxmlformats.org/package/2006/relationships/metadata/thumbnail";
        private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";

        public ThumbnailOpenXML(Uri FileURI) : base(FileURI) { }
        public ThumbnailOpenXML(Uri FileURI, int Width, int Height) : base(FileURI, Width, Height) { }

        protected override List<ZipEntry> GetImageEntries(ZipFile Zip)
        {
            List<ZipEntry> entries = new List<ZipEntry>();
            ZipEntry rels = Zip["_rels/.rels"];
            // A package without this part has no pages: GetCount gives 0 and GenerateThumbnail(0)
            // gives null.
            if (rels == null) return entries;

            XDocument doc;
            using (var reader = rels.OpenReader())
            {
                doc = XDocument.Load(reader);
            }
            XElement thumbnail = doc.Root.Elements(Relationships + "Relationship")
                .FirstOrDefault(r => (string)r.Attribute("Type") == ThumbnailRelationship);
            if (thumbnail == null) return entries;

            // Targets are package paths that may start with "/", as in "/docProps/thumbnail.jpeg",
            // while entry names do not, so the slash is trimmed. The base class's extension filter
            // is not applied to this entry.
            ZipEntry entry = Zip[((string)thumbnail.Attribute("Target")).TrimStart('/')];
            if (entry != null) entries.Add(entry);
            return entries;
        }
    }
}
