/*
 * Gives typed access to the program's translated texts: each property asks the shared
 * ResourceManager for the string under its own name, in the culture held by Culture, which
 * CultureResources.ChangeCulture sets. Nothing is cached, so a text read after a culture change
 * comes in the new language, while text already shown keeps the old one. A key missing from a
 * translation falls back to the neutral resources.
 */
using System.Globalization;
using System.Resources;

namespace AstroPhotoCapture.Properties
{
    /// <summary>
    /// Strongly typed access to the texts in Resources.resx and its translations. Culture selects
    /// the translation; null means the current UI culture.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// The base name must equal the namespace plus the resx file name; if no resources match
        /// it, every lookup throws MissingManifestResourceException.
        /// </summary>
        public static ResourceManager ResourceManager { get; } = new ResourceManager("AstroPhotoCapture.Properties.Resources", typeof(Resources).Assembly);

        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// Each property passes its own name as the key, so a text renamed in the resx needs the
        /// same name here, else GetString returns null.
        /// </summary>
        public static string ButtonStartPhotoPreview => ResourceManager.GetString("ButtonStartPhotoPreview", Culture);
        public static string ButtonStopPhotoPreview => ResourceManager.GetString("ButtonStopPhotoPreview", Culture);
        public static string ButtonStartLiveView => ResourceManager.GetString("ButtonStartLiveView", Culture);
        public static string ButtonStopLiveView => ResourceManager.GetString("ButtonStopLiveView", Culture);
        public static string LabelPhotoStartSingleImage => ResourceManager.GetString("LabelPhotoStartSingleImage", Culture);
        public static string LabelPhotoStopSingleImage => ResourceManager.GetString("LabelPhotoStopSingleImage", Culture);
        public static string LabelPhotoStartSequence => ResourceManager.GetString("LabelPhotoStartSequence", Culture);
        public static string LabelPhotoStopSequence => ResourceManager.GetString("LabelPhotoStopSequence", Culture);
        public static string LabelVideoStartRecord => ResourceManager.GetString("LabelVideoStartRecord", Culture);
        public static string LabelVideoStopRecord => ResourceManager.GetString("LabelVideoStopRecord", Culture);
        public static string SliderMemoryText => ResourceManager.GetString("SliderMemoryText", Culture);
        public static string SliderMemoryImageCount => ResourceManager.GetString("SliderMemoryImageCount", Culture);
        public static string StatusMsgRecordVideo => ResourceManager.GetString("StatusMsgRecordVideo", Culture);
        public static string StatusMsgTakePhoto => ResourceManager.GetString("StatusMsgTakePhoto", Culture);
        public static string StatusMsgPhotoPreview => ResourceManager.GetString("StatusMsgPhotoPreview", Culture);
        public static string StatusMsgLiveView => ResourceManager.GetString("StatusMsgLiveView", Culture);
        public static string StatusMsgTakeSequence => ResourceManager.GetString("StatusMsgTakeSequence", Culture);
        public static string SliderParamExposureTimeVideoText => ResourceManager.GetString("SliderParamExposureTimeVideoText", Culture);
    }
}
