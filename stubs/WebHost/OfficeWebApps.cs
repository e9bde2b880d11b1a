// Stand-in for Office Web Apps' mobile viewers (a renderer, not rebuilt): /_layouts/MobileDocHandler.ashx
// and /_layouts/MobilePresentation.ashx answer the XML that the project reads, and give every page as
// a white image of the asked size; a document that the site doesn't hold gets 404.
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;
using System.Xml.Linq;

namespace OfficeWebAppsStandIn
{
    /// <summary>
    /// Both handlers first check that the site holds the named document. They then answer with XML
    /// that points back at the same handler, or with a blank JPEG page.
    /// </summary>
    public abstract class MobileViewer : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public abstract void ProcessRequest(HttpContext context);

        protected static bool Found(HttpContext context, string document)
        {
            if (document != null && Microsoft.SharePoint.SPContext.Current.Web.GetFile(document).Exists) return true;
            context.Response.StatusCode = 404;
            return false;
        }

        protected static void WriteXml(HttpContext context, XElement xml)
        {
            context.Response.ContentType = "text/xml";
            context.Response.Write(xml.ToString());
        }

        protected static void WritePage(HttpContext context, int defaultWidth, int defaultHeight)
        {
            int width, height;
            if (!int.TryParse(context.Request.QueryString["width"], out width)) width = defaultWidth;
            if (!int.TryParse(context.Request.QueryString["height"], out height)) height = defaultHeight;
            using (Bitmap page = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(page)) g.Clear(Color.White);
                context.Response.ContentType = "image/jpeg";
                page.Save(context.Response.OutputStream, ImageFormat.Jpeg);
            }
        }
    }

    /// <summary>Word: ?doc= gives the document's XML, &amp;n=p_1_10.xml its first pages' XML, any other n a page image.</summary>
    public class MobileDocHandler : MobileViewer
    {
        public override void ProcessRequest(HttpContext context)
        {
            if (!Found(context, context.Request.QueryString["doc"])) return;
            string self = "MobileDocHandler.ashx?doc=" + HttpUtility.UrlEncode(context.Request.QueryString["doc"]);
            string n = context.Request.QueryString["n"];
            // Every document is reported as a single page set of count 1, and one page of text,
            // whatever its real length.
            if (n == null)
                WriteXml(context, new XElement("mobileDoc",
                    new XElement("pageImage", new XAttribute("url", self)),
                    new XElement("pageXml", new XAttribute("url", self)),
                    new XElement("document", new XElement("pageset", new XAttribute("count", 1)))));
            else if (n.EndsWith(".xml"))
                WriteXml(context, new XElement("Pages", new XElement("Page", new XElement("P", new XElement("L", new XElement("LT", new XAttribute("p", 1)))))));
            else
                WritePage(context, 210, 297);
        }
    }

    /// <summary>PowerPoint: ?presentationId= gives the presentation's XML, &amp;imageId= a slide image.</summary>
    public class MobilePresentation : MobileViewer
    {
        private static readonly XNamespace Mobile = "http://schemas.microsoft.com/server/powerpoint/2009/mobile";

        public override void ProcessRequest(HttpContext context)
        {
            if (!Found(context, context.Request.QueryString["presentationId"])) return;
            string self = "MobilePresentation.ashx?presentationId=" + HttpUtility.UrlEncode(context.Request.QueryString["presentationId"]);
            // Every presentation is reported as one slide.
            if (context.Request.QueryString["imageId"] == null)
                WriteXml(context, new XElement(Mobile + "mobilePres",
                    new XElement(Mobile + "slideImage", new XAttribute("url", self)),
                    new XElement(Mobile + "pres", new XElement(Mobile + "sldLst", new XElement(Mobile + "sld", new XAttribute("sldImg", 1))))));
            else
                WritePage(context, 320, 240);
        }
    }
}
