/*
 * Enumerates three modes; NOT_AVAILABLE is zero and so the default value.
 */
namespace AstroPhotoCapture.Camera
{
    public enum CGModes
    {
        NOT_AVAILABLE = 0,
        LCG = 1,
        HCG = 2
    }
}
