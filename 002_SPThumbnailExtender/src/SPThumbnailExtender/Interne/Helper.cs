/*
 * Stores page thumbnails in SQL Server tables documents and Thumbnail, keyed by the document's
 * absolute URL, and wraps SharePoint calls for farm settings, file times, existence checks and
 * queuing generation work items. Every SQL method shares one SqlConnection and runs its commands
 * under the same lock, so commands never overlap on that connection. InsertThumbnail creates the
 * document row through GetDocumentID(url, true) and stamps its InsertTime. IsDocumentNeedUpdate
 * later compares that time with the SharePoint file's modification time to decide whether to
 * regenerate. The class also provides image resizing, HTTP image download, cache-file naming and
 * stream-copy helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Data.SqlClient;
using System.Security.Principal;
using System.IO;
using System.Runtime.InteropServices;
using System.Data.Common;
using System.Data;
using SPThumbnailExtender.Interne;
using Ionic.Zip;

namespace SPThumbnailExtender.Interne
{
    /// <summary>
    /// Static, so the connection and the lock are shared by every caller in the process.
    /// </summary>
    internal static class Helper
    {
        
        /// <summary>
        /// Serialises all use of cndata. Commands on the shared connection must not run at the same
        /// time.
        /// </summary>
        private static object _oSync = new object ();
        #region variable

        //const
        internal const int Img_Width = 800;
        /// <summary>
        /// With Img_Width, this is the 800x600 box InsertThumbnail uses for resolution "2" and for
        /// a missing or unknown setting.
        /// </summary>
        internal const int Img_Height = 600;
        /// <summary>
        /// Single connection reused by all SQL methods. It is only created and opened inside
        /// GetSQLConnection.
        /// </summary>
        private static SqlConnection cndata = null;

        #endregion variable

        #region methode

        #region sql
        /// <summary>
        /// Lookup only: it returns Guid.Empty when the URL has no documents row.
        /// </summary>
        internal static Guid GetDocumentID(Uri FileUrl)
        {
            return GetDocumentID(FileUrl, false);
        }

        /// <summary>
        /// The connection is created lazily and reopened whenever it is not open, under _oSync. The
        /// connection-string farm property must be set, or GetParameter returns null and ToString
        /// throws.
        /// </summary>
        internal static SqlConnection GetSQLConnection()
        {
            // Creation and reopening happen under the same lock the queries use, so no query runs
            // while the connection is being opened.
            lock (_oSync)
            {
                if (cndata == null) cndata = new SqlConnection(GetParameter("SPThumbnailExtender.ConnectionString").ToString());
                if (cndata.State != ConnectionState.Open) cndata.Open();
            }
            return cndata;
        }

        /// <summary>
        /// With Insert true, a missing row is created and its new ID returned. With Insert false, a
        /// missing row yields Guid.Empty.
        /// </summary>
        internal static Guid GetDocumentID(Uri FileUrl, bool Insert)
        {
            SqlConnection cn = GetSQLConnection();

            // GetSQLConnection has already released the lock. It is taken again here for the
            // commands.
            lock (_oSync)
            {
                //get a command object from the connection  
                using (SqlCommand Command = new SqlCommand("select ID from documents where FileUrl=@FileUrl", cn))
                {
                    // The key is AbsoluteUri, so two Uri objects for the same absolute address
                    // find the same row.
                    Command.Parameters.AddWithValue("@FileUrl", FileUrl.AbsoluteUri);
                    object guid = null;
                    using (SqlDataReader dr = Command.ExecuteReader())
                    {
                        if (dr.Read()) guid = dr.GetSqlValue(0);
                        dr.Close();
                    }

                    // The insert does not supply ID, so the database assigns it. The recursive
                    // call reads it back and re-enters _oSync on the same thread, which Monitor
                    // allows.
                    if ((guid == null) && (Insert))
                    {
                        //add
                        using (SqlCommand cmd = new SqlCommand("insert into documents (Name, FileUrl, InsertTime) values(@FileName, @FileUrl, @InsertTime)", cn))
                        {
                            // For ".../docs/Report.pdf" the stored Name is "Report".
                            string FileName = Path.GetFileNameWithoutExtension(FileUrl.AbsolutePath);
                            cmd.Parameters.AddWithValue("@FileName", FileName);
                            cmd.Parameters.AddWithValue("@FileUrl", FileUrl.AbsoluteUri);
                            // InsertTime is UTC, as SharePoint gives the file's modification time.
                            // IsDocumentNeedUpdate compares it with that time and with DateTime.UtcNow.
                            cmd.Parameters.AddWithValue("@InsertTime", DateTime.UtcNow);
                            cmd.ExecuteNonQuery();
                            return GetDocumentID(FileUrl);
                        }
                    }
                    else
                    {
                        // Reached only when Insert is false and no row exists.
                        if (guid == null) return Guid.Empty;
                        return new Guid(guid.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the URL has no documents row. Otherwise it returns the InsertTime
        /// value.
        /// </summary>
        internal static DateTime? GetDocumentDate(Uri FileUrl)
        {
            SqlConnection cn = GetSQLConnection();
            object oDt = null;

            lock (_oSync)
            {
                //get a command object from the connection  
                using (SqlCommand Command = new SqlCommand("select InsertTime from documents where FileUrl=@FileUrl", cn))
                {
                    Command.Parameters.AddWithValue("@FileUrl", FileUrl.AbsoluteUri);
                    using (SqlDataReader dr = Command.ExecuteReader())
                    {
                        if (dr.Read()) oDt = dr.GetSqlValue(0);
                        dr.Close();
                    }
                }
            }

            if (oDt == null) return null;
            // The SQL value is turned into a DateTime by formatting it as text and parsing it
            // back.
            DateTime dt = DateTime.Parse(oDt.ToString());
            return dt;
        }

        /// <summary>
        /// bmp is never null on return. A missing page yields an embedded placeholder image instead
        /// of a database image.
        /// </summary>
        internal static void GetThumbnail(Uri FileUrl, int pageNumber, out Bitmap bmp)
        {
            SqlConnection cn = GetSQLConnection();
            lock (_oSync)
            {
                //get a command object from the connection  
                using (SqlCommand Command = new SqlCommand("select PageThumbnail from documents inner join Thumbnail on documents.id=Thumbnail.documentid where FileUrl=@FileUrl and PageNumber=@PageNumber", cn))
                {
                    Command.Parameters.AddWithValue("@FileUrl", FileUrl.AbsoluteUri);
                    Command.Parameters.AddWithValue("@PageNumber", pageNumber);
                    object oImage = null;
                    using (SqlDataReader dr= Command.ExecuteReader())
                    {
                        if (dr.Read()) oImage = dr.GetSqlValue(0);
                        dr.Close();
                    }

                    // The placeholder is loaded from an embedded resource of this assembly when no
                    // row matches both the URL and the page number.
                    if (oImage == null) bmp = new Bitmap(typeof (Helper).Assembly.GetManifestResourceStream("SPThumbnailExtender.thumbext100.png"));
                    else
                    {
                        byte[] imgBytes=((System.Data.SqlTypes.SqlBinary)(oImage)).Value;
                        // The MemoryStream is not disposed, because a GDI+ Bitmap built from a
                        // stream needs that stream for its lifetime.
                        Stream s = new MemoryStream(imgBytes);
                        bmp = new Bitmap(s);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for an unrecorded document. Only the thumbnail rows are deleted; the
        /// document row stays, and InsertThumbnail renews its InsertTime.
        /// </summary>
        internal static void DeleteThumbnailsForDocument(Uri FileUrl)
        {
            // This lookup never inserts, so an unknown URL stops here without running a delete.
            Guid DocumentID = GetDocumentID(FileUrl);
            if (DocumentID == Guid.Empty) return;

            SqlConnection cn = GetSQLConnection();
            lock (_oSync)
            {
                //get a command object from the connection  
                using (SqlCommand Command = new SqlCommand("delete from thumbnail where DocumentID=@DocumentID", cn))
                {
                    Command.Parameters.AddWithValue("@DocumentID", DocumentID);
                    Command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes a single page's thumbnail. Unknown URLs or missing pages leave the tables
        /// unchanged.
        /// </summary>
        internal static void DeleteThumbnail(Uri FileUrl, int PageNumber)
        {
            Guid DocumentID = GetDocumentID(FileUrl);
            if (DocumentID == Guid.Empty) return;

            SqlConnection cn = GetSQLConnection();
            lock (_oSync)
            {
                //get a command object from the connection  
                using (SqlCommand Command = new SqlCommand("delete from thumbnail where DocumentID=@DocumentID and PageNumber=@PageNumber", cn))
                {
                    Command.Parameters.AddWithValue("@DocumentID", DocumentID);
                    Command.Parameters.AddWithValue("@PageNumber", PageNumber);
                    Command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Resizes the page image to the configured box, stores it as PNG, and refreshes the
        /// document's InsertTime. The caller keeps ownership of Thumbnail, which is not disposed
        /// here.
        /// </summary>
        internal static void InsertThumbnail(Uri FileUrl, int PageNumber, Bitmap Thumbnail)
        {
            // A null image returns before any database row is created.
            if (Thumbnail == null) return;
            int w, h;

            string r = "";
            // The resolution farm property selects the box; for example, "3" gives 1024x768.
            if (GetParameter("SPThumbnailExtender.Resolution") != null) r = GetParameter("SPThumbnailExtender.Resolution").ToString();

            switch (r)
            {
                case "1":
                    w = 640; h = 480;
                    break;
                case "2":
                    w = Helper.Img_Width; h = Helper.Img_Height;
                    break;
                case "3":
                    w = 1024; h = 768;
                    break;
                case "4":
                    w = 1280; h = 1024;
                    break;
                default:
                    h = Helper.Img_Height; w = Helper.Img_Width;
                    break;
            }

            // The result fits inside w by h with the source aspect ratio kept. See FixedSize.
            Image imgQThumbnail = FixedSize(Thumbnail,w, h);

            // The resized copy belongs to this method, so finally disposes it even if a SQL
            // command throws.
            try
            { 
                // Creates the documents row when needed, which is why deleting only thumbnail rows
                // still works for regeneration.
                Guid DocumentID = GetDocumentID(FileUrl, true);
                SqlConnection cn = GetSQLConnection();
                lock (_oSync)
                {
                    //get a command object from the connection  
                    // The document's InsertTime becomes the time its thumbnails were last stored.
                    using (SqlCommand cmdTime = new SqlCommand("update documents set InsertTime=@InsertTime where ID=@DocumentID", cn))
                    {
                        cmdTime.Parameters.AddWithValue("@InsertTime", DateTime.UtcNow);
                        cmdTime.Parameters.AddWithValue("@DocumentID", DocumentID);
                        cmdTime.ExecuteNonQuery();
                    }
                    // The row is inserted for the page number as given, without touching other
                    // rows of the same document.
                    using (SqlCommand cmd = new SqlCommand("insert into thumbnail (DocumentID, PageNumber,PageThumbnail, ThumbnailSize) values (@DocumentID,@PageNumber, @PageThumbnail, @ThumbnailSize)", cn))
                    {
                        cmd.Parameters.AddWithValue("@DocumentID", DocumentID);
                        cmd.Parameters.AddWithValue("@PageNumber", PageNumber);
                        using (MemoryStream stream = new MemoryStream())
                        {
                            // The stored bytes are always PNG, whatever format the source had.
                            imgQThumbnail.Save(stream, ImageFormat.Png);
                            byte[] bmpPhotoArr = stream.ToArray();
                            cmd.Parameters.AddWithValue("@PageThumbnail", bmpPhotoArr);
                            // ThumbnailSize records the PNG byte count, the same value as
                            // bmpPhotoArr.Length.
                            cmd.Parameters.AddWithValue("@ThumbnailSize", stream.Length);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            finally
            {
                imgQThumbnail.Dispose();
            }
        }

        #endregion sql

        /// <summary>
        /// Opens the site and web for the URL and returns the file's last-modified time as
        /// SharePoint reports it.
        /// </summary>
        internal static DateTime GetDateTimeFile(Uri url)
        {
            using (SPSite ST = new SPSite(url.AbsoluteUri))
            {
                using (SPWeb WEB = ST.OpenWeb())
                {
                    SPFile FILE = WEB.GetFile(url.AbsoluteUri);
                     DateTime dt = FILE.TimeLastModified == DateTime.MinValue ? FILE.TimeCreated : FILE.TimeLastModified;
                    return FILE.TimeLastModified;
                }
            }
        }

        /// <summary>
        /// Retourn une bitmap à partir d'une url
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="bmp"></param>
        internal static void GetBitmapFromUri(Uri uri,out Bitmap bmp)
        {
            // Any failure here, such as a network error, an HTTP error status or bytes that are
            // not an image, makes bmp null instead of throwing.
            try
            {                
                // The request is sent with the process's default credentials, so the target must
                // accept that identity.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);

                // US-CERT security issue: define Credentials
                request.Credentials = System.Net.CredentialCache.DefaultCredentials;

                // Get the response.
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    // Crée un flux à partir de la réponse
                    Stream ReceiveStream = response.GetResponseStream();

                    // The body is copied in 16 KB chunks into memory, so the Bitmap still has its
                    // data after the response is disposed.
                    MemoryStream MemStream = new MemoryStream();
                    BinaryReader breader = new BinaryReader(ReceiveStream);
                    BinaryWriter bwriter = new BinaryWriter(MemStream);
                    byte[] bbuffer = new byte[16384];

                    int amountRead;
                    while ((amountRead = breader.Read(bbuffer, 0, bbuffer.Length)) > 0)
                    {
                        bwriter.Write(bbuffer, 0, amountRead);
                    }
                    bwriter.Flush();

                    // The copy leaves the position at the end, so it is rewound before GDI+ reads
                    // the image.
                    MemStream.Position = 0;
                    bmp = new Bitmap(MemStream);
                }
            }
            catch
            {
                bmp = null ;
            }
        }

        /// <summary>
        /// Fonction qui permet de redimensionner une taille d'image
        /// </summary>
        /// <param name="imgPhoto">L'image à redimensionner</param>
        /// <param name="Width">La largeur maximum souhaité</param>
        /// <param name="Height">La hauteur maximum souhaité</param>
        /// <returns>Image redimensionné</returns>
        internal static Image FixedSize(Image imgPhoto, int Width, int Height)
        {
            // This ratio corrects for non-square pixels by stretching or shrinking the width; at
            // 96x96 dpi it is 1.
            float verticalResolution = imgPhoto.VerticalResolution / imgPhoto.HorizontalResolution;
            int sourceWidth = (int)(imgPhoto.Width * verticalResolution);
            int sourceHeight = imgPhoto.Height;

            int destX = 0;
            int destY = 0;
            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;
            // Each ratio is the scale that would make that side fill the box exactly.
            nPercentW = ((float)Width / (float)sourceWidth);
            nPercentH = ((float)Height / (float)sourceHeight);

            // The smaller ratio wins, so both sides fit. For a 1000x500 image in an 800x600 box,
            // W=0.8 and H=1.2, so the scale is 0.8 and the result is 800x400.
            if (nPercentH < nPercentW)
            {
                nPercent = nPercentH;
                destX = System.Convert.ToInt16((Width - (sourceWidth * nPercent)) / 2);
            }
            else
            {
                nPercent = nPercentW;
                destY = System.Convert.ToInt16((Height - (sourceHeight * nPercent)) / 2);
            }

            // The scale can exceed 1, so a small image is enlarged. For example, 400x300 in an
            // 800x600 box becomes 800x600.
            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);

            //On crée une image 24bits avec la taille de l'image redimensionnée
            Bitmap bmPhoto = new Bitmap(destWidth, destHeight,System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // The output is marked 96 dpi, whatever the source resolution.
            bmPhoto.SetResolution(96f, 96f); 

            //On crée un objet graphics à partir de l'image en 24bits
            System.Drawing.Graphics grPhoto = System.Drawing.Graphics.FromImage(bmPhoto);
            // Areas the drawn image does not cover stay white, because the 24-bit format has no
            // transparency.
            grPhoto.Clear(Color.White);
            grPhoto.InterpolationMode = InterpolationMode.HighQualityBicubic;
            grPhoto.SmoothingMode = SmoothingMode.HighSpeed;
            // The source is drawn over the whole output bitmap, which already has the scaled size.
            grPhoto.DrawImage(imgPhoto,
                new Rectangle(0, 0, destWidth, destHeight));
            grPhoto.Dispose();
            //On retourne l'image redimensionné
            return bmPhoto;
        }

        /// <summary>
        /// Constuit le chemin d'un thumbnail à partir d'une url
        /// </summary>
        /// <param name="url"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        internal static string GetSourceFilename(string url, int width, int height, int iPage, string extension)
        {
            // The name is built from the host and path so that different documents get different
            // cache files.
            Uri uri = new Uri(url);
            string filename = uri.Host.Replace(".", "_") + uri.LocalPath.Replace("/", "_");
            filename += string.Format("-P{0}-{1}x{2}", iPage > 0 ? iPage.ToString() : "%d", width, height) + extension;
            string pathImg = GetPath(extension) + filename;

            return pathImg;
        }

        /// <summary>
        /// Returns one folder per extension, e.g. ".png" maps to "CachedPNG\". The folder is
        /// created on first use, and the path ends with a directory separator so a file name can be appended.
        /// </summary>
        internal static string GetPath(string extension)
        {

            // The cache root is the SPThumbnailExtender folder under the SharePoint setup path's
            // Template\Layouts.
            string path = SPUtility.GetGenericSetupPath(@"Template\Layouts\SPThumbnailExtender");
            path = Path.Combine(path, "Cached" + extension.Replace(".", "").ToUpper()) + Path.DirectorySeparatorChar;
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }

        internal static byte[] ReadToEnd(System.IO.Stream stream)
        {
            // The whole stream is read from its start, whatever its current position. The old
            // position is restored in finally, so the stream must support seeking.
            long originalPosition = stream.Position;
            stream.Position = 0;
            try
            {
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                // Read may return fewer bytes than asked for, so each read fills the buffer after
                // the bytes already read.
                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    // A full buffer may or may not mean the stream is done. One byte is probed to
                    // find out.
                    if (totalBytesRead == readBuffer.Length)
                    {
                        // For a 5000-byte stream, the buffer fills at 4096 and the probe returns
                        // byte 4097. The buffer then doubles to 8192, and the next read adds 903
                        // bytes, ending at 5000.
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            byte[] temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                byte[] buffer = readBuffer;
                // The result is trimmed to the bytes actually read. A stream of exactly 4096 bytes
                // returns the buffer itself without copying.
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;
            }
            finally
            {
                stream.Position = originalPosition;
            }
        }

        /// <summary>
        /// Parses DateValue as a date-only value using the SharePoint web that contains the file.
        /// </summary>
        internal static DateTime GetDateTime(Uri FileUri, string DateValue)
        {
            DateTime dt;
            using (SPSite ST = new SPSite(FileUri.AbsoluteUri))
            {
                using (SPWeb WEB = ST.OpenWeb())
                {
                    dt = SPUtility.ParseDate(WEB, DateValue, SPDateFormat.DateOnly, true);
                }
            }

            return dt;
        }

        internal static bool IsFileExist(Uri FileUri)
        {
            bool bIsExist = false;
            using (SPSite ST = new SPSite(FileUri.AbsoluteUri))
            {
                using (SPWeb WEB = ST.OpenWeb())
                {
                    // True only when the web can resolve the URL to a file that exists.
                    bIsExist = WEB.GetFile(FileUri.AbsoluteUri).Exists;
                }
            }
            return bIsExist;
        }

        /// <summary>
        /// Runs the same lookup as GetDocumentID without inserting, and reports only whether a row
        /// exists.
        /// </summary>
        internal static bool IsDocumentExistInDatabase(Uri FileUrl)
        {
            object oId = null;
            SqlConnection cn = GetSQLConnection();
            lock (_oSync)
            {
                //get a command object from the connection  
                using (SqlCommand Command = new SqlCommand("select ID from documents where FileUrl=@FileUrl", cn))
                {
                    Command.Parameters.AddWithValue("@FileUrl", FileUrl.AbsoluteUri);
                    using (SqlDataReader dr = Command.ExecuteReader())
                    {
                        if (dr.Read()) oId = dr.GetSqlValue(0);
                        dr.Close();
                    }
                }
            }
            if (oId == null) return false;
            return true;

        }

        /// <summary>
        /// Values are kept as strings in the farm property bag. Update persists them for every
        /// server in the farm.
        /// </summary>
        internal static void SetParameter(string ParameterName, string ParameterValue)
        {
            if (SPFarm.Local.Properties.ContainsKey(ParameterName))
                SPFarm.Local.Properties[ParameterName] = ParameterValue;
            else
                SPFarm.Local.Properties.Add(ParameterName, ParameterValue);
            SPFarm.Local.Update();
        }

        /// <summary>
        /// Returns null for an unset name, so callers must check before calling ToString.
        /// </summary>
        internal static object GetParameter(string ParameterName)
        {
            if (SPFarm.Local.Properties.ContainsKey(ParameterName))
                return SPFarm.Local.Properties[ParameterName] ;
            else
                return null;
        }

        /// <summary>
        /// Lance la génération d'un thumbnail
        /// </summary>
        /// <param name="FileUri"></param>
        internal static void CreateWorkItem(Uri FileUri)
        {
            // Documents that already have a row are not queued again.
            if (IsDocumentExistInDatabase(FileUri)) return;

            // The work item is added with elevated rights, but the site and web still come from
            // SPContext.Current, so this only works inside a SharePoint request.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (SPSite ST = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb WEB = ST.OpenWeb(SPContext.Current.Web.ID))
                    {
                        // The work item is scheduled for now in UTC, tied to the current web, and
                        // carries the file's absolute URL as its text data.
                        ST.AddWorkItem(Guid.Empty, DateTime.Now.ToUniversalTime(), new Guid("{EC519E95-36FD-4F68-A965-D38FE159792F}"), WEB.ID, WEB.ID, 1,
                            false, Guid.Empty, Guid.Empty, 0, null, FileUri.AbsoluteUri, Guid.Empty);
                    }
                }
            });
        }

        /// <summary>
        /// Counts stored thumbnail rows, one per stored page insert, for the URL.
        /// </summary>
        internal static int GetCacheThumbnailCount(Uri FileUri)
        {
            int n;
            SqlConnection cn = GetSQLConnection();
            lock (_oSync)
            {
                //get a command object from the connection  
                using (SqlCommand Command = new SqlCommand("select COUNT(Thumbnail.ID) from Thumbnail inner join documents on Thumbnail.DocumentID=Documents.ID where Documents.FileURL=@FileUrl", cn))
                {
                    Command.Parameters.AddWithValue("@FileUrl", FileUri.AbsoluteUri);
                    object oCount = null;
                    using (SqlDataReader dr = Command.ExecuteReader())
                    {
                        if (dr.Read()) oCount = dr.GetSqlValue(0);
                        dr.Close();
                    }
                    // COUNT returns a row even when nothing matches, giving 0, and the null check
                    // also yields 0.
                    n = (oCount == null) ? 0 : int.Parse(oCount.ToString());
                }
            }

            return n;
        }

        /// <summary>
        /// Recherche si le document doit être regénéré
        /// </summary>
        /// <param name="FileUri">Url du document à rechercher</param>
        /// <returns></returns>
        internal static bool IsDocumentNeedUpdate(Uri FileUri)
        {

            //il n'est pas référencé
            if (!IsDocumentExistInDatabase(FileUri))
            {
                // A URL with no documents row has never been generated.
                return true;
            }

            //Recherche si date par défaut est enregistré
            DateTime? date = GetDocumentDate(FileUri);
            // A missing row or missing date forces regeneration. If the site no longer opens, a
            // record counts as stale once older than 30 days, and is kept until then.
            if (date == null)
            {
                return true;//on force la mise à jour
            }

            //Le site t'il existe encore ?
            if (!IsSiteExists(FileUri))
                return ((DateTime)date).AddDays(30) < DateTime.UtcNow;

            //Le document à t'il été modifier depuis la dernière génération
            DateTime dt = GetDateTimeFile(FileUri);
            // The record is stale when the file changed after its thumbnails were last stored.
            if (((DateTime)date) < dt) return true;

            // The row is newer than the file, so the stored thumbnails are kept.
            return false;
        }

        /// <summary>
        /// Only FileNotFoundException from the SPSite constructor counts as a missing site. Other
        /// exceptions reach the caller.
        /// </summary>
        public static bool IsSiteExists(Uri SiteUri)
        {
            SPSite ST = null;
            try
            {
                try
                {
                    ST = new SPSite(SiteUri.AbsoluteUri);
                }
                catch (FileNotFoundException )
                {
                    // The finally below still runs, but ST is null here because the constructor
                    // threw.
                    return false;
                }
            }
            finally
            {
                // A successfully opened site is disposed at once; it is used only as an existence
                // test.
                if (ST != null) ST.Dispose();
            }
            return true;
        }
        #endregion methode


    }
}
