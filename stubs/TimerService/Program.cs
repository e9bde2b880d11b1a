// Stand-in for SharePoint's timer service: creates the solution's two job definitions for the web
// application of the farm's site (stubs/SharePoint/Farm.cs), runs each once, and ends, whatever
// threads they left running. The jobs' log goes to the console.
using System;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SPThumbnailExtender;
using SPThumbnailExtender.TimerJob;

namespace TimerService
{
    public static class Program
    {
        public static void Main()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            SPWebApplication app = new SPSite("http://localhost:" + (Environment.GetEnvironmentVariable("SPFARM_PORT") ?? "8080")).WebApplication;
            foreach (SPJobDefinition job in new SPJobDefinition[] { new ThumbnailExtenderTimerJob(app), new ThumbnailExtenderTimerJobWI(app) })
            {
                Console.WriteLine("Running " + job.Title);
                job.Execute(Guid.Empty);
                Console.WriteLine("Done " + job.Title);
            }
            Environment.Exit(0);
        }
    }
}
