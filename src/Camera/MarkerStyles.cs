/*
 * Enumerates marker styles: none, a cross or a plus, with NONE as zero.
 */
namespace AstroPhotoCapture.Camera
{
    public enum MarkerStyles
    {
        NONE,
        CROSS,
        PLUS
    }
}
