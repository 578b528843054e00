using OpenCvSharp;
using System;

namespace AstroPhotoCapture.Camera
{
    /// <summary>
    /// One frame from the camera together with the settings it was taken with.
    /// </summary>
    public class CameraImage : IDisposable
    {
        public Mat Image { get; private set; }
        public CameraImageInfo Info { get; private set; }

        public CameraImage(Mat image, CameraImageInfo info)
        {
            this.Image = image;
            this.Info = info;
        }

        public void Dispose()
        {
            Image.Dispose();
        }
    }
}
