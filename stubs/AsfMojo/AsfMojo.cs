// Replacement for AsfMojo (no registry serves it), written from ThumbnailWMV's calls: it reads the
// duration from the ASF header and has Debian's ffmpeg grab a frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

namespace AsfMojo.File
{
    /// <summary>An ASF file (.wmv, .wma, .asf): the objects of its header that this library reads.</summary>
    public class AsfFile : IDisposable
    {
        private static readonly Guid HeaderObject = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
        private static readonly Guid FilePropertiesObject = new Guid("8CABDCA1-A947-11CF-8EE4-00C00C205365");
        private readonly List<object> objects = new List<object>();

        public AsfFile(string path)
        {
            using (BinaryReader reader = new BinaryReader(System.IO.File.OpenRead(path)))
            {
                if (new Guid(reader.ReadBytes(16)) != HeaderObject) throw new Media.AsfStreamException("Not an ASF file: " + path);
                reader.ReadInt64();
                int count = reader.ReadInt32();
                reader.ReadBytes(2);
                for (int i = 0; i < count; i++)
                {
                    long start = reader.BaseStream.Position;
                    Guid id = new Guid(reader.ReadBytes(16));
                    long size = reader.ReadInt64();
                    if (id == FilePropertiesObject) objects.Add(Parsing.AsfFileProperties.Read(reader));
                    reader.BaseStream.Position = start + size;
                }
            }
        }

        /// <summary>The header object of that type, or null.</summary>
        public T GetAsfObject<T>() where T : class
        {
            return objects.OfType<T>().FirstOrDefault();
        }

        public void Dispose() { }
    }
}

namespace AsfMojo.Parsing
{
    /// <summary>The ASF File Properties object.</summary>
    public class AsfFileProperties
    {
        /// <summary>The play duration less the preroll.</summary>
        public TimeSpan Duration { get; private set; }

        internal static AsfFileProperties Read(BinaryReader reader)
        {
            reader.ReadBytes(16 + 8 + 8 + 8);           // file ID, file size, creation date, data packets count
            long playDuration = reader.ReadInt64();     // 100-nanosecond units
            reader.ReadInt64();                         // send duration
            long preroll = reader.ReadInt64();          // milliseconds
            return new AsfFileProperties { Duration = TimeSpan.FromTicks(playDuration) - TimeSpan.FromMilliseconds(preroll) };
        }
    }
}

namespace AsfMojo.Media
{
    public interface IAsfImageProperties
    {
        string FileName { get; set; }
        double Offset { get; set; }
        Bitmap AtOffset(double offset);
    }

    public static class AsfImage
    {
        /// <summary>The frame at that many seconds into the video, or null when there is none.</summary>
        public static Bitmap FromFile(string fileName, double offset)
        {
            ProcessStartInfo psi = new ProcessStartInfo("ffmpeg",
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "-v error -ss {0} -i \"{1}\" -frames:v 1 -f image2pipe -vcodec png -", offset, fileName.Replace('\\', '/')))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process ffmpeg = Process.Start(psi))
            {
                MemoryStream png = new MemoryStream();
                var errors = ffmpeg.StandardError.ReadToEndAsync();
                ffmpeg.StandardOutput.BaseStream.CopyTo(png);
                ffmpeg.WaitForExit();
                if (png.Length == 0) return null;
                png.Position = 0;
                using (Bitmap frame = new Bitmap(png))
                {
                    // At GDI+'s 96 dpi for a new bitmap, which the callers' resizing divides by.
                    Bitmap copy = new Bitmap(frame);
                    copy.SetResolution(96f, 96f);
                    return copy;
                }
            }
        }
    }
}
