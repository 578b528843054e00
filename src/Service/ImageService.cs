/*
 * Holds a single shared set of OpenCV helpers that build a display image by cropping a region,
 * scaling it and pasting it onto a canvas. CreateMatWithColor makes an 8-bit three-channel dark
 * gray canvas, which is the only destination type CopyImage accepts. CopyImage writes gray and
 * 16-bit parts into that canvas after converting them to 8-bit three-channel data, and uses
 * DownscaleTo8Bit for the 16-bit cases. GetImagePart and Resize return new Mat objects, and the
 * caller is expected to dispose of them.
 */
using OpenCvSharp;
using System;

namespace AstroPhotoCapture.Service
{
    class ImageService
    {
        private static readonly ImageService instance = new ImageService();

        public static ImageService Instance
        {
            get { return instance; }
        }

        public Mat GetImagePart(Mat image, int offsetX, int offsetY, int destinationWidth, int destinationHeight)
        {
            // Width and height are capped at the source size, so a 4000-pixel-wide request on a
            // 1920-wide image gives a 1920-wide region; the returned Mat is an OpenCV view that
            // shares the source's pixel data.
            int width = Math.Min(destinationWidth, image.Width);
            int height = Math.Min(destinationHeight, image.Height);
            return new Mat(image, new Rect(offsetX, offsetY, width, height));
        }

        internal Mat CreateMatWithColor(int destinationWidth, int destinationHeight)
        {
            // The Mat constructor takes rows before columns, which is why height comes first;
            // every pixel starts at (64,64,64), a dark gray.
            return new Mat(destinationHeight, destinationWidth, MatType.CV_8UC3,new Scalar(64,64,64));
        }

        internal Mat Resize(Mat image, float factor)
        {
            // A target size of (0,0) lets OpenCV compute the output size from the factors, so a
            // factor of 0.5 on a 1000x800 image gives 500x400.
            return image.Resize(new OpenCvSharp.Size(0, 0), factor, factor,InterpolationFlags.Linear);
        }

        /// <summary>
        /// offsetX and offsetY of part to show.
        /// </summary>
        internal void CopyImage(Mat destinationImage, Mat resizedPartToShow, int offsetX, int offsetY)
        { 
            // A destination of any other type throws before anything is copied.
            if(destinationImage.Type() != MatType.CV_8UC3)
            {
                throw new NotImplementedException();
            }

            // A part whose type matches none of the branches below leaves the destination
            // unchanged.
            if (resizedPartToShow.Type() == MatType.CV_8UC3)
            {
                // destinationPart is a view into destinationImage at the given offset, so CopyTo
                // writes the pixels directly into the destination.
                using (Mat destinationPart = new Mat(destinationImage, new Rect(offsetX, offsetY, resizedPartToShow.Width, resizedPartToShow.Height)))
                {
                    resizedPartToShow.CopyTo(destinationPart);
                }
            }
            else if (resizedPartToShow.Type() == MatType.CV_8UC1)
            {
                using (Mat destinationPart = new Mat(destinationImage, new Rect(offsetX, offsetY, resizedPartToShow.Width, resizedPartToShow.Height)))
                {
                    using (Mat rgbPart = resizedPartToShow.CvtColor(ColorConversionCodes.GRAY2RGB))
                    {
                        rgbPart.CopyTo(destinationPart);
                    }
                }
            }
            else if (resizedPartToShow.Type() == MatType.CV_16UC1)
            {
                using (Mat destinationPart = new Mat(destinationImage, new Rect(offsetX, offsetY, resizedPartToShow.Width, resizedPartToShow.Height)))
                {
                    // The gray 16-bit part is first expanded to three 16-bit channels;
                    // DownscaleTo8Bit then sees CV_16UC3 and returns CV_8UC3, which matches the
                    // destination.
                    using (Mat rgbPart = resizedPartToShow.CvtColor(ColorConversionCodes.GRAY2RGB))
                    {
                        using (Mat eightbitMono = DownscaleTo8Bit(rgbPart))
                        {
                            eightbitMono.CopyTo(destinationPart);
                        }
                    }
                }
            }
            else if (resizedPartToShow.Type() == MatType.CV_16UC3)
            {
                using (Mat destinationPart = new Mat(destinationImage, new Rect(offsetX, offsetY, resizedPartToShow.Width, resizedPartToShow.Height)))
                {
                    using (Mat eightBitBuffer = DownscaleTo8Bit(resizedPartToShow))
                    {
                        eightBitBuffer.CopyTo(destinationPart);
                    }
                }
            }
        }

        public Mat DownscaleTo8Bit(Mat source)
        {
            MatType destType;
            // Only CV_16UC3 maps to a three-channel result; every other source type is given a
            // single-channel 8-bit target.
            if(source.Type() == MatType.CV_16UC3)
            {
                destType = MatType.CV_8UC3;
            }
            else
            {
                destType = MatType.CV_8UC1;
            }
            Mat eightBitBuffer = new Mat(source.Height, source.Width, destType);
            // ConvertTo multiplies each value by the factor and saturates to 8 bits, so 65535
            // becomes 255 and 32768 becomes 128 after rounding.
            source.ConvertTo(eightBitBuffer, destType,calculateFactor16To8());
            return eightBitBuffer;
        }

        private double calculateFactor16To8()
        {
            // The factor is 255 / 65535, which is exactly 1/257 (about 0.00389).
            double destinationBitDepth = Math.Pow(2, 8) - 1;
            double sourceBitDepth = Math.Pow(2, 16) - 1;
            return destinationBitDepth / sourceBitDepth;
        }
    }
}
