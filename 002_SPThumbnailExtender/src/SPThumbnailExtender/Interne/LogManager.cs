using System;
using System.Diagnostics;

namespace SPThumbnailExtender.Interne
{
    /// <summary>
    /// Writes the timer jobs' messages and errors to the trace listeners.
    /// </summary>
    internal static class LogManager
    {
        internal static void LogInfo(string Message)
        {
            Trace.WriteLine(Message, "SPThumbnailExtender");
        }

        internal static void LogInfo(Exception Error)
        {
            Trace.WriteLine(Error.ToString(), "SPThumbnailExtender");
        }
    }
}
