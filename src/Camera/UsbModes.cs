/*
 * Lists the USB connection modes, numbered 0 to 2, each with a Display description.
 */
using static AstroPhotoCapture.View.Converter.EnumExtension;

namespace AstroPhotoCapture.Camera
{
    public enum UsbModes
    {
        [Display(Description = "USB2")]
        USB2 = 0,
        [Display(Description = "USB3 über USB2")]
        USB3_OVER_2 = 1,
        [Display(Description = "USB3")]
        USB3 = 2
    }
}
