/*
 * Renders WMV video frames as thumbnails by copying the document's stream into a temporary .wmv
 * file, reading frames from it with AsfMojo, and storing the images through Helper. All three
 * operations repeat the same setup: make sure the folder of the .png path from
 * Helper.GetSourceFilename exists, write the .wmv copy, and delete it once the frames are read.
 * GetCount and GenerateThumbnails space their frames the same way, so the count should match the
 * number of frames generated.
 */
using System;
using System.IO;
using System.Drawing;

namespace SPThumbnailExtender.Interne
{
    class ThumbnailWMV : ThumbnailBase
    {
        public ThumbnailWMV(Uri FileURI)
            : base(FileURI)
        {

        }
        public ThumbnailWMV(Uri FileURI, int Width, int Height)
            : base(FileURI, Width, Height)
        {

        }

        /// <summary>
        /// Takes the frame at position 1, which is also where the loop in GenerateThumbnails
        /// starts.
        /// </summary>
        public override Bitmap GenerateThumbnail()
        {
            return GenerateThumbnail(1);
        }

        /// <summary>
        /// Page is both the frame position handed to AsfImage.FromFile and the index the image is
        /// stored under, so any older thumbnail at that index is deleted before the insert.
        /// </summary>
        public override Bitmap GenerateThumbnail(int Page)
        {
            string strFilePath = Helper.GetSourceFilename(FileUri.AbsoluteUri, 0, 0, 0, ".png");

            FileInfo ouifn = new FileInfo(strFilePath);

            if (!ouifn.Directory.Exists)
                ouifn.Directory.Create();

            string strFilePath2 = Helper.GetSourceFilename(FileUri.AbsoluteUri, 0, 0, 0, ".wmv");

            byte[] b = new byte[0];
            // The whole document is read into memory before being written to disk; WriteAllBytes
            // replaces any earlier copy at the same path.
            b = Helper.ReadToEnd(GetFileStream());
            File.WriteAllBytes(strFilePath2, b);

            Bitmap bm;
            using (var video = new AsfMojo.File.AsfFile(strFilePath2))
            {
                strFilePath = Helper.GetSourceFilename(FileUri.AbsoluteUri, 0, 0, Page, ".png");
                bm = AsfMojo.Media.AsfImage.FromFile(strFilePath2, Page);
                Helper.DeleteThumbnail(FileUri, Page);
                Helper.InsertThumbnail(FileUri, Page, bm);
                File.Delete(strFilePath2);
            }
            return bm;
        }
        public override int GetCount()
        {
            string strFilePath = Helper.GetSourceFilename(FileUri.AbsoluteUri, 0, 0, 0, ".png");

            FileInfo ouifn = new FileInfo(strFilePath);

            if (!ouifn.Directory.Exists)
                ouifn.Directory.Create();

            string strFilePath2 = Helper.GetSourceFilename(FileUri.AbsoluteUri, 0, 0, 0, ".wmv");

            byte[] b = new byte[0];
            b = Helper.ReadToEnd(GetFileStream());
            File.WriteAllBytes(strFilePath2, b);

            int nbDepuisBD = 0;
            AsfMojo.Parsing.AsfFileProperties afp;
            using (AsfMojo.File.AsfFile video = new AsfMojo.File.AsfFile(strFilePath2))
            {
                afp = video.GetAsfObject<AsfMojo.Parsing.AsfFileProperties>();
                // Duration is cut to whole seconds, minus one: 61.4 s gives 60.
                nbDepuisBD = (int)afp.Duration.TotalSeconds - 1;
                File.Delete(strFilePath2);
            }

            // Frames are 15 s apart, or a tenth of the length past 120 s: 60 gives 60/15 = 4, 299
            // gives 299/29 = 10.
            int secondBetweenPicture = 15;
            if (nbDepuisBD > 120)
                secondBetweenPicture = nbDepuisBD / 10;

            return nbDepuisBD / secondBetweenPicture;
        }
        public override void GenerateThumbnails()
        {
            string strFilePath = Helper.GetSourceFilename(FileUri.AbsoluteUri, 0, 0, 0, ".png");

            FileInfo ouifn = new FileInfo(strFilePath);

            if (!ouifn.Directory.Exists)
                ouifn.Directory.Create();

            string strFilePath2 = Helper.GetSourceFilename(FileUri.AbsoluteUri, 0, 0, 0, ".wmv");

            byte[] b = new byte[0];
            b = Helper.ReadToEnd(GetFileStream());
            File.WriteAllBytes(strFilePath2, b);

            using (AsfMojo.File.AsfFile video = new AsfMojo.File.AsfFile(strFilePath2))
            {
                AsfMojo.Parsing.AsfFileProperties afp = video.GetAsfObject<AsfMojo.Parsing.AsfFileProperties>();
                int nbPage = (int)afp.Duration.TotalSeconds - 1;
                int page = 0;

                int secondBetweenPicture = 15;
                if (nbPage > 120)
                    secondBetweenPicture = nbPage / 10;

                // Existing thumbnails are cleared first, so the stored set always starts at index
                // 0.
                Helper.DeleteThumbnailsForDocument(FileUri);

                object objNbPage = Helper.GetParameter("SPThumbnailExtender.NbPage");
                int nbMaxPage;
                // A missing or non-numeric parameter leaves nbMaxPage at 0, which means no cap.
                if (objNbPage == null)
                    nbMaxPage = 0;
                else
                    int.TryParse(objNbPage.ToString(), out nbMaxPage);

                // For 299 s with a spacing of 29, frames are read at 1, 30, 59 … 291, giving
                // eleven positions.
                for (int i = 1; i < nbPage; i = i + secondBetweenPicture)
                {
                    if (nbMaxPage > 0 && page >= nbMaxPage)
                    {
                        break;
                    };
                    strFilePath = Helper.GetSourceFilename(FileUri.AbsoluteUri, 0, 0, i, ".png");

                    try
                    {
                        // A null frame or an exception skips the position without advancing page,
                        // so the stored indexes stay contiguous.
                        using (var bm = AsfMojo.Media.AsfImage.FromFile(strFilePath2, i))
                        {
                            if (bm != null)
                            {
                                Helper.InsertThumbnail(FileUri, page, bm);
                                page++;
                            }
                        }
                    }
                    catch { }
                }
                File.Delete(strFilePath2);
            }
        }
    }
}
