/*
 * A region of interest stored with a CameraSetting, as offset and size, each nullable so any part
 * can stay unset.
 */
namespace AstroPhotoCapture.Model
{
    public class RoiSetting
    {
        public int? OffsetX { get; set; }
        public int? OffsetY { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }

        /// <summary>
        /// Leaves all four values null.
        /// </summary>
        public RoiSetting()
        {
        }

        public RoiSetting(int? offsetX, int? offsetY, int? width, int? height)
        {
            this.OffsetX = offsetX;
            this.OffsetY = offsetY;
            this.Width = width;
            this.Height = height;
        }
    }
}
