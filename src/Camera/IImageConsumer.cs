/*
 * Defines the frame-receiving interface and a callback naming the consumer that finished.
 */
namespace AstroPhotoCapture.Camera
{
    public delegate void ConsumerFinishedCallback(IImageConsumer sender);

    public interface IImageConsumer
    {
        void DataArrivalV2(HandledRessource<CameraImage> image, int binning);
    }
}
