/*
 * Enumerates pixel binning settings from none to 4 x 4, numbered 0 to 3, each carrying a Display
 * description.
 */
using static AstroPhotoCapture.View.Converter.EnumExtension;

namespace AstroPhotoCapture.Camera
{
    public enum Binnings
    {
        [Display(Description = "Deaktiviert")]
        NO_BINNING = 0,
        [Display(Description = "2 x 2")]
        BINNING_2x2 = 1,
        [Display(Description = "3 x 3")]
        BINNING_3x3 = 2,
        [Display(Description = "4 x 4")]
        BINNING_4x4 = 3
    }
}
