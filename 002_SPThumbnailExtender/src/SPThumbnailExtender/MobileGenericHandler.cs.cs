/*
 * Serves a JPEG thumbnail for the document named by the doc query value, sized by the w and h
 * values. ProcessRequest first works out the web URL that owns the document. Under elevated
 * privileges it then picks a builder by extension. The .doc/.docx, .ppt/.pptx and .xps builders
 * ask server handlers for page or slide image addresses, and any other extension is drawn by
 * MobileHTMLHandler. Every builder ends in GetBitmapFromUri, which buffers the fetched image into
 * a memory stream or yields null. On null the embedded no-thumbnail picture is used, and the
 * chosen stream is copied to the response in 16 KB blocks.
 */
using System;
using System.Web;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Xml.Linq;
using Microsoft.SharePoint;


namespace SPThumbnailExtender
{
    public class MobileGenericHandler : IHttpHandler
    {

        #region IHttpHandler Members

        /// <summary>
        /// False makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string strDoc = context.Request["doc"];
            string ext = Path.GetExtension(strDoc);
            string strHost = string.Empty;

            int imageWidth;
            // TryParse leaves 0 when the value is missing or not numeric; a 0 in either dimension
            // makes each builder fall back to its own default size.
            int.TryParse(context.Request["w"], out imageWidth);

            int imageHeight;
            int.TryParse(context.Request["h"], out imageHeight);

            // For an absolute document URL only the scheme, host and port are kept; a path
            // starting with "/" leaves strHost empty.
            if (!strDoc.StartsWith("/"))
            {
                var uri = new Uri(strDoc);
                strHost = uri.GetLeftPart(UriPartial.Authority);
            }

            string strWebUrl = string.Empty;
            // The prefix tests also match extensions such as .docm or .pptm. The switch below
            // sends only the exact extensions to the document builders, so those other extensions
            // still reach MakeImageHtml.
            if (ext.ToLower().StartsWith(".doc") || ext.ToLower().StartsWith(".ppt") || ext.ToLower() == ".xps")
            {
                // strHost holds only scheme and authority, so this equality holds only when the
                // current web sits at the root of its host. In every other case the site is opened
                // from the document URL instead.
                if (strHost == string.Empty || strHost == SPContext.Current.Web.Url)
                {
                    strWebUrl = SPContext.Current.Web.Url;
                }
                else
                {
                    // Opens the site collection containing the document and takes the URL of the
                    // web that OpenWeb returns. It then strips the site URL from strDoc, so the
                    // builders receive a path relative to the site rather than the full URL.
                    SPSite siAll = new SPSite(strDoc);
                    using (siAll)
                    {
                        SPWeb wAll = siAll.OpenWeb();
                        strWebUrl = wAll.Url;
                        wAll.Dispose();
                        strDoc = strDoc.Replace(siAll.Url, "");
                    }
                }
            }
            else
            {
                // Other kinds always use the current web. MakeImageHtml resolves strDoc against it
                // only when strDoc starts with "/".
                strWebUrl = SPContext.Current.Web.Url;
            }

            // Set inside the delegate; it stays null when the chosen builder yields null.
            Stream thumb = null;

            // The builders' outgoing requests use CredentialCache.DefaultCredentials, so inside
            // this delegate they carry the elevated process identity.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                switch (ext.ToLower())
                {
                    case ".doc":
                    case ".docx":
                        thumb = MakeImageDocx(strWebUrl, strDoc, imageWidth, imageHeight);
                        break;
                    case ".ppt":
                    case ".pptx":
                        thumb = MakeImagePptx(strWebUrl, strDoc, imageWidth, imageHeight);
                        break;
                    case ".xps":
                        thumb = MakeImageXps(strWebUrl, strDoc, imageWidth, imageHeight);
                        break;
                    default:
                        thumb = MakeImageHtml(strWebUrl, strDoc, imageWidth, imageHeight);
                        break;
                }
            }

            );

            //Replace w/ error message
            if (thumb == null)
            {
                var ms = new MemoryStream();
                // The resource name is the assembly's default namespace plus the file name. The
                // bitmap is re-encoded as JPEG, and Position is reset to 0 so the copy loop below
                // reads from the start.
                using (Stream res = this.GetType().Assembly.GetManifestResourceStream("SPThumbnailExtender.no_thumbnail.jpg"))
                using (Bitmap bmp = new Bitmap(res))
                    bmp.Save(ms, ImageFormat.Jpeg);
                ms.Flush();
                ms.Position = 0;
                thumb = ms;
            }

            context.Response.ContentType = "image/jpeg";

            // Disposing thumb here releases the builder's memory stream. The writer over the
            // response stream is flushed but not disposed, so the output stream stays open for the
            // final Flush.
            using (Stream imageStream = thumb)
            {
                byte[] buffer = new byte[16384];
                BinaryWriter bw = new BinaryWriter(context.Response.OutputStream);
                BinaryReader br = new BinaryReader(thumb);

                int read;
                while ((read = br.Read(buffer, 0, buffer.Length)) > 0)
                {
                    bw.Write(buffer, 0, read);
                }

                bw.Flush();
            }

            context.Response.Flush();
        }

        #endregion
        /// <summary>
        /// Builds the address of MobileHTMLHandler, passing the page URL and the size, and fetches
        /// the rendered image; the default size is 320x240.
        /// </summary>
        private Stream MakeImageHtml(string strWebUrl, string strDoc, int imageWidth, int imageHeight)
        {
            // With an empty web URL every Uri below is treated as relative.
            UriKind rules = strWebUrl == string.Empty ? UriKind.Relative : UriKind.Absolute;
            Stream thumbnail = null;

            if (strDoc.StartsWith("/"))
            {
                // The entire document path is relative so make it absolute
                var u = new Uri(strWebUrl, rules);
                var j = new Uri(u, strDoc);
                strDoc = j.AbsoluteUri;
            }

            // A zero in either dimension resets both, so w=500 with a missing h still gives
            // 320x240.
            if (imageWidth == 0 || imageHeight == 0)
            {
                imageWidth = 320;
                imageHeight = 240;
            }

            string dimensions = string.Format("&width={0}&height={1}", imageWidth, imageHeight);

            Uri uri = new Uri(strWebUrl + "/_layouts/SPThumbnailExtender/MobileHTMLHandler.ashx?html=" + HttpUtility.UrlEncode(strDoc) + dimensions, rules);
            thumbnail = GetBitmapFromUri(uri);

            return thumbnail;
        }

        /// <summary>
        /// Asks MobileXPSHandler for page index 0 of the document at the given size, or 210x297
        /// when either dimension is zero.
        /// </summary>
        private Stream MakeImageXps(string strWebUrl, string strDoc, int imageWidth, int imageHeight)
        {
            UriKind rules = strWebUrl == string.Empty ? UriKind.Relative : UriKind.Absolute;

            Stream thumbnail = null;

            if (imageWidth == 0 || imageHeight == 0)
            {
                imageWidth = 210;
                imageHeight = 297;
            }

            // n=0 selects the first page; MobileXPSHandler counts pages from zero.
            string query = string.Format("&n=0&width={0}&height={1}", imageWidth, imageHeight);

            Uri uri = new Uri(strWebUrl + "/_layouts/SPThumbnailExtender/MobileXPSHandler.ashx?xps=" + HttpUtility.UrlEncode(strDoc) + query, rules);
            thumbnail = GetBitmapFromUri(uri);

            return thumbnail;
        }

        /// <summary>
        /// Fetches the mobile XML description of a presentation and reads the slide image URL
        /// template and the first slide's image id. It then requests that slide image at the given
        /// size, or at 320x240 when either dimension is zero.
        /// </summary>
        private Stream MakeImagePptx(string strWebUrl, string strDoc, int imageWidth, int imageHeight)
        {
            UriKind rules = strWebUrl == string.Empty ? UriKind.Relative : UriKind.Absolute;

            //Create URL to get the XML mobile file
            var uri = new Uri(strWebUrl + "/_layouts/MobilePresentation.ashx?presentationId=" + HttpUtility.UrlEncode(strDoc), rules);

            Stream thumbnail = null;

            // Create a request using a URL that can receive a post. 
            var request = (HttpWebRequest)WebRequest.Create(uri);

            // Sends the identity the code is running under, which inside the elevated delegate is
            // the process account.
            request.Credentials = CredentialCache.DefaultCredentials;

            // Get the response.
            var response = (HttpWebResponse)request.GetResponse();

            // Get the stream containing content returned by the server.
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                //Get xml string, parse file
                var sPptxxml = reader.ReadToEnd();
                var pptxXml = XDocument.Parse(sPptxxml);

                //Make url to first slide
                var template = pptxXml.Element(XName.Get("mobilePres", "http://schemas.microsoft.com/server/powerpoint/2009/mobile")).Element(XName.Get("slideImage", "http://schemas.microsoft.com/server/powerpoint/2009/mobile")).Attribute("url").Value;
                // Element returns the first matching child, so this picks the first sld under
                // sldLst. A missing element makes the chain throw NullReferenceException, and
                // nothing in this method catches it.
                var slide = pptxXml.Element(XName.Get("mobilePres", "http://schemas.microsoft.com/server/powerpoint/2009/mobile")).Element(XName.Get("pres", "http://schemas.microsoft.com/server/powerpoint/2009/mobile")).Element(XName.Get("sldLst", "http://schemas.microsoft.com/server/powerpoint/2009/mobile")).Element(XName.Get("sld", "http://schemas.microsoft.com/server/powerpoint/2009/mobile")).Attribute("sldImg").Value;


                if (imageWidth == 0 || imageHeight == 0)
                {
                    imageWidth = 320;
                    imageHeight = 240;
                }

                var query = string.Format("&width={0}&height={1}", imageWidth, imageHeight);

                //Final result
                var previewImgageUrl = strWebUrl + "/_layouts/" + template + "&imageId=" + slide + query;

                //Create absolute url to image and make it a mem stream
                var imgUri = new Uri(previewImgageUrl);
                // new Uri(string) here needs an absolute address, so strWebUrl must be non-empty
                // on this path.
                thumbnail = GetBitmapFromUri(imgUri);
            }
            return thumbnail;
        }

        /// <summary>
        /// Asks MobileDocHandler for the XML description of a document and reads its page image
        /// template and page XML address. For .doc the ready thumbnail t1.jpg is requested. For
        /// other kinds the first page XML is fetched to find the number of the first page image,
        /// e.g. p="3" gives "&amp;n=p3.img&amp;width=210&amp;height=297".
        /// </summary>
        private Stream MakeImageDocx(string strWebUrl, string strDoc, int imageWidth, int imageHeight)
        {
            UriKind rules = strWebUrl == string.Empty ? UriKind.Relative : UriKind.Absolute;

            string ext = Path.GetExtension(strDoc).ToLower();
            //Create URL to get the XML mobile file
            var uri = new Uri(strWebUrl + "/_layouts/MobileDocHandler.ashx?doc=" + HttpUtility.UrlEncode(strDoc), rules);

            // The .doc request is rebuilt with type=thumbnail appended to the same query.
            if (ext == ".doc")
                uri = new Uri(strWebUrl + "/_layouts/MobileDocHandler.ashx?doc=" + HttpUtility.UrlEncode(strDoc) + "&type=thumbnail", rules);

            Stream thumbnail = null;

            // Create a request using a URL that can receive a post. 
            var request = (HttpWebRequest)WebRequest.Create(uri);

            request.Credentials = CredentialCache.DefaultCredentials;


            // Get the response.
            var response = (HttpWebResponse)request.GetResponse();

            // Get the stream containing content returned by the server.
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                //Get xml string, parse file
                var sdocxml = reader.ReadToEnd();
                var docxXml = XDocument.Parse(sdocxml);

                //Make url to first page
                var template = docxXml.Element("mobileDoc").Element("pageImage").Attribute("url").Value;
                var document = docxXml.Element("mobileDoc").Element("pageXml").Attribute("url").Value;



                if (imageWidth == 0 || imageHeight == 0)
                {
                    imageWidth = 210;
                    imageHeight = 297;
                }

                var query = string.Format("&width={0}&height={1}", imageWidth, imageHeight);

                string imgUrl;

                if (ext == ".doc")
                {
                    imgUrl = strWebUrl + "/_layouts/" + template + "&n=t1.jpg" + query;
                }
                else
                {

                    // p_1_10.xml is requested as the page XML for the first page.
                    var pageXmlRequest = (HttpWebRequest)WebRequest.Create(strWebUrl + "/_layouts/" + document + "&n=p_1_10.xml");
                    pageXmlRequest.Credentials = CredentialCache.DefaultCredentials;

                    var pageXmlResponse = (HttpWebResponse)pageXmlRequest.GetResponse();
                    using (var pageXmlReader = new StreamReader(pageXmlResponse.GetResponseStream()))
                    {
                        string pageString = pageXmlReader.ReadToEnd();
                        XDocument page = XDocument.Parse(pageString);

                        string firstPage = page.Element("Pages").Element("Page").Element("P").Element("L").Element("LT").Attribute("p").Value;
                        // int.Parse throws on a non-numeric value, and nothing in this method
                        // catches it.
                        int firstPageInt = int.Parse(firstPage);


                        //Final result
                        imgUrl = strWebUrl + "/_layouts/" + template + "&n=p" + firstPageInt + ".img" + query;
                    }
                }
                var imgUri = new Uri(imgUrl);
                thumbnail = GetBitmapFromUri(imgUri);
            }
            return thumbnail;
        }



        /// <summary>
        /// Downloads the address into a MemoryStream positioned at 0. Any failure, such as a
        /// network error or an error status, returns null, which ProcessRequest replaces with the
        /// no-thumbnail picture.
        /// </summary>
        private static Stream GetBitmapFromUri(Uri uri)
        {
            try
            {
                //Create absolute url to thumbnail image and make it a mem stream
                var imgRequest = (HttpWebRequest)WebRequest.Create(uri);

                imgRequest.Credentials = CredentialCache.DefaultCredentials;

                using (var imgResponse = (HttpWebResponse)imgRequest.GetResponse())
                {

                    var responseStream = imgResponse.GetResponseStream();
                    var memStream = new MemoryStream();

                    var br = new BinaryReader(responseStream);
                    var bw = new BinaryWriter(memStream);
                    var buffer = new byte[16384];
                    int read;
                    while ((read = br.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        bw.Write(buffer, 0, read);
                    }
                    bw.Flush();

                    memStream.Position = 0;
                    return memStream;

                }
            }
            catch (Exception) { return null; }
        }

    }
}
