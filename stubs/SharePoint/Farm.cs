// Stand-in for SharePoint (not the real product): the farm is one folder, named by the
// environment variable SPFARM (default ./farm), and the one site is served by stubs/WebHost at
// http://localhost:$SPFARM_PORT (default 8080).
//   farm.properties   the farm's property bag, one key=value a line
//   site/             the site's files at their URL paths; each top-level folder other than bin and
//                     those starting with "_" is a document library
//   hive/             the setup folder of SPUtility.GetGenericSetupPath; hive/Template/Layouts is the
//                     site's /_layouts
//   workitems/        the work-item queue, one file an item
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.SharePoint
{
    internal static class Farm
    {
        internal static string Root { get { return Path.GetFullPath(Environment.GetEnvironmentVariable("SPFARM") ?? "farm"); } }
        internal static string SiteFolder { get { return Path.Combine(Root, "site"); } }
        internal static string SetupFolder { get { return Path.Combine(Root, "hive"); } }
        internal static string WorkItemFolder { get { return Path.Combine(Root, "workitems"); } }
        internal static int Port { get { return int.Parse(Environment.GetEnvironmentVariable("SPFARM_PORT") ?? "8080"); } }
        internal static string SiteUrl { get { return "http://localhost:" + Port; } }
        internal static Guid SiteId { get { return IdOf("site:" + SiteUrl); } }
        internal static Guid WebId { get { return IdOf("web:" + SiteUrl); } }

        /// <summary>The ID of a name: the MD5 of its UTF-8 bytes, read as 32 hex digits.</summary>
        internal static Guid IdOf(string name)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(name)).Select(b => b.ToString("x2"))));
            }
        }

        internal static bool IsOnSite(Uri url)
        {
            return url.IsAbsoluteUri && (url.Scheme == "http" || url.Scheme == "https") && url.IsLoopback && url.Port == Port;
        }

        /// <summary>The absolute URL of an absolute or server-relative one.</summary>
        internal static Uri UrlOf(string url)
        {
            return url.StartsWith("/") ? new Uri(new Uri(SiteUrl), url) : new Uri(url);
        }

        internal static string PathOf(Uri url)
        {
            return Path.Combine(SiteFolder, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'));
        }

        internal static string ServerRelativeUrlOf(string path)
        {
            return "/" + path.Substring(SiteFolder.Length).TrimStart('/');
        }

        internal static IEnumerable<string> Libraries()
        {
            if (!Directory.Exists(SiteFolder)) return new string[0];
            return Directory.GetDirectories(SiteFolder).Where(d => !Path.GetFileName(d).StartsWith("_") && Path.GetFileName(d) != "bin").OrderBy(d => d, StringComparer.Ordinal);
        }

        /// <summary>A library's items: the files directly in its folder, in ordinal order; an item's ID is its place, from 1.</summary>
        internal static List<string> ItemsOf(string library)
        {
            return Directory.GetFiles(library).OrderBy(f => f, StringComparer.Ordinal).ToList();
        }
    }
}
