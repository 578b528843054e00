namespace AstroPhotoCapture.Camera
{
    /// <summary>
    /// The values are the tab indices: photo is tab 0 and video is tab 1.
    /// </summary>
    public enum CameraMode
    {
        POMode = 0,
        VIMode = 1
    }
}
