/*
 * Draws a panel with rounded corners, an optional outline and an optional bottom line. The
 * control's Region is kept equal to a rounded rectangle of its current size and is rebuilt on
 * resize and whenever the radius changes, so painting and clicks outside the corners are clipped.
 * Painting fills that same shape with BackColor and strokes the outline inside the bounds.
 * Changing colors or thicknesses only triggers a repaint, because they do not affect the clip
 * shape.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OBVAVAN.Installer
{
    [DesignerCategory("Code")]
    [ToolboxItem(true)]
    public class RoundedPanel : Panel
    {
        private int _borderRadius = 11;
        private int _borderThickness = 1;
        private Color _borderColor = Color.FromArgb(41, 41, 41);
        private int _bottomBorderThickness;
        private Color _bottomBorderColor = Color.FromArgb(19, 19, 19);

        public RoundedPanel()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer routes all drawing
            // through OnPaintBackground and OnPaint into one buffered pass. ResizeRedraw repaints
            // the whole surface on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Black;
        }

        [Category("Appearance"), DefaultValue(11)]
        public int BorderRadius
        {
            get { return _borderRadius; }
            // Negative values clamp to 0, which turns rounding off entirely: the Region is cleared
            // and the background is painted as a plain rectangle.
            set { _borderRadius = System.Math.Max(0, value); UpdateRoundedRegion(); Invalidate(); }
        }

        [Category("Appearance"), DefaultValue(1)]
        public int BorderThickness
        {
            get { return _borderThickness; }
            set { _borderThickness = System.Math.Max(0, value); Invalidate(); }
        }

        [Category("Appearance"), DefaultValue(typeof(Color), "41, 41, 41")]
        public Color BorderColor
        {
            get { return _borderColor; }
            set { _borderColor = value; Invalidate(); }
        }

        [Category("Appearance"), DefaultValue(0)]
        public int BottomBorderThickness
        {
            get { return _bottomBorderThickness; }
            set { _bottomBorderThickness = System.Math.Max(0, value); Invalidate(); }
        }

        [Category("Appearance"), DefaultValue(typeof(Color), "19, 19, 19")]
        public Color BottomBorderColor
        {
            get { return _bottomBorderColor; }
            set { _bottomBorderColor = value; Invalidate(); }
        }

        protected override void OnResize(System.EventArgs eventargs)
        {
            base.OnResize(eventargs);
            UpdateRoundedRegion();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (_borderRadius <= 0)
            {
                e.Graphics.Clear(BackColor);
                return;
            }

            using (GraphicsPath path = UiGeometry.CreateRoundedRectangle(new RectangleF(0, 0, Width, Height), _borderRadius))
            using (SolidBrush brush = new SolidBrush(BackColor))
            {
                e.Graphics.FillPath(brush, path);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            if (_borderThickness > 0)
            {
                // The rectangle is inset by half the pen width because a pen strokes centred on
                // the path. With thickness 2 on a 100 by 40 panel it is (1, 1, 98, 38), so the
                // whole stroke lands inside the clip. The radius is reduced by 1 to follow the
                // slightly smaller inset curve.
                RectangleF borderRectangle = new RectangleF(_borderThickness / 2f, _borderThickness / 2f, Width - _borderThickness, Height - _borderThickness);
                if (borderRectangle.Width > 0 && borderRectangle.Height > 0)
                {
                    using (GraphicsPath path = UiGeometry.CreateRoundedRectangle(borderRectangle, System.Math.Max(0, _borderRadius - 1)))
                    using (Pen pen = new Pen(_borderColor, _borderThickness))
                    {
                        e.Graphics.DrawPath(pen, path);
                    }
                }
            }

            if (_bottomBorderThickness > 0)
            {
                using (Pen pen = new Pen(_bottomBorderColor, _bottomBorderThickness))
                {
                    // Centring the line half its thickness above the bottom edge keeps the stroke
                    // inside the control; thickness 3 on a height of 40 draws at y = 38.5.
                    float y = Height - _bottomBorderThickness / 2f;
                    e.Graphics.DrawLine(pen, 0, y, Width, y);
                }
            }
        }

        private void UpdateRoundedRegion()
        {
            // A zero-sized control has no shape to build, so the previous Region is left in place.
            if (Width <= 0 || Height <= 0)
            {
                return;
            }

            // The old Region is captured first and disposed only after the new one is assigned, so
            // the control never holds a disposed Region.
            Region oldRegion = Region;
            if (_borderRadius <= 0)
            {
                Region = null;
            }
            else
            {
                using (GraphicsPath path = UiGeometry.CreateRoundedRectangle(new RectangleF(0, 0, Width, Height), _borderRadius))
                {
                    Region = new Region(path);
                }
            }

            if (oldRegion != null)
            {
                oldRegion.Dispose();
            }
        }
    }
}
