/*
 * Records a timed video. The constructor subscribes to the driver's frame and exposure events and
 * creates the encoder for the file extension plus an EncodingBuffer, but frames are dropped until
 * Start sets running and the end time. Each accepted frame gets its own image handle, is queued
 * with a running count, has its info kept for the log and triggers a status update. The first
 * frame at or after the end time, or after Stop, calls finish, which unsubscribes, completes the
 * buffer and writes a key-value log of the last frame's settings; the finished callback then runs
 * on a new thread.
 */
using AstroPhotoCapture.Codecs;
using AstroPhotoCapture.Service;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using static System.Diagnostics.FileVersionInfo;

namespace AstroPhotoCapture.Camera
{
    class SaveVideoConsumer : IImageConsumer
    {
        ConsumerFinishedCallback callback;
        float exposureTime;
        string fileExtension;
        BufferChangedCallback bufferChangedCallback;
        VideoConsumerStatusCallback statusCallback;
        BaseCameraDriver cameraDriver;
        float duration;
        string suffix;
        /// <summary>
        /// Local time at construction; used only for the two timestamp lines of the log.
        /// </summary>
        DateTime startupDate;
        /// <summary>
        /// Local time; it stays DateTime.MinValue until Start, and Stop moves it to now.
        /// </summary>
        DateTime endTime;
        bool running = false;
        /// <summary>
        /// UTC time of Start; passed to every queued element and used for the log's duration, frame
        /// rate and file name.
        /// </summary>
        DateTime startTime;
        EncodingBuffer scheduler;

        int currentImageCount = 0;
        Encoder encoder;

        /// <summary>
        /// Info of every queued frame; the log reads its last entry and its count.
        /// </summary>
        List<CameraImageInfo> frames = new List<CameraImageInfo>();

        public SaveVideoConsumer(string suffix, string fileExtension, ConsumerFinishedCallback callback, float duration, BaseCameraDriver driver, VideoConsumerStatusCallback statusCallback, float exposureTime, BufferChangedCallback bufferChangedCallback, float memory)
        {
            this.bufferChangedCallback = bufferChangedCallback;
            this.statusCallback = statusCallback;
            this.cameraDriver = driver;
            // Subscribed before Start, so DataArrivalV2 also sees early frames, which it drops
            // while running is false.
            this.cameraDriver.DataArrivalEventV2 += DataArrivalV2;
            this.cameraDriver.ExposureTimeEvent += ExposureTimeTick;
            this.duration = duration;
            this.suffix = suffix;
            this.startupDate = DateTime.Now;
            this.callback = callback;
            this.exposureTime = exposureTime;
            this.fileExtension = fileExtension;

            this.encoder = Encoder.GetEncoderByExtension(fileExtension, StorageService.Instance.VideoSaveDirectory);
            this.scheduler = new EncodingBuffer(this.encoder, bufferChangedCallback, memory);

            // Before Start endTime is MinValue, so this first update reports zero time left and
            // the fraction clamped to 1.
            updateStatus();
        }

        public void DataArrivalV2(HandledRessource<CameraImage> image, int binning)
        {
            // The flag is read under the same lock Start and finish write it with; the rest of the
            // handler runs outside the lock.
            lock (this) { 
                if (!running)
                {
                    return;
                }
            }

            // Taking a handle keeps the image alive for the queued element; the encoder worker
            // disposes it later.
            var imageHandle = image.RequestHandle();
            // Incremented before queueing, so the first frame carries count 1.
            this.currentImageCount++;

            // add may block under memory pressure or a full queue, stalling this handler until
            // room is made.
            this.scheduler.add(new EncodingBuffer.EncodingBufferElement()
            {
                ExposureTime = this.exposureTime,
                Suffix = this.suffix,
                StartupDate = this.startTime,
                CameraImage = imageHandle,
                CurrentImageCount = this.currentImageCount
            });

            frames.Add(imageHandle.GetRessource().Info);

            updateStatus();

            // The end is checked only when a frame arrives, so without frames the recording does
            // not finish; Stop works the same way by moving endTime to now.
            if (endTime <= DateTime.Now)
            {
                finish();
                if (callback != null)
                {
                    // The callback gets its own thread so it does not run on the thread delivering
                    // frames.
                    new Thread(() => { callback.Invoke(this); }).Start();
                }
            }
        }

        private void ExposureTimeTick(object sender, float current, float total)
        {
            updateStatus();
        }

        private void updateStatus()
        {
            // Elapsed share of the duration: with 60 s total and 45 s left, (60 - 45) / 60 = 0.25;
            // below 0 becomes 0 and the call below caps it at 1.
            var percentage = ((float)(duration - this.endTime.Subtract(DateTime.Now).TotalSeconds)) / duration;
            if (percentage < 0)
            {
                percentage = 0;
            }
            TimeSpan timeRemaining;
            if (endTime > DateTime.Now)
            {
                timeRemaining = endTime.Subtract(DateTime.Now);
            }else
            {
                timeRemaining = new TimeSpan(0);
            }

            this.statusCallback?.Invoke(timeRemaining, Math.Min(percentage, 1));
        }

        public void Start()
        {
            lock (this)
            {
                running = true;
                // startTime is UTC while endTime is local; the log converts frame dates to UTC
                // before subtracting startTime.
                startTime = DateTime.UtcNow;
                endTime = DateTime.Now.Add(TimeSpan.FromSeconds(duration));
            }
        }

        public void Stop()
        {
            this.endTime = DateTime.Now;
        }

        void finish()
        {
            lock (this)
            {
                // Cleared first so frames arriving meanwhile are dropped before the handlers are
                // removed.
                running = false;
            }
            cameraDriver.DataArrivalEventV2 -= DataArrivalV2;
            cameraDriver.ExposureTimeEvent -= ExposureTimeTick;

            // Blocks the caller while the buffer's progress dialog is open; the dialog closes
            // itself once encoding completes.
            scheduler.finish(() => { });
            saveInfoFile();
        }

        private void saveInfoFile()
        {
            List<string> data = new List<string>();

            // Without any queued frame no log file is written.
            if (frames.Count == 0)
            {
                return;
            }

            // All frame-specific values below come from the last frame only.
            var exportFrame = frames[frames.Count - 1];
            data.Add("[" + cameraDriver.Model + "]");
            data.Add("Output Format=" + fileExtension);

            string colour_space;
            // The first matching flag wins and the bit depth is appended: a RAW 12-bit frame gives
            // "RAW 12-Bit", a frame with no flag just "12-Bit".
            if (exportFrame.IsRAW)
            {
                colour_space = "RAW ";
            }
            else if (exportFrame.IsRGB)
            {
                colour_space = "RGB ";
            }
            else if (exportFrame.IsMONO)
            {
                colour_space = "MONO ";
            }
            else
            {
                colour_space = "";
            }

            colour_space = colour_space + exportFrame.RawBits.ToString() + "-Bit";
            data.Add("Colour Space=" + colour_space);
            data.Add("Exposure=" + exposureTime.ToString() + "ms");

            if(exportFrame.Gamma != null)
            {
                data.Add("Gamma=" + exportFrame.Gamma.Value.ToString("0.00"));
            }


            string dataBinning;
            // Values outside the four known binnings leave the entry empty.
            switch (cameraDriver.Binning)
            {
                case Binnings.NO_BINNING:
                    dataBinning = "No binning";
                    break;
                case Binnings.BINNING_2x2:
                    dataBinning = "2x2";
                    break;
                case Binnings.BINNING_3x3:
                    dataBinning = "3x3";
                    break;
                case Binnings.BINNING_4x4:
                    dataBinning = "4x4";
                    break;
                default:
                    dataBinning = "";
                    break;
            }

            data.Add("Binning=" + dataBinning);

            string cgMode = "Not available";
            if (cameraDriver.ConversionGainSettable)
            {
                cgMode = cameraDriver.ConversionGain + "";
            }
            data.Add("Conversion Gain Mode=" + cgMode);
            data.Add("Region Of Interest=" + exportFrame.RoiApplied);

            if (exportFrame.RoiApplied)
            {
                data.Add("Capture Area=" + exportFrame.RoiWidth + "x" + exportFrame.RoiHeight);
                data.Add("Capture Area OffsetX=" + exportFrame.RoiOffsetX);
                data.Add("Capture Area OffsetY=" + exportFrame.RoiOffsetY);
            }

            string cooling = "Not available";
            if (cameraDriver.CanSetTemperature)
            {
                cooling = cameraDriver.CoolingEnabled + "";
            }
            data.Add("Cooling=" + cooling);

            // A target temperature is written only when the camera can set temperature and the
            // frame recorded one.
            if (cameraDriver.CanSetTemperature)
            {
                if(exportFrame.TargetTemperature != null)
                {
                    data.Add("Target Temperature=" + exportFrame.TargetTemperature.Value.ToString("0.00") + "°C");
                }
                
            }

            if (exportFrame.Temperature != null)
            {
                data.Add("EndTemperature=" + exportFrame.Temperature.Value.ToString("0.00") + "°C");
            }
            data.Add("Analog Gain=" + exportFrame.AnalogGain.ToString("0.00") + " dB/10");
            data.Add("Linear Gain=" + exportFrame.LinearGain.ToString("0.00"));
            data.Add("TimeStamp UTC=" + startupDate.ToUniversalTime().ToString("dd.MM.yyyy HH:mm:ss.ff"));
            data.Add("TimeStamp Local=" + startupDate.ToString("dd.MM.yyyy HH:mm:ss.ff"));
            // This is the time from Start to the last frame; startTime is in UTC.
            data.Add("Duration Real Time=" + (exportFrame.CreationDate.ToUniversalTime().Subtract(startTime).TotalMilliseconds / 1000).ToString("0.00") + "s");
            data.Add("Frame Count=" + frames.Count);
            // The divisor is at least one second: 30 frames over 0.5 s give 30.00 fps, and 300
            // frames over 10 s also give 30.00.
            data.Add("Frame Rate=" + (frames.Count / Math.Max(exportFrame.CreationDate.ToUniversalTime().Subtract(startTime).TotalSeconds, 1)).ToString("0.00") + " fps");


            // The version text is the file version of the running assembly.
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string version = versionInfo.FileVersion;

            data.Add("");
            data.Add("AstroPhotoCapture Version=" + version);

            // The log name comes from the storage service using the UTC start and last-frame
            // times, the suffix and a .log extension.
            var finalFile = StorageService.Instance.FinalVideoName(StorageService.Instance.VideoSaveDirectory, this.startTime, exportFrame.CreationDate.ToUniversalTime(), suffix, ".log");

            StorageService.Instance.WriteKeyValuePairFile(finalFile, data);
        }
    }
}
