/*
 * Driver variant that switches the camera to non-raw RGB output and sizes frames as three-channel
 * matrices, 8-bit per channel up to 8 raw bits and 16-bit above, so 12 bits give CV_16UC3.
 */
using static Omegonprocam;
using OpenCvSharp;

namespace AstroPhotoCapture.Camera
{
    public class RgbCameraDriver : BaseCameraDriver
    {
        public RgbCameraDriver(CameraDevice cameraDev, int rawBits) : base(cameraDev, rawBits)
        {
            // Both options are set before any capture, and the RGB option value depends on whether
            // the depth exceeds 8 bits.
            camera.put_Option(eOPTION.OPTION_RAW, 0);
            camera.put_Option(eOPTION.OPTION_RGB, rawBits > 8 ? 1 : 0);
            GammaSettable = true;
        }

        protected override MatType DetermineMatrixType()
        {
            if (RawBits <= 8)
            {
                return MatType.CV_8UC3;
            }

            return MatType.CV_16UC3;
        }

        protected override int GetChannelCount()
        {
            return 3;
        }
    }
}
