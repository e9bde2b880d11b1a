/*
 * Builds a gallery for one document: each 150x75 image from MobileGenericHandler.ashx links to a
 * 640x480 rendering of the same thumbnail index n. The item is found through the "source" list
 * GUID plus the "id" item number, or through the "doc" URL when either is missing. The lookup runs
 * with elevated rights, but the user's own context must grant ViewListItems, and if it doesn't, no
 * markup is built. The number of links comes from the thumbnail class's GetCount.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.Office.Server.Search.Query;
using SPThumbnailExtender.Interne;
using Microsoft.SharePoint;
using System.Text;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.Office.Server.Search.Administration;
using System.IO;

namespace SPThumbnailExtender.Layouts.SPThumbnailExtender
{
    public partial class ThumbSilverlight : UnsecuredLayoutsPageBase
    {// inherits page base class 
        /// <summary>
        /// Lets the page load without sign-in; access is decided per item inside Page_Load.
        /// </summary>
        protected override bool AllowAnonymousAccess
        {
            get { return true; }
        }

        public string strUrlSilverlight;
        public string strUrlDoc;
        public string strWebUrl;
        protected void Page_Load(object sender, EventArgs e)
        {
            string strID = "";
            SPSecurity.CodeToRunElevated secureCode = null;
            SPSecurity.CodeToRunElevated secureCode2 = null;

            string docUrl = Server.UrlDecode(Request.QueryString["doc"]);
            strID = Request.QueryString["id"];
            int iID;
            // A missing or non-numeric id leaves iID at 0, which sends the request to the doc
            // branch.
            int.TryParse(strID, out iID);

            string ListSource = Request.QueryString["source"];

            StringBuilder strBuild = new StringBuilder();
            if (!string.IsNullOrEmpty(ListSource) && iID > 0)
            {
                if (secureCode == null)
                    secureCode = delegate
                    {
                        // Objects opened inside the elevated delegate carry the elevated identity,
                        // while SPContext.Current keeps the requesting user's, which the check
                        // below relies on.
                        using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
                        {
                            using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                            {
                                // source must be a GUID string; otherwise the Guid constructor
                                // throws.
                                Guid ListGUID = new Guid(ListSource);
                                SPList listSource = web.Lists[ListGUID];
                                SPListItem item = listSource.Items.GetItemById(iID);
                                // The item is read with elevated rights, so the request's own user must be allowed to see it.
                                if (!SPContext.Current.Web.Lists[ListGUID].Items.GetItemById(iID).DoesUserHavePermissions(SPBasePermissions.ViewListItems)) return;
                                
                                // The absolute address is the site collection URL plus the file's
                                // server-relative URL.
                                ThumbnailBase tb = ThumbnailFactory.GenerateThumbnail(new Uri(web.Site.Url + item.File.ServerRelativeUrl, UriKind.Absolute));
                                int nbTh = tb.GetCount();
                                // A count of 4 yields indexes n = 0 to 3, one link and image pair
                                // each.
                                for (int iLoop = 0; iLoop < nbTh; iLoop++)
                                {
                                    // Encoding keeps the slashes and spaces of the path inside a
                                    // single doc query value.
                                    string strDocument = HttpUtility.UrlEncode(item.File.ServerRelativeUrl);
                                    strBuild.Append("<a  href=\"" + web.Url + "/_layouts/SPThumbnailExtender/MobileGenericHandler.ashx?w=640&h=480&usecache=true&doc=" + strDocument + "&n=" + iLoop + "\" >\n");
                                    strBuild.Append("<img  src=\"" + web.Url + "/_layouts/SPThumbnailExtender/MobileGenericHandler.ashx?w=150&h=75&usecache=true&doc=" + strDocument + "&n=" + iLoop + "\" />\n");
                                    strBuild.Append("</a>\n");
                                }
                            }
                        }
                    };
                // The delegate runs before this call returns, so strBuild is filled before it is
                // assigned to the literal.
                SPSecurity.RunWithElevatedPrivileges(secureCode);
            }
            else
            {
                if (secureCode2 == null)
                    secureCode2 = delegate
                    {
                        // docUrl must be absolute; OpenWeb() without arguments opens the web that
                        // this URL points to.
                        using (SPSite site = new SPSite(docUrl))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                SPListItem item = web.GetListItem(docUrl);
                                if (!SPContext.Current.Web.GetListItem(docUrl).DoesUserHavePermissions(SPBasePermissions.ViewListItems)) return;
                                ThumbnailBase tb = ThumbnailFactory.GenerateThumbnail(new Uri(site.Url + item.File.ServerRelativeUrl, UriKind.Absolute));
                                int nbTh = tb.GetCount();
                                for (int iLoop = 0; iLoop < nbTh; iLoop++)
                                {
                                    string strDocument = HttpUtility.UrlEncode(item.File.ServerRelativeUrl);
                                    strBuild.Append("<a  href=\"" + web.Url + "/_layouts/SPThumbnailExtender/MobileGenericHandler.ashx?w=640&h=480&usecache=true&doc=" + strDocument + "&n=" + iLoop + "\" >\n");
                                    strBuild.Append("<img  src=\"" + web.Url + "/_layouts/SPThumbnailExtender/MobileGenericHandler.ashx?w=150&h=75&usecache=true&doc=" + strDocument + "&n=" + iLoop + "\" />\n");
                                    strBuild.Append("</a>\n");
                                }
                            }
                        }
                    };
                SPSecurity.RunWithElevatedPrivileges(secureCode2);
            }
            // Stays empty when the permission check returns early.
            LtImage.Text = strBuild.ToString();
        }
    }
}
