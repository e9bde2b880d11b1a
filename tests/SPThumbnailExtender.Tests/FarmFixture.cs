/*
 * Builds a throwaway farm under the temp folder: a new root whose Docs library is seeded with
 * sample documents, plus a farm.properties file of settings. It then starts the SQL Server and web
 * host stub programs under mono, and they inherit the environment variables naming the root and
 * port. Each start waits until the server's port accepts connections. xUnit builds one instance
 * for the whole "Farm" collection, so every test in it shares the same files and database. Tests
 * reach the farm through Get (HTTP), ThumbnailIds (direct SQL), RunTimerService and SetProperty.
 * Dispose kills the servers and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ionic.Zip;
using Xunit;

namespace SPThumbnailExtender.Tests
{
    /// <summary>
    /// Test classes marked [Collection("Farm")] share one FarmFixture, built before their first
    /// test and disposed after their last. xUnit runs the tests of one collection one at a time, so
    /// they never touch the farm concurrently.
    /// </summary>
    [CollectionDefinition("Farm")]
    public class FarmCollection : ICollectionFixture<FarmFixture> { }

    /// <summary>
    /// Text decodes the body as UTF-8 whatever the content type. ImageSize decodes it with GDI+, so
    /// it throws when the body is not an image, such as an error page.
    /// </summary>
    public class Response
    {
        public int Status;
        public string ContentType;
        public byte[] Body;
        public string Text { get { return Encoding.UTF8.GetString(Body); } }
        public Size ImageSize { get { using (var b = new Bitmap(new MemoryStream(Body))) return b.Size; } }
    }

    /// <summary>
    /// A farm in a new folder with its documents, the SQL Server stand-in and the web front end
    /// started as the README starts them.
    /// </summary>
    public sealed class FarmFixture : IDisposable
    {
        /// <summary>
        /// SiteUrl has no trailing slash, so every path handed to Get starts with '/'. Docs is the
        /// folder of the library that the web host serves as /Docs.
        /// </summary>
        public readonly string Root, Docs, SiteUrl;
        private readonly int sqlPort;
        /// <summary>
        /// A format string whose {0} appears twice. For program "SqlServer" and configuration
        /// "Debug" it gives &lt;repo&gt;/stubs/SqlServer/bin/Debug/net48/SqlServer.exe, so the
        /// stubs are taken from the same build configuration as the tests.
        /// </summary>
        private readonly string bin;
        private readonly List<Process> servers = new List<Process>();

        public FarmFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // With the tests built to bin/<configuration>/net48/, the parent of the base directory
            // is named after the configuration, e.g. Debug.
            string configuration = new DirectoryInfo(dir).Parent.Name;
            while (!File.Exists(Path.Combine(dir, "SPThumbnailExtender.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            bin = Path.Combine(dir, "stubs", "{0}", "bin", configuration, "net48", "{0}.exe");

            // A new GUID folder per fixture keeps runs from sharing documents, properties or the
            // database file.
            Root = Path.Combine(Path.GetTempPath(), "spfarm-" + Guid.NewGuid().ToString("N"));
            Docs = Path.Combine(Root, "site", "Docs");
            Directory.CreateDirectory(Docs);
            int port = FreePort();
            sqlPort = FreePort();
            SiteUrl = "http://localhost:" + port;
            // Child processes started with UseShellExecute false inherit this process's
            // environment. This is how both stubs and the timer service find the root and the
            // port.
            Environment.SetEnvironmentVariable("SPFARM", Root);
            Environment.SetEnvironmentVariable("SPFARM_PORT", port.ToString());
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            // The stub SQL server listens on sqlPort; ThumbnailIds connects with the same
            // credentials and database name.
            SetProperty("SPThumbnailExtender.ConnectionString", "Server=localhost," + sqlPort + ";User ID=sa;Password=sa;Database=thumbnails");
            SetProperty("SPThumbnailExtender.ServiceApplication", "Search Service Application");
            SetProperty("SPThumbnailExtender.ContentSource", "Local SharePoint sites");

            // Three pages, so J7 expects three stored thumbnails for it.
            File.WriteAllBytes(Path.Combine(Docs, "report.pdf"), Pdf(3));
            // A 62-second, 160x120 WMV2 test pattern at 5 frames per second. J7 expects four
            // thumbnails from it.
            Ffmpeg("-f lavfi -i testsrc=duration=62:size=160x120:rate=5 -c:v wmv2 \"" + Path.Combine(Docs, "clip.wmv") + "\"");
            // Two image entries, one of them in a subfolder, and one one-byte non-image. The zip
            // tests count 2 images, and n=1 is the 200x300 JPEG.
            File.WriteAllBytes(Path.Combine(Docs, "images.zip"), Zip(new Dictionary<string, byte[]> {
                { "one.png", Image(320, 240, ImageFormat.Png) }, { "readme.txt", new byte[] { 1 } }, { "sub/two.jpg", Image(200, 300, ImageFormat.Jpeg) } }));
            File.WriteAllBytes(Path.Combine(Docs, "withthumb.docx"), OpenXml(true));
            File.WriteAllBytes(Path.Combine(Docs, "nothumb.docx"), OpenXml(false));
            // Built the same way as withthumb.docx, with a word/document.xml part, so only the
            // extension differs.
            File.WriteAllBytes(Path.Combine(Docs, "slides.pptx"), OpenXml(true));
            // A zip holding only a one-byte FixedDocumentSequence.fdseq, not a readable XPS
            // document.
            File.WriteAllBytes(Path.Combine(Docs, "doc.xps"), Zip(new Dictionary<string, byte[]> { { "FixedDocumentSequence.fdseq", new byte[] { 1 } } }));
            File.WriteAllText(Path.Combine(Docs, "notes.txt"), "no generator handles this");
            // Placed at the site root rather than in Docs; the HTML snapshot tests draw it.
            File.WriteAllText(Path.Combine(Root, "site", "page.html"), "<html><body><h1>Hello</h1></body></html>");

            // The database file lives inside Root, so Dispose removes it as well. The SQL stub is
            // started and waited for before the web host starts.
            servers.Add(Start("SqlServer", sqlPort + " \"" + Path.Combine(Root, "thumbnails.db") + "\""));
            WaitForPort(sqlPort);
            servers.Add(Start("WebHost", ""));
            WaitForPort(port);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException for a process that has already exited, and
            // that case is ignored. A failed delete with IOException leaves the folder in the temp
            // directory.
            foreach (Process p in servers) { try { p.Kill(); } catch (InvalidOperationException) { } }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Sets a farm property, or removes it when value is null.</summary>
        public void SetProperty(string key, string value)
        {
            // Every line beginning with "key=" is dropped and the new pair appended, so a changed
            // key moves to the end. The '=' keeps key "A" from matching a line "AB=…". A null
            // value only removes the key.
            string file = Path.Combine(Root, "farm.properties");
            var lines = File.Exists(file) ? File.ReadAllLines(file).Where(l => !l.StartsWith(key + "=")).ToList() : new List<string>();
            if (value != null) lines.Add(key + "=" + value);
            File.WriteAllLines(file, lines);
        }

        public string RunTimerService()
        {
            // Standard output is redirected only for TimerService (see Start). Reading to the end
            // before WaitForExit keeps a full pipe from blocking the child. The whole log is
            // returned so tests can look for its "Done …" lines.
            using (Process p = Start("TimerService", ""))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public Response Get(string pathAndQuery)
        {
            // Timeout is 120 seconds for slow renders. A WebException that carries a response,
            // such as a 404 or a 500, becomes an ordinary Response so tests can check Status.
            // Timeouts and refused connections have no response and propagate.
            var request = (HttpWebRequest)WebRequest.Create(SiteUrl + pathAndQuery);
            request.Timeout = 120000;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                return new Response { Status = (int)response.StatusCode, ContentType = response.ContentType, Body = ms.ToArray() };
            }
        }

        /// <summary>The IDs of a document's stored thumbnails, in page order.</summary>
        public List<Guid> ThumbnailIds(string url)
        {
            // The fixture queries the stub SQL server directly. FileUrl is matched exactly against
            // Uri.AbsoluteUri of the given URL, and a document with no record gives an empty list.
            using (var cn = new SqlConnection("Server=localhost," + sqlPort + ";User ID=sa;Password=sa;Database=thumbnails"))
            using (var cmd = new SqlCommand("select Thumbnail.ID from Thumbnail inner join Documents on Thumbnail.DocumentID=Documents.ID where Documents.FileUrl=@FileUrl order by PageNumber", cn))
            {
                cn.Open();
                cmd.Parameters.AddWithValue("@FileUrl", new Uri(url).AbsoluteUri);
                var ids = new List<Guid>();
                using (var reader = cmd.ExecuteReader()) while (reader.Read()) ids.Add(reader.GetGuid(0));
                return ids;
            }
        }

        private Process Start(string program, string arguments)
        {
            // The program name fills both {0} slots of bin. The arguments follow the quoted exe
            // path.
            var psi = new ProcessStartInfo("mono", "\"" + string.Format(bin, program) + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = program == "TimerService" };
            return Process.Start(psi);
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port. The port is read and released for a
            // server to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Up to 300 tries 100 ms apart, about 30 seconds, before giving up with
            // TimeoutException. The first accepted connection returns at once.
            for (int i = 0; i < 300; i++)
            {
                try { using (new TcpClient("localhost", port)) return; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new TimeoutException("Nothing listens on port " + port);
        }

        public static void Ffmpeg(string arguments)
        {
            // "-v error" prints only errors and "-y" overwrites an existing output file. The exit
            // code is not checked.
            using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments) { UseShellExecute = false })) p.WaitForExit();
        }

        public static byte[] Image(int width, int height, ImageFormat format)
        {
            using (var b = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                // An orange ellipse touching all four edges of a steel-blue background.
                using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.SteelBlue); g.FillEllipse(Brushes.Orange, 0, 0, width, height); }
                b.Save(ms, format);
                return ms.ToArray();
            }
        }

        public static byte[] Zip(Dictionary<string, byte[]> entries)
        {
            using (var zip = new ZipFile())
            using (var ms = new MemoryStream())
            {
                // Entries are added in the dictionary's enumeration order, and a '/' in a name
                // makes a folder inside the zip.
                foreach (var e in entries) zip.AddEntry(e.Key, e.Value);
                zip.Save(ms);
                return ms.ToArray();
            }
        }

        private static byte[] OpenXml(bool withThumbnail)
        {
            // A minimal package: the root relationships point to word/document.xml and, with
            // withThumbnail, to /docProps/thumbnail.jpeg as the package thumbnail. That thumbnail
            // is a 200x300 JPEG.
            string rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                + (withThumbnail ? "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/thumbnail\" Target=\"/docProps/thumbnail.jpeg\"/>" : "")
                + "</Relationships>";
            var entries = new Dictionary<string, byte[]> { { "_rels/.rels", Encoding.UTF8.GetBytes(rels) }, { "word/document.xml", Encoding.UTF8.GetBytes("<document/>") } };
            if (withThumbnail) entries.Add("docProps/thumbnail.jpeg", Image(200, 300, ImageFormat.Jpeg));
            return Zip(entries);
        }

        /// <summary>A PDF of that many 200 x 300 pt pages, each with a rectangle.</summary>
        private static byte[] Pdf(int pages)
        {
            // Object 1 is the catalog and object 2 the page tree. Page i is object 3+2i and its
            // content stream is 4+2i. For 3 pages the kids are "3 0 R 5 0 R 7 0 R", with contents
            // 4, 6 and 8.
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (3 + 2 * i) + " 0 R")) + "] /Count " + pages + " >>" };
            for (int i = 0; i < pages; i++)
            {
                // Fills blue (0 0 1 rg) a 40 x 200 pt bar at x = 20+40i, y = 20. Page 0 covers x
                // 20–60, page 1 covers 60–100 and page 2 covers 100–140, so each page can be told
                // apart.
                string content = "0 0 1 rg " + (20 + 40 * i) + " 20 40 200 re f";
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] /Contents " + (4 + 2 * i) + " 0 R >>");
                // Length counts characters, which equals bytes because the content is ASCII.
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // The byte offset of each object, read from the builder length before the object
                // is appended. This holds because every character is ASCII, one byte each.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // Entry 0 is the free-list head, then one 20-byte entry per object. 3 pages give 8
            // objects and a Size of 9.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            // startxref holds the offset of the "xref" keyword, taken before the table was
            // appended.
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
