/*
 * Calls the library's thumbnail generators and Helper methods inside the test process against the
 * shared farm. The fixture has already started the SQL and web host stubs and set the farm's
 * environment variables in this process. Tests that change a farm property put it back in a
 * finally block, so later tests see the default. Checks read the database through Helper or the
 * fixture's ThumbnailIds.
 */
using System;
using System.Drawing;
using System.IO;
using SPThumbnailExtender.Interne;
using Xunit;

namespace SPThumbnailExtender.Tests
{
    /// <summary>The rules that the jobs rest on, called in the test's own process.</summary>
    [Collection("Farm")]
    public class RuleTests
    {
        private readonly FarmFixture farm;

        public RuleTests(FarmFixture farm) { this.farm = farm; }

        [Theory]
        [InlineData("report.PDF", typeof(ThumbnailPDF))]
        [InlineData("clip.wmv", typeof(ThumbnailWMV))]
        [InlineData("page.htm", typeof(ThumbnailHtml))]
        [InlineData("page.HTML", typeof(ThumbnailHtml))]
        [InlineData("default.aspx", typeof(ThumbnailHtml))]
        [InlineData("book.xlsx", typeof(ThumbnailOpenXML))]
        [InlineData("slides.pptx", typeof(ThumbnailOpenXML))]
        [InlineData("images.Zip", typeof(ThumbnailImage))]
        [InlineData("notes.txt", null)]
        [InlineData("doc.xps", null)]
        public void FactoryChoosesTheGeneratorByExtension(string file, Type expected)
        {
            // Several of these names are not in Docs, so the choice rests on the extension alone,
            // whatever its case. Extensions with no generator, .txt and .xps here, give null.
            ThumbnailBase generator = ThumbnailFactory.GenerateThumbnail(new Uri(farm.SiteUrl + "/Docs/" + file));
            Assert.Equal(expected, generator == null ? null : generator.GetType());
        }

        [Fact]
        public void FixedSizeFitsInsideTheBoxAndCountsTheDpiRatio()
        {
            using (var tall = new Bitmap(1000, 2000))
            using (var wideDpi = new Bitmap(1000, 500))
            {
                tall.SetResolution(96, 96);
                wideDpi.SetResolution(200, 100);
                // 1000x2000 at 96 dpi into 800x600: the height limits the scale to 600/2000 = 0.3,
                // giving 300x600.
                using (Image a = Helper.FixedSize(tall, 800, 600)) Assert.Equal(new Size(300, 600), a.Size);
                // A horizontal dpi twice the vertical one halves the width's weight, so 1000x500
                // counts as 500x500. That square fills the box's height at 600x600.
                using (Image b = Helper.FixedSize(wideDpi, 800, 600)) Assert.Equal(new Size(600, 600), b.Size);
            }
        }

        [Theory]
        [InlineData("1", 640, 320)]
        [InlineData("3", 1024, 512)]
        [InlineData("4", 1280, 640)]
        [InlineData("9", 800, 400)]
        [InlineData(null, 800, 400)]
        public void StoredThumbnailIsFittedToTheResolutionSetting(string resolution, int width, int height)
        {
            // Each row gets its own document; the null row's name is "resolution-.png". No file of
            // that name exists.
            Uri uri = new Uri(farm.SiteUrl + "/Docs/resolution-" + resolution + ".png");
            // The setting is in force while InsertThumbnail stores the image and is removed right
            // after, so the size is fixed at storing time, not when read back. The 2:1 source
            // fills each 2:1 box exactly.
            farm.SetProperty("SPThumbnailExtender.Resolution", resolution);
            try
            {
                using (var noise = new Bitmap(2000, 1000))
                {
                    noise.SetResolution(96, 96);
                    var random = new Random(1);
                    // Every fourth pixel each way gets a random colour. Seed 1 makes the image the
                    // same on every run.
                    for (int y = 0; y < 1000; y += 4) for (int x = 0; x < 2000; x += 4) noise.SetPixel(x, y, Color.FromArgb(random.Next()));
                    Helper.InsertThumbnail(uri, 0, noise);
                }
            }
            finally { farm.SetProperty("SPThumbnailExtender.Resolution", null); }

            Bitmap stored;
            Helper.GetThumbnail(uri, 0, out stored);
            using (stored) Assert.Equal(new Size(width, height), stored.Size);
            Assert.Equal(1, Helper.GetCacheThumbnailCount(uri));
            // Deleting the thumbnails removes them but keeps the document's record.
            Helper.DeleteThumbnailsForDocument(uri);
            Assert.Equal(0, Helper.GetCacheThumbnailCount(uri));
            Assert.True(Helper.IsDocumentExistInDatabase(uri));
        }

        [Fact]
        public void DocumentNeedsUpdateUntilStoredAndAgainOnceChanged()
        {
            string file = Path.Combine(farm.Docs, "update.txt");
            File.WriteAllText(file, "x");
            // Written five minutes ago, before anything is stored.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-5));
            Uri uri = new Uri(farm.SiteUrl + "/Docs/update.txt");

            Assert.True(Helper.IsDocumentNeedUpdate(uri));
            Assert.Null(Helper.GetDocumentDate(uri));
            // Passing true creates the record; the call without it then finds the same ID. Once
            // stored, the document's date is set and it no longer needs an update.
            Guid id = Helper.GetDocumentID(uri, true);
            Assert.Equal(id, Helper.GetDocumentID(uri));
            Assert.NotNull(Helper.GetDocumentDate(uri));
            Assert.False(Helper.IsDocumentNeedUpdate(uri));

            // A write time later than the stored date makes it need an update again.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(5));
            Assert.True(Helper.IsDocumentNeedUpdate(uri));

            // Changed after it was stored, then stored again: up to date.
            System.Threading.Thread.Sleep(2000);
            File.SetLastWriteTime(file, DateTime.Now.AddSeconds(-1));
            Assert.True(Helper.IsDocumentNeedUpdate(uri));
            using (var page = new Bitmap(40, 30))
            {
                page.SetResolution(96, 96);
                Helper.InsertThumbnail(uri, 0, page);
            }
            Assert.False(Helper.IsDocumentNeedUpdate(uri));

            // A record whose site is gone is kept for 30 days.
            Uri gone = new Uri("http://localhost:1/Docs/update.txt");
            // Port 1 is not the farm's site; the document needs an update only until a record for
            // it exists.
            Assert.True(Helper.IsDocumentNeedUpdate(gone));
            Helper.GetDocumentID(gone, true);
            Assert.False(Helper.IsDocumentNeedUpdate(gone));
        }

        [Fact]
        public void PdfThumbnailWithoutPageIsTheFirstPage()
        {
            // A copy under a new name, so that thumbnails J7 may have stored for report.pdf do not
            // count here.
            File.Copy(Path.Combine(farm.Docs, "report.pdf"), Path.Combine(farm.Docs, "first.pdf"), true);
            // The first page's bar crosses this point, the second page's does not (the page is drawn turned).
            using (Bitmap page = new ThumbnailPDF(new Uri(farm.SiteUrl + "/Docs/first.pdf")).GenerateThumbnail())
                Assert.Equal(Color.Blue.ToArgb(), page.GetPixel(480, 460).ToArgb());
            // Generating the single image also stores one thumbnail for the document.
            Assert.Single(farm.ThumbnailIds(farm.SiteUrl + "/Docs/first.pdf"));
        }

        [Fact]
        public void HtmlPageThatNeverCompletesIsStoredAfterItsWait()
        {
            Uri uri = new Uri(farm.SiteUrl + "/page.html");
            // Storing finishes after GenerateThumbnails returns, so the test polls once a second
            // for up to 60 seconds.
            new ThumbnailHtml(uri).GenerateThumbnails();
            for (int i = 0; i < 60 && Helper.GetCacheThumbnailCount(uri) == 0; i++) System.Threading.Thread.Sleep(1000);
            Assert.Equal(1, Helper.GetCacheThumbnailCount(uri));
        }

        [Fact]
        public void WmvStopsAtTheNbPageSetting()
        {
            Uri uri = new Uri(farm.SiteUrl + "/Docs/short.wmv");
            FarmFixture.Ffmpeg("-f lavfi -i testsrc=duration=50:size=160x120:rate=5 -c:v wmv2 \"" + Path.Combine(farm.Docs, "short.wmv") + "\"");
            var wmv = new ThumbnailWMV(uri);
            // The 50-second clip gives 3 where the 62-second clip of J7 gives 4.
            Assert.Equal(3, wmv.GetCount());

            farm.SetProperty("SPThumbnailExtender.NbPage", "2");
            try { wmv.GenerateThumbnails(); }
            finally { farm.SetProperty("SPThumbnailExtender.NbPage", null); }
            // NbPage 2 stops the run after two of the three frames.
            Assert.Equal(2, Helper.GetCacheThumbnailCount(uri));
        }

        [Fact]
        public void SearchTimerJobLeavesUpToDateDocumentsAlone()
        {
            foreach (string name in new[] { "kept.zip", "changed.zip" })
            {
                File.WriteAllBytes(Path.Combine(farm.Docs, name), FarmFixture.Zip(new System.Collections.Generic.Dictionary<string, byte[]> {
                    { "a.png", FarmFixture.Image(40, 30, System.Drawing.Imaging.ImageFormat.Png) } }));
                File.SetLastWriteTime(Path.Combine(farm.Docs, name), DateTime.Now.AddMinutes(-5));
                // Both are stored directly while their files are five minutes old.
                new ThumbnailImage(new Uri(farm.SiteUrl + "/Docs/" + name)).GenerateThumbnails();
            }
            // Only changed.zip gets a write time later than its stored date.
            File.SetLastWriteTime(Path.Combine(farm.Docs, "changed.zip"), DateTime.Now.AddMinutes(5));
            var kept = farm.ThumbnailIds(farm.SiteUrl + "/Docs/kept.zip");
            var changed = farm.ThumbnailIds(farm.SiteUrl + "/Docs/changed.zip");

            farm.RunTimerService();
            Assert.Equal(kept, farm.ThumbnailIds(farm.SiteUrl + "/Docs/kept.zip"));
            // The timer run regenerates only changed.zip: kept.zip keeps the same thumbnail IDs,
            // while changed.zip gets new ones, still just one for its single image.
            Assert.NotEqual(changed, farm.ThumbnailIds(farm.SiteUrl + "/Docs/changed.zip"));
            Assert.Single(farm.ThumbnailIds(farm.SiteUrl + "/Docs/changed.zip"));
        }
    }
}
