using AstroPhotoCapture.Service;
using AstroPhotoCapture.View;
using OpenCvSharp;
using System;
using System.Drawing;
using System.IO;
using Point = System.Drawing.Point;

namespace AstroPhotoCapture.Camera
{
    /// <summary>
    /// Shows the driver's frames in a SelectablePictureBox: fitted at first, zoomed by the wheel,
    /// panned by dragging, with an optional marker and, when DrawRoi is set, the driver's ROI
    /// selection, which drags then edit in sensor pixels.
    /// </summary>
    public class PictureBoxConsumer : IImageConsumer, IDisposable
    {
        SelectablePictureBox box;
        BaseCameraDriver driver;
        HandledRessource<CameraImage>.Handle lastFrame;
        bool disposed = false;
        MarkerStyles marker = MarkerStyles.NONE;
        bool drawRoi = false;

        // Layout of the last drawing: visible part of the frame (frame pixels), where it is drawn
        // (box pixels), and the sensor position and sensor pixels per frame pixel of the frame.
        OpenCvSharp.Size frameSize;
        int offsetX, offsetY, partWidth, partHeight, destX, destY;
        int originX, originY, binning = 1;

        // State when the current drag began.
        int dragOffsetX, dragOffsetY;
        Rectangle dragRoi;

        internal ZoomMode Zoom { get; private set; }

        public PictureBoxConsumer(SelectablePictureBox box, BaseCameraDriver driver)
        {
            this.box = box;
            this.driver = driver;
            this.driver.DataArrivalEventV2 += DataArrivalV2;
            this.box.SelectionStarted += SelectionStarted;
            this.box.SelectionChanged += SelectionChanged;
            this.box.MouseWheel += Wheel;
        }

        public MarkerStyles Marker
        {
            get { return marker; }
            set
            {
                marker = value;
                redraw();
            }
        }

        public bool DrawRoi
        {
            get { return drawRoi; }
            set
            {
                drawRoi = value;
                redraw();
            }
        }

        /// <summary>
        /// Keeps a handle on the frame (releasing the previous one) and shows it.
        /// </summary>
        public void DataArrivalV2(HandledRessource<CameraImage> image, int binning)
        {
            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                var handle = image.RequestHandle();
                lastFrame?.Dispose();
                lastFrame = handle;
                this.binning = binning;
                Show(Render());
            }
        }

        /// <summary>
        /// Draws the last frame again, e.g. after the ROI or the marker changed.
        /// </summary>
        public void redraw()
        {
            lock (this)
            {
                if (!disposed)
                {
                    Show(Render());
                }
            }
        }

        /// <summary>
        /// Unsubscribes from driver and box and releases the kept frame; no frame is shown after it.
        /// </summary>
        public void Dispose()
        {
            driver.DataArrivalEventV2 -= DataArrivalV2;
            box.SelectionStarted -= SelectionStarted;
            box.SelectionChanged -= SelectionChanged;
            box.MouseWheel -= Wheel;
            lock (this)
            {
                disposed = true;
                lastFrame?.Dispose();
                lastFrame = null;
            }
        }

        /// <summary>
        /// Sets the bitmap on the box's UI thread and disposes the one shown before.
        /// </summary>
        void Show(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                return;
            }
            Action set = () =>
            {
                lock (this)
                {
                    if (disposed)
                    {
                        bitmap.Dispose();
                        return;
                    }
                    var old = box.Image;
                    box.Image = bitmap;
                    old?.Dispose();
                }
            };
            if (box.InvokeRequired)
            {
                box.BeginInvoke(set);
            }
            else
            {
                set();
            }
        }

        /// <summary>
        /// Draws the visible part of the last frame, scaled by Zoom and centred when smaller than
        /// the box, then the marker and the ROI rectangle. The zoom is fitted again when the frame
        /// size changes.
        /// </summary>
        Bitmap Render()
        {
            int boxWidth = box.Width, boxHeight = box.Height;
            if (lastFrame == null || boxWidth <= 0 || boxHeight <= 0)
            {
                return null;
            }
            var frame = lastFrame.GetRessource();
            var image = frame.Image;
            if (image.Width != frameSize.Width || image.Height != frameSize.Height)
            {
                frameSize = image.Size();
                Zoom = ZoomMode.GetBiggestVisibleMode(boxWidth, boxHeight, image.Width, image.Height);
                offsetX = offsetY = 0;
            }
            // With an applied ROI the frame is the ROI's part of the sensor.
            originX = frame.Info.RoiApplied ? frame.Info.RoiOffsetX : 0;
            originY = frame.Info.RoiApplied ? frame.Info.RoiOffsetY : 0;

            float factor = Zoom.Factor;
            partWidth = Clamp((int)(boxWidth / factor), 1, image.Width);
            partHeight = Clamp((int)(boxHeight / factor), 1, image.Height);
            offsetX = Clamp(offsetX, 0, image.Width - partWidth);
            offsetY = Clamp(offsetY, 0, image.Height - partHeight);

            var service = ImageService.Instance;
            using (var canvas = service.CreateMatWithColor(boxWidth, boxHeight))
            {
                using (var part = service.GetImagePart(image, offsetX, offsetY, partWidth, partHeight))
                using (var resized = service.Resize(part, factor))
                using (var shown = new Mat(resized, new Rect(0, 0, Math.Min(resized.Width, boxWidth), Math.Min(resized.Height, boxHeight))))
                {
                    destX = (boxWidth - shown.Width) / 2;
                    destY = (boxHeight - shown.Height) / 2;
                    service.CopyImage(canvas, shown, destX, destY);
                    DrawMarker(canvas, new Rect(destX, destY, shown.Width, shown.Height));
                }
                box.RoiRectangle = drawRoi ? DrawRoiRectangle(canvas) : Rectangle.Empty;
                Cv2.ImEncode(".bmp", canvas, out byte[] buffer);
                return new Bitmap(new MemoryStream(buffer));
            }
        }

        /// <summary>
        /// CROSS: both diagonals of the picture; PLUS: a horizontal and a vertical line through its
        /// centre.
        /// </summary>
        void DrawMarker(Mat canvas, Rect area)
        {
            var color = new Scalar(0, 0, 255);
            int right = area.Right - 1, bottom = area.Bottom - 1;
            if (marker == MarkerStyles.CROSS)
            {
                Cv2.Line(canvas, area.Left, area.Top, right, bottom, color);
                Cv2.Line(canvas, right, area.Top, area.Left, bottom, color);
            }
            else if (marker == MarkerStyles.PLUS)
            {
                int centreX = area.Left + area.Width / 2, centreY = area.Top + area.Height / 2;
                Cv2.Line(canvas, area.Left, centreY, right, centreY, color);
                Cv2.Line(canvas, centreX, area.Top, centreX, bottom, color);
            }
        }

        /// <summary>
        /// Draws the driver's ROI selection and returns where it is, in box pixels.
        /// </summary>
        Rectangle DrawRoiRectangle(Mat canvas)
        {
            float factor = Zoom.Factor;
            var r = new Rectangle(
                (int)Math.Round(destX + ((driver.RoiOffsetX - originX) / (double)binning - offsetX) * factor),
                (int)Math.Round(destY + ((driver.RoiOffsetY - originY) / (double)binning - offsetY) * factor),
                (int)Math.Round(driver.RoiWidth / (double)binning * factor),
                (int)Math.Round(driver.RoiHeight / (double)binning * factor));
            if (r.Width > 0 && r.Height > 0)
            {
                Cv2.Rectangle(canvas, new Rect(r.X, r.Y, r.Width, r.Height), new Scalar(0, 255, 255));
            }
            return r;
        }

        void SelectionStarted(SelectionChangeMode mode, Point start, Point current)
        {
            lock (this)
            {
                dragOffsetX = offsetX;
                dragOffsetY = offsetY;
                dragRoi = new Rectangle(driver.RoiOffsetX, driver.RoiOffsetY, driver.RoiWidth, driver.RoiHeight);
            }
        }

        /// <summary>
        /// IMAGE_MOVE pans; the ROI modes edit the driver's selection while DrawRoi is set.
        /// </summary>
        void SelectionChanged(SelectionChangeMode mode, Point start, Point current)
        {
            lock (this)
            {
                if (lastFrame == null)
                {
                    return;
                }
                float factor = Zoom.Factor;
                if (mode == SelectionChangeMode.IMAGE_MOVE)
                {
                    offsetX = dragOffsetX - (int)Math.Round((current.X - start.X) / factor);
                    offsetY = dragOffsetY - (int)Math.Round((current.Y - start.Y) / factor);
                }
                else if (drawRoi)
                {
                    EditRoi(mode, start, current);
                }
                redraw();
            }
        }

        /// <summary>
        /// Box pixels become sensor pixels through zoom, pan, binning and the frame's origin; the
        /// result is clamped to the sensor (driver.ImageSize is after binning).
        /// </summary>
        void EditRoi(SelectionChangeMode mode, Point start, Point current)
        {
            var sensor = new System.Drawing.Size(driver.ImageSize.Width * binning, driver.ImageSize.Height * binning);
            double factor = Zoom.Factor;
            double startX = originX + (offsetX + (start.X - destX) / factor) * binning;
            double startY = originY + (offsetY + (start.Y - destY) / factor) * binning;
            double currentX = originX + (offsetX + (current.X - destX) / factor) * binning;
            double currentY = originY + (offsetY + (current.Y - destY) / factor) * binning;
            int dx = (int)Math.Round(currentX - startX), dy = (int)Math.Round(currentY - startY);
            int left = dragRoi.Left, top = dragRoi.Top, right = dragRoi.Right, bottom = dragRoi.Bottom;
            switch (mode)
            {
                case SelectionChangeMode.ROI_SELECT:
                    int x0 = Clamp((int)Math.Round(startX), 0, sensor.Width), x1 = Clamp((int)Math.Round(currentX), 0, sensor.Width);
                    int y0 = Clamp((int)Math.Round(startY), 0, sensor.Height), y1 = Clamp((int)Math.Round(currentY), 0, sensor.Height);
                    left = Math.Min(x0, x1);
                    right = Math.Max(x0, x1);
                    top = Math.Min(y0, y1);
                    bottom = Math.Max(y0, y1);
                    break;
                case SelectionChangeMode.ROI_MOVE:
                    left = Clamp(left + dx, 0, sensor.Width - dragRoi.Width);
                    top = Clamp(top + dy, 0, sensor.Height - dragRoi.Height);
                    right = left + dragRoi.Width;
                    bottom = top + dragRoi.Height;
                    break;
                case SelectionChangeMode.ROI_RESIZE_TOP:
                    top = Clamp(top + dy, 0, bottom - 1);
                    break;
                case SelectionChangeMode.ROI_RESIZE_BOTTOM:
                    bottom = Clamp(bottom + dy, top + 1, sensor.Height);
                    break;
                case SelectionChangeMode.ROI_RESIZE_LEFT:
                    left = Clamp(left + dx, 0, right - 1);
                    break;
                case SelectionChangeMode.ROI_RESIZE_RIGHT:
                    right = Clamp(right + dx, left + 1, sensor.Width);
                    break;
            }
            driver.RoiOffsetX = left;
            driver.RoiOffsetY = top;
            driver.RoiWidth = right - left;
            driver.RoiHeight = bottom - top;
        }

        /// <summary>
        /// Wheel up enlarges the picture (next larger factor), keeping the centre of the view.
        /// </summary>
        void Wheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            lock (this)
            {
                if (Zoom == null)
                {
                    return;
                }
                float centreX = offsetX + partWidth / 2f, centreY = offsetY + partHeight / 2f;
                Zoom = e.Delta > 0 ? ZoomMode.GetNextSmallerMode(Zoom) : ZoomMode.GetNextBiggerMode(Zoom);
                offsetX = (int)(centreX - box.Width / Zoom.Factor / 2);
                offsetY = (int)(centreY - box.Height / Zoom.Factor / 2);
                redraw();
            }
        }

        static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
