namespace AstroPhotoCapture.Camera
{
    /// <summary>
    /// A colour space a camera can deliver: raw or processed (RGB, or MONO on a monochrome
    /// camera), at a bit depth per sample.
    /// </summary>
    public class ImageMode
    {
        public bool IsMonochromatic { get; private set; }
        public int RawBits { get; private set; }
        public bool IsRaw { get; private set; }

        public ImageMode(bool isMonochromatic, int rawBits, bool isRaw)
        {
            this.IsMonochromatic = isMonochromatic;
            this.RawBits = rawBits;
            this.IsRaw = isRaw;
        }

        /// <summary>
        /// Named as the video log names colour spaces, e.g. "RAW 12-Bit" or "RGB 8-Bit".
        /// </summary>
        public string DisplayText
        {
            get
            {
                return (IsRaw ? "RAW " : IsMonochromatic ? "MONO " : "RGB ") + RawBits + "-Bit";
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ImageMode;
            return other != null && other.IsMonochromatic == IsMonochromatic && other.RawBits == RawBits && other.IsRaw == IsRaw;
        }

        public override int GetHashCode()
        {
            return (RawBits * 2 + (IsRaw ? 1 : 0)) * 2 + (IsMonochromatic ? 1 : 0);
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
