/*
 * Runs the whole install from OnShown. The settings loader and the package installer share one
 * HttpClient and one cancellation token. Status text reaches the window through ShowStep, which
 * also advances the bar. After the install, LaunchBehindOverlayAsync animates an
 * ExpansionLayeredWindow from a background task and starts the program between its growth and its
 * fade. Closing the window cancels the token in OnFormClosing, and Dispose then releases the
 * client and the token.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OBVAVAN.Installer
{
    /// <summary>
    /// The installer window: a card with the title, the version, a status line and a progress bar.
    /// Once shown it loads the settings, installs, and starts the installed program behind the
    /// expanding overlay; a failure stays on the status line. Closing the window cancels the work.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The bar is full only after ShowStep has run this many times. OnShown calls it twice
        /// itself, and the rest come from the installer's progress reports.
        /// </summary>
        private const int ProgressSteps = 7;
        /// <summary>
        /// The growth has 21 frames and the fade has 18, so at this delay the animation sleeps
        /// about 315 ms and 270 ms, plus the time each frame takes to render.
        /// </summary>
        private const int AnimationFrameDelayMs = 15;

        private readonly HttpClient _httpClient;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly RoundedPanel _card;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progressBar;

        public MainForm()
            : this(new HttpClient())
        {
        }

        /// <summary>
        /// The window owns the given client and disposes it in Dispose, so a caller must not use it
        /// after the window is disposed.
        /// </summary>
        internal MainForm(HttpClient httpClient)
        {
            // One client serves every request for the window's life.
            _httpClient = httpClient;

            Text = "OBVAVAN Installer";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 200);
            BackColor = Color.FromArgb(19, 19, 19);

            // The card is inset 8 px on every side (8 + 444 + 8 = 460, 8 + 184 + 8 = 200). Its
            // screen rectangle becomes the overlay's starting bounds.
            _card = new RoundedPanel
            {
                Bounds = new Rectangle(8, 8, 444, 184),
                BackColor = Color.FromArgb(28, 28, 28)
            };
            var titleLabel = new Label
            {
                Name = "titleLabel",
                Text = "OBVAVAN",
                Font = EmbeddedFonts.CreatePlay(20f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(24, 20)
            };
            var versionLabel = new Label
            {
                Name = "versionLabel",
                Text = "v" + LauncherOptions.AppVersion,
                Font = EmbeddedFonts.CreatePlay(9f, FontStyle.Regular),
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(28, 60)
            };
            // A clickable label rather than a Button: Mono's button drawing asks the font for
            // metrics that a private font collection can't give, and the label needs none.
            var closeLabel = new Label
            {
                Name = "closeLabel",
                Text = "X",
                Font = EmbeddedFonts.CreatePlay(12f, FontStyle.Bold),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                AutoSize = true,
                Location = new Point(412, 14)
            };
            // Close raises OnFormClosing, so this click also cancels any work still running.
            closeLabel.Click += (sender, e) => Close();
            _statusLabel = new Label
            {
                Name = "statusLabel",
                Font = EmbeddedFonts.CreatePlay(10f, FontStyle.Regular),
                ForeColor = Color.Gainsboro,
                Bounds = new Rectangle(24, 96, 396, 40)
            };
            _progressBar = new ProgressBar
            {
                Name = "progressBar",
                Maximum = ProgressSteps,
                Step = 1,
                Bounds = new Rectangle(24, 144, 396, 12)
            };

            _card.Controls.AddRange(new Control[] { titleLabel, versionLabel, closeLabel, _statusLabel, _progressBar });
            Controls.Add(_card);
        }

        /// <summary>
        /// async void returns control to the message loop at the first await. Each continuation
        /// resumes on the UI thread, and so does the Progress&lt;string&gt; built here, so ShowStep
        /// and the status label are only touched there.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                ShowStep("Loading the installer settings...");
                var options = await new LauncherConfigurationLoader(_httpClient).LoadAsync(_cancellation.Token);
                var installDirectory = options.GetInstallDirectory();
                await new PackageInstaller(_httpClient).InstallAsync(
                    options,
                    installDirectory,
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    new Progress<string>(ShowStep),
                    _cancellation.Token);
                ShowStep("Starting OBVAVAN...");
                await LaunchBehindOverlayAsync(installDirectory, options.GetExecutableName());
                Close();
            }
            catch (Exception exception)
            {
                // A failure after the window was closed is the cancellation itself.
                if (!_cancellation.IsCancellationRequested)
                {
                    // The bar stays where the failed step left it.
                    _statusLabel.Text = exception.Message;
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The token is cancelled before the form closes. A pending await then fails, and the
            // catch in OnShown sees the request and leaves the status label alone.
            _cancellation.Cancel();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _httpClient.Dispose();
                _cancellation.Dispose();
            }

            base.Dispose(disposing);
        }

        private void ShowStep(string status)
        {
            _statusLabel.Text = status;
            // PerformStep adds Step (1) to the value, and ProgressBar clamps the value at Maximum.
            _progressBar.PerformStep();
        }

        /// <summary>
        /// The overlay grows from the card to the screen, the program starts behind it, and the
        /// overlay then fades out; the frames are driven from a background task.
        /// </summary>
        private async Task LaunchBehindOverlayAsync(string installDirectory, string executableName)
        {
            // The overlay grows from the card's screen rectangle to the bounds of the screen
            // showing this window. The using block disposes it even if the launch throws.
            using (var overlay = new ExpansionLayeredWindow(_card.RectangleToScreen(_card.ClientRectangle), Screen.FromControl(this).Bounds))
            {
                var animation = new ExpansionAnimationState(overlay);
                overlay.Show();
                // Task.Run keeps Thread.Sleep off the UI thread, so that thread keeps pumping
                // messages during the frames. The await resumes on the UI thread for
                // overlay.Close.
                await Task.Run(() =>
                {
                    // Progress runs 0, 5, …, 100, and the last frame is exactly 100.
                    for (var progress = 0; progress <= 100; progress += 5)
                    {
                        animation.ExpansionProgress = progress;
                        Thread.Sleep(AnimationFrameDelayMs);
                    }

                    var startInfo = new ProcessStartInfo(PackageLayout.GetLaunchExecutablePath(installDirectory, executableName))
                    {
                        WorkingDirectory = PackageLayout.GetSystemBinariesDirectory(installDirectory),
                        UseShellExecute = false
                    };
                    // Process.Start can return null, hence the ?. The handle is released at once
                    // and the program is not waited for.
                    Process.Start(startInfo)?.Dispose();

                    // Alpha runs 255, 240, …, 15, 0. 255 divides evenly by 15, so the last frame
                    // is fully clear.
                    for (var alpha = 255; alpha >= 0; alpha -= 15)
                    {
                        animation.OverlayAlpha = alpha;
                        Thread.Sleep(AnimationFrameDelayMs);
                    }
                });
                overlay.Close();
            }
        }
    }
}
