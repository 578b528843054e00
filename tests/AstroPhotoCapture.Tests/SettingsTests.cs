/*
 * Checks the capture encoders and the settings store against the simulated colour camera. Each
 * test instance gets a fresh capture folder and a UTC start time that feeds the file names.
 * TakeFrames opens the colour device in a named mode and gathers a handle on each frame that
 * arrives. Encode passes those handles through an encoder with 1-based sequence numbers and then
 * calls Finish. The tests then read the written files back, either with OpenCV or as raw bytes, or
 * reload the settings through a newly built store.
 */
using AstroPhotoCapture.Camera;
using AstroPhotoCapture.Codecs;
using AstroPhotoCapture.Model;
using AstroPhotoCapture.Service;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using static AstroPhotoCapture.Camera.EncodingBuffer;

namespace AstroPhotoCapture.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test writes into its own empty
        /// folder, which also becomes the storage service's photo and video folder.
        /// </summary>
        string folder = TestFolders.NewCaptureFolder();
        /// <summary>
        /// Passed as StartupDate to every element and reused to build the expected file names.
        /// </summary>
        DateTime start = DateTime.UtcNow;

        /// <summary>
        /// Frames from the simulated colour camera in the given mode, as the capture consumers
        /// take them: a handle on each.
        /// </summary>
        static List<HandledRessource<CameraImage>.Handle> TakeFrames(string mode, int count)
        {
            // Single throws unless exactly one non-monochrome device is listed.
            var device = CameraService.Instance.CameraDevices.Single(d => !d.IsMonochromatic);
            var driver = CameraService.Instance.OpenCamera(device, device.SupportedImageModes.Single(m => m.DisplayText == mode));
            // The collection lets the test wait, with a timeout, for frames that the event handler
            // adds.
            var frames = new BlockingCollection<HandledRessource<CameraImage>.Handle>();
            // Each frame is held through a handle until Encode disposes it.
            driver.DataArrivalEventV2 += (image, binning) => frames.Add(image.RequestHandle());
            driver.CameraExposureTime = 10;
            driver.VideoMode();
            driver.Start();
            try
            {
                // Waits up to 5000 ms for each frame, so a stalled camera fails the assertion
                // instead of hanging the test.
                return Enumerable.Range(0, count).Select(i => { Assert.True(frames.TryTake(out var h, 5000)); return h; }).ToList();
            }
            finally
            {
                // The driver stops even when a wait fails.
                driver.Stop();
            }
        }

        /// <summary>
        /// Encodes the frames as the encoding buffer does, numbered as the sequence consumer
        /// numbers them, and disposes each handle after it was encoded.
        /// </summary>
        void Encode(Encoder encoder, List<HandledRessource<CameraImage>.Handle> frames)
        {
            for (var i = 0; i < frames.Count; i++)
            {
                using (frames[i])
                {
                    // The count is 1-based, so three frames are numbered 1 to 3, which become the
                    // _0001 to _0003 suffixes.
                    encoder.Encode(new EncodingBufferElement { Suffix = "test", StartupDate = start, CameraImage = frames[i], CurrentImageCount = i + 1, TotalImageCount = frames.Count, ExposureTime = 10 });
                }
            }
            // The video checks look at the file only after Finish has run.
            encoder.Finish();
        }

        [Fact]
        public void GetEncoderByExtensionPicksEachEncoder()
        {
            Assert.IsType<PNGEncoder>(Encoder.GetEncoderByExtension(".png", folder));
            Assert.IsType<TIFFEncoder>(Encoder.GetEncoderByExtension(".tiff", folder));
            Assert.IsType<MJPGEncoder>(Encoder.GetEncoderByExtension(".avi", folder));
            Assert.IsType<SEREncoder>(Encoder.GetEncoderByExtension(".ser", folder));
            // An extension that no encoder handles is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => Encoder.GetEncoderByExtension(".jpg", folder));
        }

        [Theory]
        [InlineData(".png", "RGB 8-Bit", 8)]
        [InlineData(".tiff", "RAW 12-Bit", 16)]
        public void ImageSequenceWritesOneReadableFilePerFrameNamedApart(string extension, string mode, int depth)
        {
            Encode(Encoder.GetEncoderByExtension(extension, folder), TakeFrames(mode, 3));

            // The numbers are zero-padded, so sorting by name puts the files in frame order.
            var files = Directory.GetFiles(folder).OrderBy(f => f).ToList();
            Assert.Equal(3, files.Count);
            for (var i = 0; i < 3; i++)
            {
                // For example, i = 0 with .png expects a name ending in "_0001.png".
                Assert.EndsWith("_" + (i + 1).ToString("0000") + extension, files[i]);
                Assert.StartsWith("test_" + start.ToString("yyyy-MM-dd_HH-mm-ss"), Path.GetFileName(files[i]));
                using (var image = Cv2.ImRead(files[i], ImreadModes.Unchanged))
                {
                    Assert.Equal(new Size(1280, 960), image.Size());
                    // RGB 8-Bit reads back as three 8-bit channels, and RAW 12-Bit as one 16-bit
                    // channel.
                    Assert.Equal(depth == 8 ? MatType.CV_8UC3 : MatType.CV_16UC1, image.Type());
                }
            }
        }

        [Fact]
        public void MotionJpegEndsUnderItsFinalNameWithTheFrames()
        {
            var frames = TakeFrames("RAW 12-Bit", 4);
            // The creation date of the last frame is the end time that goes into the final video
            // name.
            var end = frames.Last().GetRessource().Info.CreationDate;
            Encode(Encoder.GetEncoderByExtension(".avi", folder), frames);

            var file = Assert.Single(Directory.GetFiles(folder));
            // The file must carry the name StorageService derives from the start, the end and the
            // suffix, and no other file may remain.
            Assert.Equal(StorageService.Instance.FinalVideoName(folder, start, end, "test", ".avi"), file);
            using (var video = new VideoCapture(file))
            {
                Assert.Equal(4, video.FrameCount);
                Assert.Equal(1280, video.FrameWidth);
                using (var frame = new Mat())
                {
                    Assert.True(video.Read(frame));
                    // RAW frames come back from the AVI as 8-bit colour.
                    Assert.Equal(MatType.CV_8UC3, frame.Type());
                }
            }
        }

        [Fact]
        public void SerWritesHeaderDataAndOneTimestampPerFrame()
        {
            var frames = TakeFrames("RAW 12-Bit", 3);
            var dates = frames.Select(f => f.GetRessource().Info.CreationDate).ToList();
            Encode(Encoder.GetEncoderByExtension(".ser", folder), frames);

            var file = Assert.Single(Directory.GetFiles(folder));
            Assert.EndsWith("_test.ser", file);
            var bytes = File.ReadAllBytes(file);
            // Reads a 32-bit integer at the given byte offset of the header.
            Func<int, int> int32 = offset => BitConverter.ToInt32(bytes, offset);
            Assert.Equal("LUCAM-RECORDER", System.Text.Encoding.ASCII.GetString(bytes, 0, 14));
            Assert.Equal(8, int32(18)); // Bayer RGGB from the frames' FourCC
            Assert.Equal(1280, int32(26));
            Assert.Equal(960, int32(30));
            Assert.Equal(12, int32(34));
            Assert.Equal(3, int32(38));
            // Two bytes per 12-bit pixel: 1280 × 960 × 2 × 3 = 7,372,800 bytes.
            var data = 1280 * 960 * 2 * 3;
            // A 178-byte header, the pixel data, then an 8-byte timestamp for each of the 3
            // frames.
            Assert.Equal(178 + data + 3 * 8, bytes.Length);
            for (var i = 0; i < 3; i++)
            {
                // Frame i's ticks sit right after the data; the second frame's are at 178 +
                // 7,372,800 + 8 = 7,372,986.
                Assert.Equal(dates[i].Ticks, BitConverter.ToInt64(bytes, 178 + data + i * 8));
            }
        }

        [Fact]
        public void CameraAndGeneralSettingsSurviveAFreshRead()
        {
            // Reads the private static path by reflection to make sure the settings file lies
            // under the temporary root, not the user's real one.
            var path = (string)typeof(PersistenceService).GetField("SETTINGS_FILE", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.StartsWith(TestFolders.Root, path);

            PersistenceService.Instance.SaveCamera(new CameraSetting { CameraModel = "Model A", Colorspace = "RGB 8-Bit" });
            // A second save for the same model must replace the first one, as the RAW 12-Bit
            // assertion below shows.
            PersistenceService.Instance.SaveCamera(new CameraSetting { CameraModel = "Model A", Colorspace = "RAW 12-Bit", PhotoExposureTimeMillisec = 1500, VideoFormat = ".ser", Binning = "BINNING_2x2", Roi = new RoiSetting(10, 20, 300, null) });
            // A setting with an empty model name must not be readable later, as the null check
            // below shows.
            PersistenceService.Instance.SaveCamera(new CameraSetting { CameraModel = "" });
            PersistenceService.Instance.SaveGeneral(new GeneralSettings { Language = "de", MemoryAllocationPercent = 40, PhotoDirectory = folder, VideoDirectory = "videos" });

            // Builds a new instance through the non-public constructor, so the values must come
            // from the file rather than the singleton's memory.
            var fresh = (PersistenceService)Activator.CreateInstance(typeof(PersistenceService), true);
            var camera = fresh.GetCameraSetting("Model A");
            Assert.Equal("RAW 12-Bit", camera.Colorspace);
            Assert.Equal(1500f, camera.PhotoExposureTimeMillisec);
            // Left unset when saved, so it must read back as null.
            Assert.Null(camera.VideoExposureTimeMillisec);
            Assert.Equal(".ser", camera.VideoFormat);
            Assert.Equal("BINNING_2x2", camera.Binning);
            // The null height in the ROI must also survive the round trip.
            Assert.Equal(new int?[] { 10, 20, 300, null }, new[] { camera.Roi.OffsetX, camera.Roi.OffsetY, camera.Roi.Width, camera.Roi.Height });
            Assert.Null(fresh.GetCameraSetting(""));
            var general = fresh.GetGeneral();
            Assert.Equal("de", general.Language);
            Assert.Equal(40f, general.MemoryAllocationPercent);
            Assert.Equal(folder, general.PhotoDirectory);
            Assert.Equal("videos", general.VideoDirectory);
        }
    }
}
