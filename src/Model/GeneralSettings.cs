namespace AstroPhotoCapture.Model
{
    public class GeneralSettings
    {
        /// <summary>
        /// Two-letter ISO language name, e.g. "de".
        /// </summary>
        public string Language { get; set; }
        public float? MemoryAllocationPercent { get; set; }
        public string PhotoDirectory { get; set; }
        public string VideoDirectory { get; set; }
    }
}
