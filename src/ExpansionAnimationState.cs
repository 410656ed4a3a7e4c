/*
 * Holds the expansion progress and overlay alpha so that any thread can read or write them, and
 * tells the overlay window to redraw whenever either one changes. Each setter stores its value
 * atomically, then passes the new value together with the latest value of the other field to
 * RequestRender.
 */
using System.Threading;

namespace OBVAVAN.Installer
{
    internal sealed class ExpansionAnimationState
    {
        private readonly ExpansionLayeredWindow _overlay;
        private int _expansionProgress;
        /// <summary>
        /// Starts at 255, the top of the byte alpha range.
        /// </summary>
        private int _overlayAlpha = 255;

        public ExpansionAnimationState(ExpansionLayeredWindow overlay)
        {
            _overlay = overlay;
        }

        public int ExpansionProgress
        {
            get => Volatile.Read(ref _expansionProgress);
            set
            {
                Interlocked.Exchange(ref _expansionProgress, value);
                _overlay.RequestRender(value, OverlayAlpha);
            }
        }

        public int OverlayAlpha
        {
            get => Volatile.Read(ref _overlayAlpha);
            set
            {
                Interlocked.Exchange(ref _overlayAlpha, value);
                _overlay.RequestRender(ExpansionProgress, value);
            }
        }
    }
}
