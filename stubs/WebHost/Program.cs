// Stand-in for the web front end (IIS): serves the farm's site folder (stubs/SharePoint/Farm.cs) on
// http://localhost:$SPFARM_PORT/ through ASP.NET, each request on a thread of its own. At start it
// deploys the solution as SharePoint would: the assemblies to the site's bin, the layouts files to
// the setup folder's Template/Layouts, which the site serves as /_layouts.
// Run it under Xvfb with MONO_IOMAP=all (see the README).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public static class Program
    {
        public static void Main()
        {
            string farm = Path.GetFullPath(Environment.GetEnvironmentVariable("SPFARM") ?? "farm");
            int port = int.Parse(Environment.GetEnvironmentVariable("SPFARM_PORT") ?? "8080");
            string site = Path.Combine(farm, "site");
            string layouts = Path.Combine(farm, "hive", "Template", "Layouts");
            string from = AppDomain.CurrentDomain.BaseDirectory;

            Directory.CreateDirectory(Path.Combine(site, "bin"));
            // Every .dll and .exe beside the host, the host's own exe included, is copied to bin.
            // This differs from a SharePoint solution deployment, which places only the assemblies
            // its manifest lists.
            foreach (string f in Directory.GetFiles(from).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                File.Copy(f, Path.Combine(site, "bin", Path.GetFileName(f)), true);
            foreach (string f in Directory.GetFiles(Path.Combine(from, "Layouts"), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(layouts, f.Substring(Path.Combine(from, "Layouts").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
            var link = new Mono.Unix.UnixSymbolicLinkInfo(Path.Combine(site, "_layouts"));
            if (!link.Exists) link.CreateSymbolicLinkTo(layouts);

            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
            Console.WriteLine("Site {0} on http://localhost:{1}/", site, port);
            host.Listen(port);
        }
    }

    /// <summary>Lives in the site's ASP.NET application domain and hands it each request.</summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        public void Listen(int port)
        {
            // A request whose handler's own thread dies fails, as when an IIS worker ends.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var request = CallContext.LogicalGetData("request") as Request;
                if (request != null) request.Crashed = true;
            };
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                new Thread(() =>
                {
                    Request request = new Request(context);
                    CallContext.LogicalSetData("request", request);
                    HttpRuntime.ProcessRequest(request);
                }) { IsBackground = true }.Start();
            }
        }
    }

    internal class Request : SimpleWorkerRequest
    {
        private readonly HttpListenerContext context;
        private readonly string path;

        public Request(HttpListenerContext context) : base(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            this.context = context;
            path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
        }

        public bool Crashed { get; set; }

        public override string GetUriPath() { return path; }
        public override string GetFilePath() { return path; }
        /// <summary>
        /// Path info is always empty here and the whole path is the file path. Under IIS, a URL
        /// such as /x.ashx/more gives /more as path info and /x.ashx as the file path.
        /// </summary>
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path.TrimStart('/')); }
        public override string GetQueryString() { return context.Request.Url.Query.TrimStart('?'); }
        public override string GetRawUrl() { return context.Request.RawUrl; }
        public override string GetHttpVerbName() { return context.Request.HttpMethod; }
        public override string GetServerName() { return context.Request.Url.Host; }
        public override int GetLocalPort() { return context.Request.LocalEndPoint.Port; }
        public override string GetRemoteAddress() { return context.Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return context.Request.RemoteEndPoint.Port; }
        public override string GetKnownRequestHeader(int index) { return context.Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return context.Request.Headers[name]; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                case "content-length": context.Response.ContentLength64 = long.Parse(value); break;
                case "content-type": context.Response.ContentType = value; break;
                case "transfer-encoding": case "connection": case "keep-alive": case "server": case "date": break;
                default: context.Response.AddHeader(name, value); break;
            }
        }

        public override void SendResponseFromMemory(byte[] data, int length) { context.Response.OutputStream.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream f = File.OpenRead(filename))
            {
                f.Position = offset;
                byte[] data = new byte[length < 0 ? f.Length - offset : length];
                SendResponseFromMemory(data, f.Read(data, 0, data.Length));
            }
        }

        public override void FlushResponse(bool finalFlush) { if (!Crashed) context.Response.OutputStream.Flush(); }

        public override void EndOfRequest()
        {
            try
            {
                if (Crashed) context.Response.StatusCode = 500;
                context.Response.Close();
            }
            catch (Exception) { }
        }
    }
}
