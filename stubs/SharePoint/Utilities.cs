// Stand-in for SharePoint's utilities and web controls (not the real product).
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Microsoft.SharePoint.Utilities
{
    public enum SPDateFormat { DateOnly, DateTime, TimeOnly }

    public static class SPUtility
    {
        /// <summary>A path in the farm's setup folder.</summary>
        public static string GetGenericSetupPath(string strSubdir)
        {
            return Path.Combine(Farm.SetupFolder, strSubdir.Replace('\\', '/'));
        }

        public static DateTime ParseDate(SPWeb web, string strDate, SPDateFormat dtf, bool bIgnoreTZ)
        {
            DateTime dt = DateTime.Parse(strDate, CultureInfo.CurrentCulture);
            return dtf == SPDateFormat.DateOnly ? dt.Date : dt;
        }

        /// <summary>The local time of an ISO 8601 date and time.</summary>
        public static DateTime CreateDateTimeFromISO8601DateTimeString(string strDateTime)
        {
            return XmlConvert.ToDateTime(strDateTime, XmlDateTimeSerializationMode.Local);
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class UnsecuredLayoutsPageBase : System.Web.UI.Page
    {
        protected virtual bool AllowAnonymousAccess { get { return false; } }
    }
}
