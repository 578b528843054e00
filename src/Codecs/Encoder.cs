using System;
using System.IO;
using static AstroPhotoCapture.Camera.EncodingBuffer;

namespace AstroPhotoCapture.Codecs
{
    /// <summary>
    /// Writes the frames of one capture run. Encode may be called from ThreadCount threads at
    /// once; Finish is called once after the last frame.
    /// </summary>
    public abstract class Encoder
    {
        protected string directory;

        public Encoder(string directory)
        {
            this.directory = directory;
        }

        public abstract void Encode(EncodingBufferElement se);

        public abstract void Finish();

        public abstract int ThreadCount { get; }

        public abstract string FileExtension { get; }

        /// <summary>
        /// One file per frame in the directory, e.g. "test_2024-05-01_22-10-05_0003.png" for the
        /// third frame of a run started at that time.
        /// </summary>
        protected string GenerateFilename(EncodingBufferElement se)
        {
            return Path.Combine(directory, se.Suffix + "_" + se.StartupDate.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + se.CurrentImageCount.ToString("0000") + FileExtension);
        }

        public static Encoder GetEncoderByExtension(string extension, string directory)
        {
            switch (extension)
            {
                case ".avi":
                    return new MJPGEncoder(directory);
                case ".ser":
                    return new SEREncoder(directory);
                case ".png":
                    return new PNGEncoder(directory);
                case ".tiff":
                    return new TIFFEncoder(directory);
                default:
                    throw new ArgumentException("No encoder for " + extension);
            }
        }
    }
}
