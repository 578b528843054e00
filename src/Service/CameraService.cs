using AstroPhotoCapture.Camera;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AstroPhotoCapture.Service
{
    public class CameraService
    {
        private static readonly CameraService instance = new CameraService();

        public static CameraService Instance
        {
            get { return instance; }
        }

        private CameraService()
        {
        }

        /// <summary>
        /// The cameras the SDK finds now; read afresh on every call.
        /// </summary>
        public List<CameraDevice> CameraDevices
        {
            get { return Omegonprocam.EnumV2().Select(d => new CameraDevice(d)).ToList(); }
        }

        /// <summary>
        /// A colour camera's processed modes get the RGB driver, raw and mono modes the raw
        /// driver. Null when the camera cannot be opened in that mode.
        /// </summary>
        public BaseCameraDriver OpenCamera(CameraDevice device, ImageMode mode)
        {
            try
            {
                if (!device.IsMonochromatic && !mode.IsRaw)
                {
                    return new RgbCameraDriver(device, mode.RawBits);
                }
                return new BaseCameraDriver(device, mode.RawBits);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
