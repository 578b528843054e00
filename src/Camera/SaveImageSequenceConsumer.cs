using AstroPhotoCapture.Codecs;
using AstroPhotoCapture.Service;
using System;
using System.Threading;

namespace AstroPhotoCapture.Camera
{
    /// <summary>
    /// Saves a set number of frames from the camera driver as single images into the photo save
    /// directory, then raises the callback.
    /// </summary>
    class SaveImageSequenceConsumer : IImageConsumer
    {
        ConsumerFinishedCallback callback;
        float exposureTime;
        PhotoConsumerStatusCallback statusCallback;
        BaseCameraDriver cameraDriver;
        int imageCount;
        string prefix;
        bool running = false;
        DateTime startTime;
        EncodingBuffer scheduler;

        int currentImageCount = 0;

        /// <summary>
        /// Subscribes to the driver straight away, but frames are ignored until Start sets running.
        /// The memory value is a percentage of total physical memory.
        /// </summary>
        public SaveImageSequenceConsumer(string prefix, string fileExtension, ConsumerFinishedCallback callback, int imageCount, BaseCameraDriver driver, PhotoConsumerStatusCallback statusCallback, float exposureTime, BufferChangedCallback bufferChangedCallback, int memory)
        {
            this.prefix = prefix;
            this.callback = callback;
            this.imageCount = imageCount;
            this.statusCallback = statusCallback;
            this.exposureTime = exposureTime;
            this.cameraDriver = driver;
            this.cameraDriver.DataArrivalEventV2 += DataArrivalV2;
            this.cameraDriver.ExposureTimeEvent += ExposureTimeTick;

            // The encoder is picked by file extension and writes into the photo save directory.
            var encoder = Encoder.GetEncoderByExtension(fileExtension, StorageService.Instance.PhotoSaveDirectory);
            this.scheduler = new EncodingBuffer(encoder, bufferChangedCallback, memory);

            updateStatus(0);
        }

        /// <summary>
        /// Queues each frame with its number for encoding, and finishes after the last one.
        /// </summary>
        public void DataArrivalV2(HandledRessource<CameraImage> image, int binning)
        {
            bool last;
            lock (this)
            {
                if (!running)
                {
                    return;
                }

                this.currentImageCount++;
                // The handle keeps the image alive until an encoding thread disposes it.
                this.scheduler.add(new EncodingBuffer.EncodingBufferElement()
                {
                    ExposureTime = this.exposureTime,
                    Suffix = this.prefix,
                    StartupDate = this.startTime,
                    CameraImage = image.RequestHandle(),
                    CurrentImageCount = this.currentImageCount,
                    TotalImageCount = this.imageCount
                });
                last = this.currentImageCount >= this.imageCount;
                running = !last;
            }

            updateStatus(0);
            if (last)
            {
                finish();
            }
        }

        private void ExposureTimeTick(object sender, float current, float total)
        {
            updateStatus(current);
        }

        /// <summary>
        /// The frames taken plus the exposed share of the current frame, out of the total. For
        /// example, 2 of 4 frames of 1000 ms with 500 ms exposed gives 0.625 and 1.5 s left.
        /// </summary>
        private void updateStatus(float currentExposure)
        {
            var done = currentImageCount + (exposureTime > 0 ? Math.Min(currentExposure / exposureTime, 1) : 0);
            var timeRemaining = TimeSpan.FromMilliseconds(Math.Max((imageCount - done) * exposureTime, 0));
            this.statusCallback?.Invoke(Math.Min(currentImageCount + 1, imageCount), imageCount, timeRemaining, Math.Min(done / imageCount, 1));
        }

        public void Start()
        {
            lock (this)
            {
                running = true;
                startTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Ends the sequence at once with the frames taken so far, since the camera delivers no
        /// more frames once it is back in trigger mode.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (!running)
                {
                    return;
                }
                running = false;
            }
            finish();
        }

        void finish()
        {
            cameraDriver.DataArrivalEventV2 -= DataArrivalV2;
            cameraDriver.ExposureTimeEvent -= ExposureTimeTick;

            // This call blocks on the UI dispatcher while the modal buffer window is shown.
            scheduler.finish(() => { });
            if (callback != null)
            {
                // The callback runs on its own thread, as the video consumer's does.
                new Thread(() => { callback.Invoke(this); }).Start();
            }
        }
    }
}
