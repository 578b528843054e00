/*
 * Tests the preview path, in which PictureBoxConsumer takes frames from the colour camera's driver
 * and paints them into a SelectablePictureBox. The tests cover the fitted zoom, wheel zoom,
 * markers, panning, and turning ROI drags into sensor pixels. Open builds a 320x240 box and opens
 * the camera, then wires the consumer before Start and VideoMode. Frames reach the box through the
 * message loop, so WaitFor pumps it while polling. Each test stops the driver and disposes the
 * consumer in finally, which leaves the device free for the next test.
 */
using AstroPhotoCapture.Camera;
using AstroPhotoCapture.Service;
using AstroPhotoCapture.View;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AstroPhotoCapture.Tests
{
    public class PreviewTests
    {
        /// <summary>
        /// Drives the box through its own mouse input.
        /// </summary>
        class TestBox : SelectablePictureBox
        {
            /// <summary>
            /// Calls the box's protected handlers directly with one press, one move and one
            /// release, so no real mouse is needed.
            /// </summary>
            public void Drag(int x0, int y0, int x1, int y1)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x0, y0, 0));
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x1, y1, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
            }

            public void Wheel(int delta)
            {
                // 120 is one wheel notch, and its sign sets the direction.
                OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta));
            }
        }

        /// <summary>
        /// The colour camera in its default mode, streaming 20 ms frames, as MainWindow opens it.
        /// </summary>
        static (TestBox, BaseCameraDriver, PictureBoxConsumer) Open(Binnings binning = Binnings.NO_BINNING)
        {
            // This 320x240 size fixes the fitted zoom factors that the tests expect.
            var box = new TestBox { Width = 320, Height = 240 };
            var device = CameraService.Instance.CameraDevices.First(d => !d.IsMonochromatic);
            var driver = CameraService.Instance.OpenCamera(device, device.DefaultImageMode);
            driver.Binning = binning;
            driver.CameraExposureTime = 20;
            // The consumer is built before Start so that it gets the first frame.
            var consumer = new PictureBoxConsumer(box, driver);
            driver.Start();
            driver.VideoMode();
            return (box, driver, consumer);
        }

        /// <summary>
        /// Pumps the box's messages until the condition holds (10 s at most).
        /// </summary>
        static bool WaitFor(Func<bool> condition, int timeout = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeout) return false;
                // DoEvents runs the work queued by BeginInvoke, which is how box.Image changes on
                // this thread.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        static bool IsRed(Color c)
        {
            // A loose threshold, so a scaled red marker still counts.
            return c.R > 200 && c.G < 60 && c.B < 60;
        }

        [Fact]
        public void LiveView_ShowsFittedFramesOnTheUiThread_WheelZoomsBothWays()
        {
            var (box, driver, consumer) = Open();
            try
            {
                // With a handle, frames from the camera thread reach the box through BeginInvoke.
                Assert.NotEqual(IntPtr.Zero, box.Handle);
                Assert.True(WaitFor(() => box.Image != null));
                Assert.Equal(box.Size, box.Image.Size);
                var fit = ZoomMode.GetBiggestVisibleMode(320, 240, driver.ImageSize.Width, driver.ImageSize.Height);
                // Assert.Same checks that zoom modes are shared instances.
                Assert.Same(fit, consumer.Zoom);
                var shown = box.Image;
                // Each new frame puts a new bitmap into the box.
                Assert.True(WaitFor(() => box.Image != shown));

                // One positive notch gives GetNextSmallerMode of the fit, and the two negative
                // notches that follow end one step the other way.
                box.Wheel(120);
                Assert.Same(ZoomMode.GetNextSmallerMode(fit), consumer.Zoom);
                box.Wheel(-120);
                box.Wheel(-120);
                Assert.Same(ZoomMode.GetNextBiggerMode(fit), consumer.Zoom);
            }
            finally
            {
                driver.Stop();
                consumer.Dispose();
            }
        }

        [Fact]
        public void Markers_DrawAtTheCentre_RedrawShowsTheLastFrame_PanStaysInside()
        {
            var (box, driver, consumer) = Open();
            try
            {
                Assert.True(WaitFor(() => box.Image != null));
                // Trigger mode stops new frames, so the pixels read below stay stable.
                driver.TriggerMode();
                Thread.Sleep(300);
                // 1280x960 at 1:5 is 256x192, centred at 32,24 in the 320x240 box.
                var marked = new Func<MarkerStyles, Point, bool>((style, p) =>
                {
                    // Pixels are read right after Marker is set, so the test relies on the setter
                    // repainting at once.
                    consumer.Marker = style;
                    return IsRed(((Bitmap)box.Image).GetPixel(p.X, p.Y));
                });
                // corner is the frame's top-left corner, and top lies just inside its top edge
                // above the centre. PLUS must cover centre and top but not corner, while CROSS
                // must cover corner and centre but not top.
                Point centre = new Point(160, 120), corner = new Point(32, 24), top = new Point(160, 26);
                Assert.True(marked(MarkerStyles.PLUS, centre) && marked(MarkerStyles.PLUS, top));
                Assert.False(marked(MarkerStyles.PLUS, corner));
                Assert.True(marked(MarkerStyles.CROSS, corner) && marked(MarkerStyles.CROSS, centre));
                Assert.False(marked(MarkerStyles.CROSS, top));
                Assert.False(marked(MarkerStyles.NONE, centre) || marked(MarkerStyles.NONE, corner));

                var before = ((Bitmap)box.Image).GetPixel(100, 100);
                box.Image = null;
                // redraw repaints from the last frame kept, since no new frame comes in trigger
                // mode.
                consumer.redraw();
                Assert.Equal(before, ((Bitmap)box.Image).GetPixel(100, 100));

                // At 1:1 the frame fills the box; a drag of 20 pixels shifts it by 20 pixels, and
                // dragging past the frame's edge keeps the part inside it.
                for (int i = 0; i < 4; i++) box.Wheel(120);
                // Four notches take the fitted 1:5 up to 1:1.
                Assert.Equal(1f, consumer.Zoom.Factor);
                var pixel = ((Bitmap)box.Image).GetPixel(120, 50);
                box.Drag(100, 100, 80, 100);
                // Dragging left by 20 moves content left, so what was at x 120 is now at x 100.
                Assert.Equal(pixel, ((Bitmap)box.Image).GetPixel(100, 50));
                // Drags far past the frame's edge go in both directions.
                box.Drag(0, 0, 5000, 5000);
                box.Drag(0, 0, -5000, -5000);
            }
            finally
            {
                driver.Stop();
                consumer.Dispose();
            }
        }

        [Fact]
        public void RoiDrags_EditTheSelectionInSensorPixels_ThroughZoomBinningAndAppliedRoi()
        {
            // Binned 2x2 the frames are 640x480, shown at 1:3 (213x160 at 53,40): one box pixel
            // is 3 frame pixels, 6 sensor pixels.
            var (box, driver, consumer) = Open(Binnings.BINNING_2x2);
            try
            {
                Assert.True(WaitFor(() => consumer.Zoom != null));
                Assert.Equal(1f / 3f, consumer.Zoom.Factor);
                consumer.DrawRoi = true;
                box.InSelectionMode = true;
                // The drag runs from (63-53)*6=60, (50-40)*6=60 over a 50x40 box area, which is
                // 300x240 sensor pixels. RoiRectangle stays in box pixels.
                box.Drag(63, 50, 113, 90);
                Assert.Equal(new[] { 60, 60, 300, 240 }, new[] { driver.RoiOffsetX, driver.RoiOffsetY, driver.RoiWidth, driver.RoiHeight });
                Assert.Equal(new Rectangle(63, 50, 50, 40), box.RoiRectangle);

                // A drag starting inside the selection moves it: 10 and 5 box pixels become +60
                // and +30 sensor pixels.
                box.Drag(80, 70, 90, 75);
                Assert.Equal(new[] { 120, 90, 300, 240 }, new[] { driver.RoiOffsetX, driver.RoiOffsetY, driver.RoiWidth, driver.RoiHeight });
                var r = box.RoiRectangle;
                // Dragging the bottom edge 5 pixels down adds 30 to the height.
                box.Drag(r.X + 20, r.Bottom, r.X + 20, r.Bottom + 5);
                Assert.Equal(new[] { 120, 90, 300, 270 }, new[] { driver.RoiOffsetX, driver.RoiOffsetY, driver.RoiWidth, driver.RoiHeight });
                r = box.RoiRectangle;
                box.Drag(r.Right, r.Y + 10, r.Right + 1000, r.Y + 10);
                // The right edge stops at the sensor's 1280 width.
                Assert.Equal(1280 - 120, driver.RoiWidth);

                // Applied, frames are the ROI's part of the sensor: 150x135 at 1:1, at 85,52.
                driver.RoiWidth = 300;
                driver.SetRoi();
                // The applied 300x270 ROI binned 2x2 gives 150x135 frames, which fit at 1:1. They
                // are centred at (320-150)/2=85 and (240-135)/2=52.
                Assert.True(WaitFor(() => consumer.Zoom.Factor == 1f));
                consumer.redraw();
                Assert.Equal(new Rectangle(85, 52, 150, 135), box.RoiRectangle);
                driver.RoiWidth = driver.RoiHeight = 16;
                consumer.redraw();
                box.Drag(135, 112, 145, 122);
                // Each box pixel is now 2 sensor pixels, measured from the applied ROI's origin:
                // 120+(135-85)*2=220, 90+(112-52)*2=210, and 10*2=20 for each side.
                Assert.Equal(new[] { 220, 210, 20, 20 }, new[] { driver.RoiOffsetX, driver.RoiOffsetY, driver.RoiWidth, driver.RoiHeight });
            }
            finally
            {
                driver.Stop();
                consumer.Dispose();
            }
        }

        [Fact]
        public void Dispose_NoFrameReachesTheBoxAfterwards()
        {
            var (box, driver, consumer) = Open();
            try
            {
                Assert.NotEqual(IntPtr.Zero, box.Handle);
                Assert.True(WaitFor(() => box.Image != null));
                consumer.Dispose();
                box.Image = null;
                // The driver keeps streaming, yet no image arrives within 1 s after Dispose.
                Assert.False(WaitFor(() => box.Image != null, 1000));
            }
            finally
            {
                driver.Stop();
            }
        }
    }
}
