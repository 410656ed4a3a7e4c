/*
 * Loads two embedded font resources into one process-wide private font collection on first use,
 * then builds Font objects from the family named "Play" in it. CreatePlay calls EnsureLoaded,
 * which uses a check, lock and second check on SyncRoot so that concurrent first callers load the
 * resources once. LoadFont pins each byte array and keeps its handle, so the memory stays fixed
 * while the collection refers to it. A requested style is reduced to a face the family offers, and
 * underline and strikeout are carried through.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using OBVAVAN.Installer.Properties;

namespace OBVAVAN.Installer
{
    internal static class EmbeddedFonts
    {
        private static readonly object SyncRoot = new object();
        private static readonly PrivateFontCollection FontCollection = new PrivateFontCollection();
        /// <summary>
        /// Handles are only freed on a failed add; once stored they keep the font bytes pinned for
        /// the life of the process.
        /// </summary>
        private static readonly List<GCHandle> FontHandles = new List<GCHandle>();
        /// <summary>
        /// Set only after both fonts have loaded, inside the lock; if loading throws it stays false
        /// and a later call tries again.
        /// </summary>
        private static bool _loaded;

        public static Font CreatePlay(float size, FontStyle style)
        {
            EnsureLoaded();

            var family = FontCollection.Families.FirstOrDefault(
                font => string.Equals(font.Name, "Play", StringComparison.OrdinalIgnoreCase));
            if (family == null)
            {
                throw new InvalidOperationException("The embedded Play font could not be loaded.");
            }

            // Drops any bits outside the four style flags.
            var requestedStyle = style & (FontStyle.Bold | FontStyle.Italic | FontStyle.Underline | FontStyle.Strikeout);
            var supportedStyle = requestedStyle & (FontStyle.Bold | FontStyle.Italic);
            // Only Regular and Bold are loaded, so an italic request drops Italic and keeps the
            // asked weight, falling back to Regular, or to Bold if Regular is absent.
            if (!family.IsStyleAvailable(supportedStyle))
            {
                // For example Bold|Italic becomes Bold, and Italic alone becomes 0, which is
                // Regular.
                supportedStyle &= FontStyle.Bold;
            }

            if (!family.IsStyleAvailable(supportedStyle))
            {
                supportedStyle = family.IsStyleAvailable(FontStyle.Regular)
                    ? FontStyle.Regular
                    : FontStyle.Bold;
            }

            // Underline and strikeout are re-added from the request whatever face was chosen, so
            // Italic|Underline becomes Regular|Underline.
            var effectiveStyle = supportedStyle
                | requestedStyle & (FontStyle.Underline | FontStyle.Strikeout);
            return new Font(family, size, effectiveStyle, GraphicsUnit.Point);
        }

        private static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            lock (SyncRoot)
            {
                // Another thread may have finished loading while this one waited for the lock.
                if (_loaded)
                {
                    return;
                }

                LoadFont(Resources.Play_Regular);
                LoadFont(Resources.Play_Bold);
                _loaded = true;
            }
        }

        private static void LoadFont(byte[] fontData)
        {
            if (fontData == null || fontData.Length == 0)
            {
                throw new ArgumentException("The font resource is empty.");
            }

            // Pinned so the garbage collector cannot move the array while the collection reads
            // from this address.
            var fontHandle = GCHandle.Alloc(fontData, GCHandleType.Pinned);
            try
            {
                FontCollection.AddMemoryFont(fontHandle.AddrOfPinnedObject(), fontData.Length);
                FontHandles.Add(fontHandle);
            }
            catch
            {
                // Unpins the array before rethrowing so a failed add leaves nothing pinned.
                fontHandle.Free();
                throw;
            }
        }
    }
}
