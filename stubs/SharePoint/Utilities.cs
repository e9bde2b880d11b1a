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

        /// <summary>A date in the server's time, made UTC when bToUTC is true.</summary>
        public static DateTime ParseDate(SPWeb web, string strDate, SPDateFormat dtf, bool bToUTC)
        {
            DateTime dt = DateTime.Parse(strDate, CultureInfo.CurrentCulture);
            if (dtf == SPDateFormat.DateOnly) dt = dt.Date;
            return bToUTC ? dt.ToUniversalTime() : dt;
        }

        /// <summary>The date and time that an ISO 8601 string writes, with no time-zone change.</summary>
        public static DateTime CreateDateTimeFromISO8601DateTimeString(string strDateTime)
        {
            return XmlConvert.ToDateTime(strDateTime, XmlDateTimeSerializationMode.Utc);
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
