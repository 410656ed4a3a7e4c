/*
 * Opens MainForm on a UI thread with a stub that serves installer.json. A 20 ms timer records each
 * distinct status text. The form closes when the install-directory failure appears or after 30
 * seconds, and the test then checks that the title uses the Play font.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace OBVAVAN.Installer.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void ShowsTheSettingsLoadAndItsFailureOnTheStatusLineInPlay()
        {
            const string expected = "The install directory must be I:\\OBVAVAN.";
            var handler = StubHttpHandler.Serving(new Dictionary<string, byte[]>
            {
                ["/installer.json"] = Encoding.UTF8.GetBytes(LauncherConfigurationLoaderTests.ValidConfiguration)
            });
            var statuses = new List<string>();
            string titleFont = null;

            UiThread.Run(() =>
            {
                using (var form = new MainForm(new HttpClient(handler)))
                {
                    var status = form.Controls.Find("statusLabel", true).Single();
                    titleFont = form.Controls.Find("titleLabel", true).Single().Font.Name;
                    // The deadline makes the form close even if the expected text never appears,
                    // so the test fails on its assert instead of hanging.
                    var deadline = DateTime.UtcNow.AddSeconds(30);
                    var timer = new System.Windows.Forms.Timer { Interval = 20 };
                    timer.Tick += (sender, e) =>
                    {
                        // Only changes are recorded, so statuses lists each text once per change.
                        if (statuses.LastOrDefault() != status.Text)
                        {
                            statuses.Add(status.Text);
                        }

                        if (status.Text == expected || DateTime.UtcNow > deadline)
                        {
                            timer.Stop();
                            form.Close();
                        }
                    };
                    timer.Start();
                    Application.Run(form);
                }
            });

            Assert.Equal("Play", titleFont);
            // The failure must be the last status shown.
            Assert.Equal(expected, statuses.Last());
        }
    }
}
