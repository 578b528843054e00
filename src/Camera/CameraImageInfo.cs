using System;

namespace AstroPhotoCapture.Camera
{
    /// <summary>
    /// Describes a frame: its format, the ROI it was taken with and the camera state at that time.
    /// Gamma and the temperatures are null where the camera cannot give them.
    /// </summary>
    public class CameraImageInfo
    {
        public DateTime CreationDate { get; set; }
        public bool IsRAW { get; set; }
        public bool IsRGB { get; set; }
        public bool IsMONO { get; set; }
        public int RawBits { get; set; }
        /// <summary>
        /// FourCC of the pixel layout, e.g. a Bayer pattern for raw colour frames or YYYY for mono.
        /// </summary>
        public uint RawFormat { get; set; }
        public float? Gamma { get; set; }
        public bool RoiApplied { get; set; }
        public int RoiWidth { get; set; }
        public int RoiHeight { get; set; }
        public int RoiOffsetX { get; set; }
        public int RoiOffsetY { get; set; }
        public float? Temperature { get; set; }
        public float? TargetTemperature { get; set; }
        public float AnalogGain { get; set; }
        public float LinearGain { get; set; }
    }
}
