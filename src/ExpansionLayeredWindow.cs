using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBVAVAN.Installer
{
    /// <summary>
    /// The borderless, top-most overlay shown once the install has finished: it grows from the
    /// installer card to the whole screen and then fades out. Bounds and opacity are set through
    /// the Form itself, with no native calls.
    /// </summary>
    internal sealed class ExpansionLayeredWindow : Form
    {
        private readonly Rectangle _cardBounds;
        private readonly Rectangle _screenBounds;

        public ExpansionLayeredWindow(Rectangle cardBounds, Rectangle screenBounds)
        {
            _cardBounds = cardBounds;
            _screenBounds = screenBounds;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            Bounds = cardBounds;
        }

        /// <summary>
        /// Progress runs from 0 (the card's bounds) to 100 (the screen's), alpha from 0 (clear) to
        /// 255 (opaque). A call from another thread waits until the UI thread has rendered it.
        /// </summary>
        public void RequestRender(int expansionProgress, int overlayAlpha)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<int, int>(RequestRender), expansionProgress, overlayAlpha);
                return;
            }

            Bounds = Rectangle.FromLTRB(
                Interpolate(_cardBounds.Left, _screenBounds.Left, expansionProgress),
                Interpolate(_cardBounds.Top, _screenBounds.Top, expansionProgress),
                Interpolate(_cardBounds.Right, _screenBounds.Right, expansionProgress),
                Interpolate(_cardBounds.Bottom, _screenBounds.Bottom, expansionProgress));
            Opacity = overlayAlpha / 255d;
            Refresh();
        }

        private static int Interpolate(int from, int to, int progress)
        {
            return from + (to - from) * progress / 100;
        }
    }
}
