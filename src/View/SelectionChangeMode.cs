/*
 * Enumerates interaction modes: moving the image, or selecting, moving or resizing a region.
 */
namespace AstroPhotoCapture.View
{
    public enum SelectionChangeMode
    {
        IMAGE_MOVE, ROI_SELECT, ROI_MOVE, ROI_RESIZE_TOP, ROI_RESIZE_BOTTOM, ROI_RESIZE_RIGHT, ROI_RESIZE_LEFT
    }
}
