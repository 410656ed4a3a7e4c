/*
 * Checks that a RoundedPanel cuts its corners out of its Region, and that a radius of zero leaves
 * it with no Region, running on the shared UI thread because the panel is a control.
 */
using System.Drawing;
using Xunit;

namespace OBVAVAN.Installer.Tests
{
    public class RoundedPanelTests
    {
        [Fact]
        public void ClipsTheCornersToTheRadiusAndKeepsSquareCornersAtZero()
        {
            UiThread.Run(() =>
            {
                using (var panel = new RoundedPanel { Size = new Size(100, 60), BorderRadius = 20 })
                {
                    // The points (1,1) and (98,58) fall inside the curves cut from opposite
                    // corners, while (50,1) and (1,30) lie on straight edges past the 20-pixel
                    // curve.
                    Assert.False(panel.Region.IsVisible(1, 1));
                    Assert.False(panel.Region.IsVisible(98, 58));
                    Assert.True(panel.Region.IsVisible(50, 1));
                    Assert.True(panel.Region.IsVisible(1, 30));

                    panel.BorderRadius = 0;

                    Assert.Null(panel.Region);
                }
            });
        }
    }
}
