// Replacement for GhostscriptSharp (no registry serves it), written from ThumbnailPDF's calls: it
// renders PDF pages to images through Debian's Ghostscript library, libgs.so.10 (package libgs10).
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GhostscriptSharp
{
    public class GhostscriptSettings
    {
        public Settings.GhostscriptDevices Device { get; set; }
        public Settings.GhostscriptPages Page { get; set; } = new Settings.GhostscriptPages();
        public Size Resolution { get; set; }
        public Settings.GhostscriptPageSize Size { get; set; } = new Settings.GhostscriptPageSize();
    }

    public static class GhostscriptWrapper
    {
        private const string Lib = "libgs.so.10";
        private const int ArgEncodingUtf8 = 1;
        private const int ErrorQuit = -101;
        private static readonly object Sync = new object();

        [DllImport(Lib)] private static extern int gsapi_new_instance(out IntPtr instance, IntPtr callerHandle);
        [DllImport(Lib)] private static extern int gsapi_set_arg_encoding(IntPtr instance, int encoding);
        [DllImport(Lib)] private static extern int gsapi_init_with_args(IntPtr instance, int argc, IntPtr[] argv);
        [DllImport(Lib)] private static extern int gsapi_exit(IntPtr instance);
        [DllImport(Lib)] private static extern void gsapi_delete_instance(IntPtr instance);

        /// <summary>
        /// Renders the pages of the PDF at inputPath to outputPath, each page fitted whole into
        /// Size.Manual pixels; a %d in outputPath gives one file per page, numbered from 1.
        /// </summary>
        public static void GenerateOutput(string inputPath, string outputPath, GhostscriptSettings settings)
        {
            Size size = settings.Size.Manual;
            // Settings.Resolution is ignored: the resolution is fixed at 72 dpi and each page is
            // fitted into Size.Manual, whereas GhostscriptSharp passes the settings' resolution to
            // Ghostscript.
            var args = new System.Collections.Generic.List<string>
            {
                "gs", "-dSAFER", "-dBATCH", "-dNOPAUSE", "-dQUIET", "-sDEVICE=" + settings.Device,
                "-r72", "-g" + size.Width + "x" + size.Height, "-dPDFFitPage", "-dFIXEDMEDIA",
                "-sOutputFile=" + outputPath.Replace('\\', '/'),
            };
            if (!settings.Page.AllPages)
            {
                args.Add("-dFirstPage=" + settings.Page.Start);
                args.Add("-dLastPage=" + settings.Page.End);
            }
            args.Add(inputPath.Replace('\\', '/'));

            IntPtr[] argv = new IntPtr[args.Count];
            lock (Sync)
            {
                IntPtr instance = IntPtr.Zero;
                try
                {
                    for (int i = 0; i < args.Count; i++) argv[i] = Utf8(args[i]);
                    Check(gsapi_new_instance(out instance, IntPtr.Zero), "gsapi_new_instance");
                    Check(gsapi_set_arg_encoding(instance, ArgEncodingUtf8), "gsapi_set_arg_encoding");
                    int code = gsapi_init_with_args(instance, argv.Length, argv);
                    int exitCode = gsapi_exit(instance);
                    if (code != ErrorQuit) Check(code, "gsapi_init_with_args");
                    Check(exitCode, "gsapi_exit");
                }
                finally
                {
                    if (instance != IntPtr.Zero) gsapi_delete_instance(instance);
                    foreach (IntPtr p in argv) if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
                }
            }
        }

        private static IntPtr Utf8(string s)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s + "\0");
            IntPtr p = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            return p;
        }

        private static void Check(int code, string call)
        {
            if (code < 0) throw new ExternalException("Ghostscript " + call + " failed with code " + code, code);
        }
    }
}

namespace GhostscriptSharp.Settings
{
    public enum GhostscriptDevices { png16m, pngalpha, png256, jpeg, pdfwrite }

    public class GhostscriptPages
    {
        public bool AllPages { get; set; }
        public int Start { get; set; } = 1;
        public int End { get; set; } = 1;
    }

    public class GhostscriptPageSize
    {
        public Size Manual { get; set; }
    }
}
