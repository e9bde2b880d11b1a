/*
 * End-to-end tests that request the handler pages under /_layouts/SPThumbnailExtender/ from the
 * fixture's web host and check content type, image size, text or status. They also run the
 * timer-service stub and read stored thumbnails straight from the database. They share one farm
 * with RuleTests, so files they add to Docs (Q&A.docx, hidden.pdf, queued.zip) remain for the
 * tests that follow.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SPThumbnailExtender.Tests
{
    /// <summary>Each job from its start, through the web front end and the timer service.</summary>
    [Collection("Farm")]
    public class JobTests
    {
        /// <summary>
        /// Reached through the site's _layouts link into the layouts folder that the host filled at
        /// start.
        /// </summary>
        private const string Layouts = "/_layouts/SPThumbnailExtender/";
        private readonly FarmFixture farm;

        public JobTests(FarmFixture farm) { this.farm = farm; }

        [Fact]
        public void J1_DocumentThumbnailComesFromTheViewerOrFallsBackToNoThumbnail()
        {
            // The 200x300 embedded thumbnail comes back at exactly the requested 300x200, so this
            // handler does not keep the aspect ratio (compare J5's 80x120).
            Response docx = farm.Get(Layouts + "MobileGenericHandler.ashx?doc=/Docs/withthumb.docx&w=300&h=200");
            Assert.Equal("image/jpeg", docx.ContentType);
            Assert.Equal(new System.Drawing.Size(300, 200), docx.ImageSize);
            Assert.Equal(new System.Drawing.Size(300, 200), farm.Get(Layouts + "MobileGenericHandler.ashx?doc=/Docs/slides.pptx&w=300&h=200").ImageSize);

            // A name with '&' reaches the viewer whole.
            File.Copy(Path.Combine(farm.Docs, "withthumb.docx"), Path.Combine(farm.Docs, "Q&A.docx"), true);
            // %26 keeps '&' inside the doc value, "/Docs/Q&A.docx", instead of ending the
            // parameter there.
            Assert.Equal(new System.Drawing.Size(300, 200), farm.Get(Layouts + "MobileGenericHandler.ashx?doc=/Docs/Q%26A.docx&w=300&h=200").ImageSize);

            // The XPS handler fails here (no WPF): the embedded no-thumbnail image is served.
            Response xps = farm.Get(Layouts + "MobileGenericHandler.ashx?doc=/Docs/doc.xps&w=300&h=200");
            Assert.Equal(200, xps.Status);
            // The tests take 320x240 as the size of the no-thumbnail image; J2 checks it too.
            Assert.Equal(new System.Drawing.Size(320, 240), xps.ImageSize);
        }

        [Fact]
        public void J2_WebPageSnapshotIsCachedAndNoUrlGivesNoThumbnail()
        {
            // The page URL is passed unencoded; it holds no '&', so the html value runs up to
            // &width.
            Response page = farm.Get(Layouts + "MobileHTMLHandler.ashx?html=" + farm.SiteUrl + "/page.html&width=300&height=200");
            Assert.Equal("image/png", page.ContentType);
            Assert.Equal(new System.Drawing.Size(300, 200), page.ImageSize);
            string cached = Path.Combine(farm.Root, "site", "_layouts", "SPThumbnailExtender", "CachedHTML");
            Assert.True(File.Exists(Path.Combine(cached, "localhost_page.html-300x200.png")));

            // The same page with a query string is a page of its own.
            farm.Get(Layouts + "MobileHTMLHandler.ashx?html=" + farm.SiteUrl + "/page.html?v=2&width=300&height=200");
            Assert.Equal(2, Directory.GetFiles(cached).Length);

            // A page of no site of the farm is not drawn.
            Assert.Equal(new System.Drawing.Size(320, 240), farm.Get(Layouts + "MobileHTMLHandler.ashx?html=http://localhost:1/page.html&width=300&height=200").ImageSize);

            Assert.Equal(new System.Drawing.Size(320, 240), farm.Get(Layouts + "MobileHTMLHandler.ashx?html=&width=300&height=200").ImageSize);
        }

        [Fact]
        public void J4_ZipGivesItsImageCountAndEachImage()
        {
            // Only the two image entries count; readme.txt does not.
            Assert.Equal("2", farm.Get(Layouts + "MobileZipHandler.ashx?zip=/Docs/images.zip&count=true").Text);
            // n=1 is sub/two.jpg, 200x300, fitted into 100x100: the scale is 100/300, and 200 ×
            // 1/3 = 66.7 is cut to 66.
            Assert.Equal(new System.Drawing.Size(66, 100), farm.Get(Layouts + "MobileZipHandler.ashx?zip=/Docs/images.zip&n=1&width=100&height=100").ImageSize);
            Assert.Equal(new System.Drawing.Size(320, 240), farm.Get(Layouts + "MobileZipHandler.ashx?zip=" + farm.SiteUrl + "/Docs/images.zip&n=0").ImageSize);
            // n counts from 0 over the two images, so n=2 is past the end.
            Assert.Equal(404, farm.Get(Layouts + "MobileZipHandler.ashx?zip=/Docs/images.zip&n=2").Status);
        }

        [Fact]
        public void J5_OpenXmlGivesItsThumbnailOrNone()
        {
            Assert.Equal("1", farm.Get(Layouts + "MobileOpenXmlHandler.ashx?oxml=/Docs/withthumb.docx&count=true").Text);
            // The 200x300 thumbnail fitted into 120x120: the scale is 120/300 = 0.4, giving
            // 80x120.
            Assert.Equal(new System.Drawing.Size(80, 120), farm.Get(Layouts + "MobileOpenXmlHandler.ashx?oxml=/Docs/withthumb.docx&width=120&height=120").ImageSize);
            Assert.Equal("0", farm.Get(Layouts + "MobileOpenXmlHandler.ashx?oxml=/Docs/nothumb.docx&count=true").Text);
            Assert.Equal(404, farm.Get(Layouts + "MobileOpenXmlHandler.ashx?oxml=/Docs/nothumb.docx").Status);
        }

        [Fact]
        public void J6_GalleryLinksEveryPageByUrlAndByListItem()
        {
            string byUrl = farm.Get(Layouts + "ThumbSilverlight.aspx?doc=" + farm.SiteUrl + "/Docs/report.pdf").Text;
            // Three img tags with n = 0, 1 and 2 for the three-page PDF. The doc parameter is the
            // site-relative path in URL-encoded form, even though the request gave a full URL.
            Assert.Equal(new[] { "0", "1", "2" }, Regex.Matches(byUrl, "<img  src=\"[^\"]*MobileGenericHandler.ashx\\?[^\"]*doc=%2fDocs%2freport.pdf&n=(\\d)\"").Cast<Match>().Select(m => m.Groups[1].Value));

            // The README's way to a list's ID and an item's ID.
            string listId;
            // The list ID is the lowercase hex MD5 of "Docs". The item ID is the 1-based position
            // of the name among Docs' file names in ordinal order. Files added by earlier tests
            // shift it: Q&A.docx sorts first because uppercase letters come before lowercase ones.
            using (var md5 = MD5.Create()) listId = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes("Docs")).Select(b => b.ToString("x2")));
            int itemId = Directory.GetFiles(farm.Docs).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList().IndexOf("report.pdf") + 1;
            Assert.Equal(byUrl, farm.Get(Layouts + "ThumbSilverlight.aspx?source=" + listId + "&id=" + itemId).Text);

            // A document that the visitor may not read (not readable by others here) gets no gallery.
            string hidden = Path.Combine(farm.Docs, "hidden.pdf");
            File.Copy(Path.Combine(farm.Docs, "report.pdf"), hidden, true);
            System.Diagnostics.Process.Start("chmod", "600 \"" + hidden + "\"").WaitForExit();
            Assert.DoesNotContain("<img", farm.Get(Layouts + "ThumbSilverlight.aspx?doc=" + farm.SiteUrl + "/Docs/hidden.pdf").Text);
        }

        [Fact]
        public void J7_SearchTimerJobStoresEveryPageOfEachDocument()
        {
            string log = farm.RunTimerService();
            Assert.Contains("Done ThumbnailExtenderTimerJob", log);
            // One stored thumbnail per page or frame: 3 for the PDF and 4 for the 62-second WMV.
            // The docx gives its one embedded thumbnail, and notes.txt gets none because no
            // generator takes .txt.
            Assert.Equal(3, farm.ThumbnailIds(farm.SiteUrl + "/Docs/report.pdf").Count);
            Assert.Equal(4, farm.ThumbnailIds(farm.SiteUrl + "/Docs/clip.wmv").Count);
            Assert.Single(farm.ThumbnailIds(farm.SiteUrl + "/Docs/withthumb.docx"));
            Assert.Empty(farm.ThumbnailIds(farm.SiteUrl + "/Docs/notes.txt"));
        }

        [Fact]
        public void J8_QueuedDocumentGetsItsThumbnailsAndItsWorkItemIsDeleted()
        {
            // Two PNGs, 40x30 and 30x40, in a document that nothing has stored yet.
            File.WriteAllBytes(Path.Combine(farm.Docs, "queued.zip"), FarmFixture.Zip(new System.Collections.Generic.Dictionary<string, byte[]> {
                { "a.png", FarmFixture.Image(40, 30, System.Drawing.Imaging.ImageFormat.Png) }, { "b.png", FarmFixture.Image(30, 40, System.Drawing.Imaging.ImageFormat.Png) } }));
            string workItems = Path.Combine(farm.Root, "workitems");

            // Not stored yet: the placeholder, the stored count 0, and a work item.
            Assert.Equal(new System.Drawing.Size(100, 100), farm.Get(Layouts + "MobileZipHandler.ashx?zip=/Docs/queued.zip&n=0&usecache=true").ImageSize);
            Assert.Equal("0", farm.Get(Layouts + "MobileZipHandler.ashx?zip=/Docs/queued.zip&count=true&usecache=true").Text);
            Assert.Single(Directory.GetFiles(workItems));

            // The timer run handles that work item and deletes its file.
            Assert.Contains("Done Thumbnail extender work item timer job", farm.RunTimerService());
            Assert.Empty(Directory.GetFiles(workItems));
            Assert.Equal("2", farm.Get(Layouts + "MobileZipHandler.ashx?zip=/Docs/queued.zip&count=true&usecache=true").Text);
            // The second image, 30x40, is stored at 450x600, keeping its 3:4 shape.
            Assert.Equal(new System.Drawing.Size(450, 600), farm.Get(Layouts + "MobileZipHandler.ashx?zip=/Docs/queued.zip&n=1&usecache=true").ImageSize);
        }
    }
}
