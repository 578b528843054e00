using System;
using System.Drawing;
using System.Windows.Forms;

namespace AstroPhotoCapture.View
{
    /// <summary>
    /// A drag over the picture box: what it does, the press point and the current point, in box
    /// pixels.
    /// </summary>
    public delegate void SelectionChangeEventHandler(SelectionChangeMode mode, Point start, Point current);

    /// <summary>
    /// Picture box that tells its consumer what a left-button drag means: IMAGE_MOVE outside
    /// selection mode; in it ROI_RESIZE_* on an edge of RoiRectangle, ROI_MOVE inside it and
    /// ROI_SELECT elsewhere. The wheel is reported by the MouseWheel event (Delta > 0 is up).
    /// </summary>
    public class SelectablePictureBox : PictureBox
    {
        const int EdgeDistance = 4;

        bool dragging;
        Point start;
        SelectionChangeMode mode;

        public bool InSelectionMode { get; set; }

        /// <summary>
        /// Where the ROI rectangle is drawn, in box pixels; set by the consumer, empty when none is.
        /// </summary>
        public Rectangle RoiRectangle { get; set; }

        /// <summary>
        /// Raised when a drag begins (current equals start).
        /// </summary>
        public event SelectionChangeEventHandler SelectionStarted;

        /// <summary>
        /// Raised on each mouse move while the drag lasts.
        /// </summary>
        public event SelectionChangeEventHandler SelectionChanged;

        public SelectablePictureBox()
        {
            // The wheel reaches only the focused control, so the box takes focus on mouse enter.
            SetStyle(ControlStyles.Selectable, true);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            Focus();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            dragging = true;
            start = e.Location;
            mode = InSelectionMode ? HitTest(start) : SelectionChangeMode.IMAGE_MOVE;
            SelectionStarted?.Invoke(mode, start, start);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
            {
                SelectionChanged?.Invoke(mode, start, e.Location);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
        }

        /// <summary>
        /// An edge counts within EdgeDistance pixels; top and bottom win over left and right.
        /// </summary>
        SelectionChangeMode HitTest(Point p)
        {
            var r = RoiRectangle;
            if (r.Width <= 0 || r.Height <= 0)
            {
                return SelectionChangeMode.ROI_SELECT;
            }
            bool alongX = p.X >= r.Left - EdgeDistance && p.X <= r.Right + EdgeDistance;
            bool alongY = p.Y >= r.Top - EdgeDistance && p.Y <= r.Bottom + EdgeDistance;
            if (alongX && Math.Abs(p.Y - r.Top) <= EdgeDistance) return SelectionChangeMode.ROI_RESIZE_TOP;
            if (alongX && Math.Abs(p.Y - r.Bottom) <= EdgeDistance) return SelectionChangeMode.ROI_RESIZE_BOTTOM;
            if (alongY && Math.Abs(p.X - r.Left) <= EdgeDistance) return SelectionChangeMode.ROI_RESIZE_LEFT;
            if (alongY && Math.Abs(p.X - r.Right) <= EdgeDistance) return SelectionChangeMode.ROI_RESIZE_RIGHT;
            return r.Contains(p) ? SelectionChangeMode.ROI_MOVE : SelectionChangeMode.ROI_SELECT;
        }
    }
}
