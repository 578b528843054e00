/*
 * Tests the camera layer against the two simulated devices, one colour and one mono, that
 * CameraService lists. Each test opens a device in a named image mode through the nested Cam
 * helper. Cam subscribes to the driver's frame event and records each frame's type, size, binning,
 * pixel range and info into a blocking queue, then starts streaming. Tests change exposure,
 * trigger, ROI, binning or cooling on the driver, then read frames with Next or Fresh. Because
 * OpenCamera returns null for a device that is already open, the using blocks for the same device
 * follow one another and never overlap.
 */
using AstroPhotoCapture.Camera;
using AstroPhotoCapture.Service;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace AstroPhotoCapture.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Snapshot of one frame, copied inside the event so that assertions never touch the image
        /// after its handle is released.
        /// </summary>
        class Frame
        {
            public MatType Type;
            public int Width, Height, Binning;
            /// <summary>
            /// Lowest and highest sample over all channels, taken from the one-channel view, for
            /// example 255 for a full 8-bit frame.
            /// </summary>
            public double Min, Max;
            public CameraImageInfo Info;
        }

        /// <summary>
        /// Opens a camera through CameraService as MainWindow does and keeps what each frame shows.
        /// </summary>
        class Cam : IDisposable
        {
            public BaseCameraDriver Driver;
            /// <summary>
            /// The camera's thread adds to this queue and the test thread takes from it; the timed
            /// TryTake is what lets Next give up.
            /// </summary>
            public BlockingCollection<Frame> Frames = new BlockingCollection<Frame>();
            /// <summary>
            /// Incremented with Interlocked because the event runs on the camera's thread; the
            /// trigger test reads it inside its finished callback.
            /// </summary>
            public int Count;

            public Cam(bool mono, string mode, bool trigger = false, float exposure = 20)
            {
                // Single throws unless exactly one device has the mono flag asked for, and exactly
                // one of its modes has this display text.
                var device = CameraService.Instance.CameraDevices.Single(d => d.IsMonochromatic == mono);
                Driver = CameraService.Instance.OpenCamera(device, device.SupportedImageModes.Single(m => m.DisplayText == mode));
                // The handler is attached before Start so that the first frame is recorded too.
                Driver.DataArrivalEventV2 += (image, binning) =>
                {
                    // Every read of the image stays inside these usings, while the handle is still
                    // held.
                    using (var handle = image.RequestHandle())
                    using (var one = handle.GetRessource().Image.Reshape(1))
                    {
                        // Reshape(1) views the image as one channel, so MinMaxLoc covers all
                        // colour channels at once.
                        Cv2.MinMaxLoc(one, out double min, out double max);
                        var mat = handle.GetRessource().Image;
                        Frames.Add(new Frame { Type = mat.Type(), Width = mat.Width, Height = mat.Height, Binning = binning, Min = min, Max = max, Info = handle.GetRessource().Info });
                        Interlocked.Increment(ref Count);
                    }
                };
                // The unit is milliseconds, as the 300 and 280 ms stopwatch check in the trigger
                // test shows; it is set before TriggerMode and Start.
                Driver.CameraExposureTime = exposure;
                if (trigger) Driver.TriggerMode();
                Driver.Start();
            }

            public Frame Next()
            {
                // Fails the test after 3 s instead of blocking forever.
                Assert.True(Frames.TryTake(out var frame, 3000), "no frame");
                return frame;
            }

            /// <summary>
            /// A frame made after the last change: one that was being made then is skipped.
            /// </summary>
            public Frame Fresh()
            {
                // Queued frames are dropped, and then the next frame is discarded because it may
                // have been exposed before the change. After SetRoi, for example, that frame can
                // still have the old size.
                while (Frames.TryTake(out _)) { }
                Next();
                return Next();
            }

            public void Dispose()
            {
                // Only stops the stream; the frame handler stays attached.
                Driver.Stop();
            }
        }

        [Fact]
        public void DeviceListShowsBothCamerasWithModesAndFlags()
        {
            var devices = CameraService.Instance.CameraDevices;
            Assert.Equal(2, devices.Count);
            var colour = devices.Single(d => !d.IsMonochromatic);
            var mono = devices.Single(d => d.IsMonochromatic);
            Assert.Equal("Simulated Colour Camera (USB3)", colour.DisplayText);
            Assert.Equal("Simulated Mono Camera (USB2)", mono.DisplayText);
            // Assert.Equal compares the sequences in order, so the order of the modes is checked
            // as well.
            Assert.Equal(new[] { "RGB 8-Bit", "RAW 8-Bit", "RGB 12-Bit", "RAW 12-Bit" }, colour.SupportedImageModes.Select(m => m.DisplayText));
            Assert.Equal(new[] { "MONO 8-Bit", "RAW 8-Bit", "MONO 16-Bit", "RAW 16-Bit" }, mono.SupportedImageModes.Select(m => m.DisplayText));
            Assert.True(colour.HasHardwareROI && colour.CanSetTemperature && colour.CanGetTemperature && colour.HasFan);
            Assert.False(mono.HasHardwareROI || mono.CanSetTemperature || mono.CanGetTemperature || mono.HasFan);
        }

        [Fact]
        public void FramesStreamInTheChosenColourSpace()
        {
            using (var cam = new Cam(false, "RGB 8-Bit"))
            {
                var f = cam.Next();
                Assert.Equal((MatType.CV_8UC3, 1280, 960), (f.Type, f.Width, f.Height));
                // An 8-bit RGB frame must reach the full 255 and also have dark samples below 10.
                Assert.True(f.Info.IsRGB && !f.Info.IsRAW && !f.Info.IsMONO && f.Info.Gamma == 1 && f.Min < 10 && f.Max == 255);
                // An open camera cannot be opened twice.
                var device = CameraService.Instance.CameraDevices.Single(d => !d.IsMonochromatic);
                // A second open of an open device returns null rather than throwing.
                Assert.Null(CameraService.Instance.OpenCamera(device, device.DefaultImageMode));
            }
            using (var cam = new Cam(false, "RAW 12-Bit"))
            {
                var f = cam.Next();
                Assert.Equal((MatType.CV_16UC1, 1280, 960), (f.Type, f.Width, f.Height));
                // RAW frames carry no gamma; here a 12-bit RAW frame still reaches 65535.
                Assert.True(f.Info.IsRAW && !f.Info.IsRGB && f.Info.Gamma == null && f.Info.RawBits == 12 && f.Max == 65535);
                Assert.Equal(Omegonprocam.MAKEFOURCC('R', 'G', 'G', 'B'), f.Info.RawFormat);
            }
            using (var cam = new Cam(true, "MONO 16-Bit"))
            {
                // Without hardware ROI the frame stays full.
                cam.Driver.SetRoi();
                // Fresh ensures the frame checked was made after SetRoi.
                var f = cam.Fresh();
                Assert.Equal((MatType.CV_16UC1, 640, 480), (f.Type, f.Width, f.Height));
                // Without hardware ROI, SetRoi leaves RoiApplied false both in the frame info and
                // on the driver.
                Assert.True(f.Info.IsMONO && !f.Info.IsRAW && !f.Info.RoiApplied && !cam.Driver.RoiIsApplied && f.Min < f.Max);
                Assert.Equal(Omegonprocam.MAKEFOURCC('Y', 'Y', 'Y', 'Y'), f.Info.RawFormat);
            }
        }

        [Fact]
        public void TriggerModeTakesOneFramePerTriggerThatCanBeEndedOrDropped()
        {
            using (var cam = new Cam(false, "RAW 8-Bit", trigger: true, exposure: 300))
            {
                var ticks = new ConcurrentQueue<(float, float)>();
                var eventTicks = 0;
                int done = 0, framesAtDone = 0;
                // This event fires alongside the progress callback; the two counts are compared
                // below.
                cam.Driver.ExposureTimeEvent += (s, current, total) => Interlocked.Increment(ref eventTicks);
                BaseCameraDriver.ExposureTimeEventHandler progress = (s, current, total) => ticks.Enqueue((current, total));
                BaseCameraDriver.SingleFrameFinishedEventHandler finished = s => { framesAtDone = cam.Count; done++; };
                // In trigger mode no frame arrives before a trigger.
                Assert.False(cam.Frames.TryTake(out _, 500));

                var watch = Stopwatch.StartNew();
                cam.Driver.Trigger(progress, finished);
                cam.Next();
                // The frame can't come sooner than the 300 ms exposure; 280 leaves 20 ms slack for
                // timing.
                Assert.True(watch.ElapsedMilliseconds >= 280);
                Assert.True(SpinWait.SpinUntil(() => done == 1, 2000));
                // framesAtDone is Count at the moment the finished callback runs, so 1 means the
                // frame event came before that callback.
                Assert.Equal(1, framesAtDone);
                // At least one progress tick falls mid-exposure: current in [100, 300) with total
                // 300.
                Assert.Contains(ticks, t => t.Item1 >= 100 && t.Item1 < 300 && t.Item2 == 300);
                Assert.Equal(ticks.Count, eventTicks);
                // One trigger gives exactly one frame.
                Assert.False(cam.Frames.TryTake(out _, 500));

                // Trigger(null, null) ends a long exposure at once; the frame and done call follow.
                cam.Driver.CameraExposureTime = 60000;
                cam.Driver.Trigger(progress, finished);
                // The pause lets the 60 s exposure begin before the null trigger ends it.
                Thread.Sleep(300);
                cam.Driver.Trigger(null, null);
                // Next waits only 3 s, so this frame can only come from the exposure being ended
                // early.
                cam.Next();
                Assert.True(SpinWait.SpinUntil(() => done == 2, 2000));

                // A cancelled frame gives neither a frame nor a done call.
                cam.Driver.Trigger(progress, finished);
                Thread.Sleep(300);
                cam.Driver.CancelFrame();
                // A frame still exposing would end now.
                cam.Driver.CameraExposureTime = 100;
                // With the exposure now 100, a frame that was still exposing would land within
                // this 500 ms window, so its absence shows the cancel took effect.
                Assert.False(cam.Frames.TryTake(out _, 500));
                Assert.Equal(2, done);
            }
        }

        [Fact]
        public void RoiAndBinningSetTheFrameSize()
        {
            using (var cam = new Cam(false, "RAW 8-Bit"))
            {
                // A fractional exposure reads back exactly.
                cam.Driver.CameraExposureTime = 25.5f;
                Assert.Equal(25.5f, cam.Driver.CameraExposureTime);
                cam.Driver.RoiOffsetX = 100;
                cam.Driver.RoiOffsetY = 51;
                cam.Driver.RoiWidth = 320;
                cam.Driver.RoiHeight = 241;
                cam.Driver.SetRoi();
                var f = cam.Fresh();
                // The camera aligns the ROI to even pixels.
                Assert.Equal((320, 240, 1), (f.Width, f.Height, f.Binning));
                Assert.True(f.Info.RoiApplied && cam.Driver.RoiIsApplied);
                // Offset 51 becomes 50 and height 241 becomes 240, while 100 and 320 are already
                // even.
                Assert.Equal((100, 50, 320, 240), (f.Info.RoiOffsetX, f.Info.RoiOffsetY, f.Info.RoiWidth, f.Info.RoiHeight));
                Assert.Equal((320, 240), (cam.Driver.LastAppliedRoiWidth, cam.Driver.LastAppliedRoiHeight));

                cam.Driver.Binning = Binnings.BINNING_2x2;
                f = cam.Fresh();
                // 2x2 binning halves the 320x240 ROI to 160x120, and the frame reports binning 2.
                Assert.Equal((160, 120, 2), (f.Width, f.Height, f.Binning));

                cam.Driver.ResetROI();
                f = cam.Fresh();
                // Binning stays at 2x2, so the full 1280x960 sensor arrives as 640x480, and
                // ImageSize reports the same size.
                Assert.Equal((640, 480, false), (f.Width, f.Height, f.Info.RoiApplied));
                Assert.Equal(new System.Drawing.Size(640, 480), cam.Driver.ImageSize);
            }
        }

        [Fact]
        public void CoolingShowsInTheFrameInfo()
        {
            using (var cam = new Cam(false, "RGB 8-Bit"))
            {
                cam.Driver.ActivateCooling(-10);
                // Gives the cooler time before the frame's temperature is read.
                Thread.Sleep(500);
                var f = cam.Fresh();
                Assert.True(cam.Driver.CoolingEnabled);
                Assert.Equal(-10f, f.Info.TargetTemperature);
                Assert.True(f.Info.Temperature < 20);

                cam.Driver.DeactivateCooling();
                f = cam.Fresh();
                Assert.False(cam.Driver.CoolingEnabled);
                Assert.Null(f.Info.TargetTemperature);
            }
            using (var cam = new Cam(true, "MONO 8-Bit"))
            {
                // The mono device has no cooling flags, so the call leaves cooling off and both
                // temperatures null.
                cam.Driver.ActivateCooling(-10);
                var f = cam.Fresh();
                Assert.False(cam.Driver.CoolingEnabled);
                Assert.Null(f.Info.TargetTemperature);
                Assert.Null(f.Info.Temperature);
            }
        }
    }
}
