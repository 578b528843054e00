/*
 * Delegate that EncodingBuffer invokes with its memory use as a fraction capped at 1.
 */
namespace AstroPhotoCapture.Camera
{
    public delegate void BufferChangedCallback(float percent);
}
