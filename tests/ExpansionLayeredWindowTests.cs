/*
 * Runs the overlay's message loop on a UI thread and changes its animation state from a
 * thread-pool thread. It then checks that the window took the interpolated bounds and opacity.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace OBVAVAN.Installer.Tests
{
    public class ExpansionLayeredWindowTests
    {
        [Fact]
        public void GrowsFromTheCardTowardTheScreenAndFadesWhenDrivenFromAnotherThread()
        {
            var bounds = Rectangle.Empty;
            var opacity = -1d;

            UiThread.Run(() =>
            {
                // Card from (100,100) to (300,200), screen from (0,0) to (800,600).
                using (var overlay = new ExpansionLayeredWindow(new Rectangle(100, 100, 200, 100), new Rectangle(0, 0, 800, 600)))
                {
                    var animation = new ExpansionAnimationState(overlay);
                    overlay.Shown += async (sender, e) =>
                    {
                        await Task.Run(() =>
                        {
                            animation.ExpansionProgress = 50;
                            animation.OverlayAlpha = 0;
                        });
                        // Read after the await, which resumes on the form's UI thread.
                        bounds = overlay.Bounds;
                        opacity = overlay.Opacity;
                        overlay.Close();
                    };
                    Application.Run(overlay);
                }
            });

            // At 50 percent: left 100+(0-100)*50/100=50, top 50, right 300+(800-300)*50/100=550,
            // bottom 200+(600-200)*50/100=400.
            Assert.Equal(Rectangle.FromLTRB(50, 50, 550, 400), bounds);
            // Alpha 0 maps to 0/255, so the opacity is 0.
            Assert.Equal(0d, opacity);
        }
    }
}
