/*
 * Plain data for one camera model's capture settings, kept in a list in
 * APCSettings.CameraSettings, with separate exposure, gain, gamma, format, count or length and
 * suffix for photo and for video.
 */
namespace AstroPhotoCapture.Model
{
    /// <summary>
    /// The stored settings of one camera model. A null value means not stored.
    /// </summary>
    public class CameraSetting
    {
        public string CameraModel { get; set; }
        public string Colorspace { get; set; }

        public float? PhotoExposureTimeMillisec { get; set; }
        public float? PhotoGain { get; set; }
        public float? PhotoGamma { get; set; }
        public string PhotoFormat { get; set; }
        public int? PhotoImageCount { get; set; }
        public string PhotoSuffix { get; set; }

        /// <summary>
        /// Video exposure is in milliseconds, as for photos, but the video length is in seconds.
        /// </summary>
        public float? VideoExposureTimeMillisec { get; set; }
        public float? VideoGain { get; set; }
        public float? VideoGamma { get; set; }
        public string VideoFormat { get; set; }
        public float? VideoDurationSeconds { get; set; }
        public string VideoSuffix { get; set; }

        public string Binning { get; set; }
        public string CGMode { get; set; }
        public RoiSetting Roi { get; set; }
    }
}
