/*
 * Shows a document's pages as buttons in a page-turning book control, choosing a path by file
 * extension when loaded. A .docx asks the mobile document handler for page metadata, then fetches
 * a page XML for the first page number, and builds one image button per page up to the page count.
 * Any other file asks the XPS handler for a page count and builds one button per page index. Web
 * callbacks arrive off the UI thread, so buttons are made in dispatcher calls, and a final
 * dispatcher call wires alternating next/previous click handlers and hands this object to the book
 * as its data provider.
 */
using Microsoft;
using Microsoft.SharePoint.Client;
using SLMitsuControls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Linq;

namespace SLThumbsExtPT
{
    public partial class MainPage : UserControl, IDataProvider
    {
        /// <summary>
        /// Page buttons in page order. The book reads them through GetCount and GetItem, and a
        /// button's index also decides whether its click turns forward or back.
        /// </summary>
        private List<Button> lstBtnImage = new List<Button>();
        private ClientContext ctx;
        /// <summary>
        /// Query-string prefixes returned by the document handler for page images and page XML.
        /// Later URLs append "&amp;n=..." to them.
        /// </summary>
        private string strUrlImage;
        private string strUrlDocXml;
        private int pageCount;
        public MainPage()
        {
            InitializeComponent();
        }
        #region IDataProvider Members

        int IDataProvider.GetCount()
        {
            return lstBtnImage.Count;
        }

        object IDataProvider.GetItem(int index)
        {
            return lstBtnImage[index];
        }

        #endregion

        private void ReadCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
            HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
            using (System.IO.StreamReader streamReader1 = new System.IO.StreamReader(response.GetResponseStream()))
            {
                string res = streamReader1.ReadToEnd();
                XDocument xdoc = XDocument.Parse(res);
                // Element returns null for a missing name, so a response lacking any of these
                // elements or attributes throws here.
                strUrlImage = xdoc.Element("mobileDoc").Element("pageImage").Attribute("url").Value;
                strUrlDocXml = xdoc.Element("mobileDoc").Element("pageXml").Attribute("url").Value;
                pageCount = int.Parse(xdoc.Element("mobileDoc").Element("document").Element("pageset").Attribute("count").Value);
                // Only the page XML file named p_1_10.xml is fetched, and it is used just to learn
                // the first page number.
                HttpWebRequest DocXmlRequest = (HttpWebRequest)WebRequest.Create(ctx.Url + "/_layouts/" + strUrlDocXml + "&n=p_1_10.xml");
                DocXmlRequest.BeginGetResponse(new AsyncCallback(ReadDocXmlCallback), DocXmlRequest);
            }
        }

        private void ReadDocXmlCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
            HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
            using (System.IO.StreamReader streamReader1 = new System.IO.StreamReader(response.GetResponseStream()))
            {
                string res = streamReader1.ReadToEnd();
                XDocument xdoc = XDocument.Parse(res);
                string firstPageID = xdoc.Element("Pages").Element("Page").Element("P").Element("L").Element("LT").Attribute("p").Value;
                Dispatcher.BeginInvoke(delegate()
                {
                    // Example: a first page id of 1 and a pageCount of 3 give image URLs ending
                    // n=p1.img, n=p2.img and n=p3.img. If the first id exceeds pageCount, no
                    // buttons are built.
                    int pageid = int.Parse(firstPageID);
                    for (int i = pageid; i <= pageCount; i++)
                    {
                        string url = ctx.Url + "/_layouts/" + strUrlImage + "&n=p" + i + ".img&width=1260&height=1782";

                        Uri uri1 = new Uri(url);
                        Button refB = new Button();
                        Image image = new Image();
                        ImageSourceConverter isConverter = new ImageSourceConverter();
                        image.SetValue(Image.SourceProperty, isConverter.ConvertFromString(uri1.AbsoluteUri));
                        image.Stretch = Stretch.Uniform;
                        refB.Content = image;
                        refB.HorizontalAlignment = HorizontalAlignment.Stretch;
                        refB.VerticalAlignment = VerticalAlignment.Stretch;
                        lstBtnImage.Add(refB);
                    }
                });
            }
            // Posted after the button-building call from the same thread, so it is queued behind
            // it and runs once the list is filled. Wiring first would find the list empty.
            Dispatcher.BeginInvoke(delegate()
            {

                int i = 0;
                foreach (Button btn in lstBtnImage)
                {
                    // Even indexes (0, 2, 4...) turn forward and odd ones turn back. With three
                    // pages, the first and third buttons advance and the second returns.
                    if (i % 2 == 0)
                        btn.Click += new RoutedEventHandler(Button_Click);
                    else
                        btn.Click += new RoutedEventHandler(Button_Click_1);
                    i++;
                }
                book.SetData(this);
            });
        }
        
        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            book.AnimateToNextPage(500);
        }

        private void Button_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            book.AnimateToPreviousPage(500);
        }

        public static string strDocUrl { get; set; }
        public static string strWebUrl { get; set; }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // ctx is only used for its Url, which is the base for every handler request.
            ctx = new ClientContext(strWebUrl);
            // The extension test is an exact, case-sensitive comparison, so ".DOCX" files take the
            // XPS path.
            if (System.IO.Path.GetExtension(strDocUrl) == ".docx")
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ctx.Url + "/_layouts/MobileDocHandler.ashx?doc=" + Uri.EscapeDataString(strDocUrl));
                request.BeginGetResponse(new AsyncCallback(ReadCallback), request);
            }
            else
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ctx.Url + "/_layouts/SPThumbnailExtender/MobileXPSHandler.ashx?xps=" + Uri.EscapeDataString(strDocUrl) + "&count=true");
                request.BeginGetResponse(new AsyncCallback(ReadCallbackXps), request);
            }
        }

        private void ReadCallbackXps(IAsyncResult asynchronousResult)
        {
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
            HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
            using (System.IO.StreamReader streamReader1 = new System.IO.StreamReader(response.GetResponseStream()))
            {
                string res = streamReader1.ReadToEnd();
                // The body must be a plain integer page count. A count of 0 posts no buttons, and
                // the book gets an empty provider.
                int i = int.Parse(res);
                for (int n = 0; n < i; n++)
                {
                    string url = ctx.Url + "/_layouts/SPThumbnailExtender/MobileXPSHandler.ashx?xps=" + Uri.EscapeDataString(strDocUrl) + "&n=" + n + "&width=1260&height=1782";

                    // uri1 is declared inside the loop, so each queued delegate captures its own
                    // page URL rather than the last one.
                    Uri uri1 = new Uri(url);
                    Dispatcher.BeginInvoke(delegate()
                    {
                        Button refB = new Button();
                        Image image = new Image();
                        ImageSourceConverter isConverter = new ImageSourceConverter();
                        image.SetValue(Image.SourceProperty, isConverter.ConvertFromString(uri1.AbsoluteUri));
                        image.Stretch = Stretch.Uniform;
                        refB.Content = image;
                        refB.HorizontalAlignment = HorizontalAlignment.Stretch;
                        refB.VerticalAlignment = VerticalAlignment.Stretch;
                        lstBtnImage.Add(refB);

                    });
                }
            }
            // Queued after the per-page calls posted by this loop, so all buttons are in the list
            // before handlers are wired and SetData is called.
            Dispatcher.BeginInvoke(delegate()
            {

                int i = 0;
                foreach (Button btn in lstBtnImage)
                {
                    if (i % 2 == 0)
                        btn.Click += new RoutedEventHandler(Button_Click);
                    else
                        btn.Click += new RoutedEventHandler(Button_Click_1);
                    i++;
                }
                book.SetData(this);
            });
        }
    }
}
