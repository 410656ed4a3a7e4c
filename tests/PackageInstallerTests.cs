/*
 * Each test gets a fresh temporary root holding the install folder and the desktop, which Dispose
 * removes. A stub handler serves the main archive, the apps archive and the manifest from _files.
 * The assertions show that each archive entry's content is its own path. The tests cover a full
 * install, removal of the shortcuts listed in the index, a hash mismatch, a missing binary, path
 * traversal, a redirect to HTTP, and keeping the old Apps folder when validation fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OBVAVAN.Installer.Tests
{
    public class PackageInstallerTests : IDisposable
    {
        private static readonly string[] MainPackageFiles =
        {
            "obvavan/Explorer.exe", "obvavan/OBVAVANMain.exe", "obvavan/OBVAVANExplorer.dll", "obvavan/upc.exe", "obvavan/wall.png"
        };

        /// <summary>
        /// One entry with a prebuilt shortcut, so the placed shortcuts are copies of Tool.lnk.
        /// </summary>
        private const string AppsManifest =
            @"[{ ""name"": ""Tool"", ""shortcutName"": ""Tool"", ""executablePath"": ""Tool/tool.exe"", ""shortcutSourcePath"": ""Tool/Tool.lnk"" }]";

        private readonly TemporaryDirectory _root = new TemporaryDirectory();
        private readonly string _installDirectory;
        private readonly string _desktopDirectory;
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>
        {
            ["/obvavan.zip"] = Zip.Of(MainPackageFiles),
            ["/apps.zip"] = Zip.Of("obvavan/Tool/tool.exe", "obvavan/Tool/Tool.lnk"),
            ["/apps.json"] = Encoding.UTF8.GetBytes(AppsManifest)
        };

        private readonly LauncherOptions _options = new LauncherOptions
        {
            DownloadUrl = "https://host.test/obvavan.zip",
            AppsDownloadUrl = "https://host.test/apps.zip",
            AppsManifestUrl = "https://host.test/apps.json"
        };

        public PackageInstallerTests()
        {
            _installDirectory = Path.Combine(_root.Path, "OBVAVAN");
            _desktopDirectory = Path.Combine(_root.Path, "Desktop");
            // Only the main package gets an expected hash. It is written in BitConverter's dashed
            // form.
            _options.ExpectedSha256 = BitConverter.ToString(SHA256.Create().ComputeHash(_files["/obvavan.zip"]));
        }

        public void Dispose()
        {
            _root.Dispose();
        }

        [Fact]
        public async Task InstallsThePackagesAndPlacesTheShortcuts()
        {
            var handler = StubHttpHandler.Serving(_files);
            var steps = new List<string>();

            await new PackageInstaller(new HttpClient(handler))
                .InstallAsync(_options, _installDirectory, _desktopDirectory, new SynchronousProgress(steps), CancellationToken.None);

            foreach (var fileName in PackageLayout.SystemBinaryFileNames)
            {
                // Each system binary holds its archive path, which proves the file came from the
                // payload.
                Assert.Equal("obvavan/" + fileName, File.ReadAllText(Path.Combine(_installDirectory, "SystemBinaries", fileName)));
            }

            Assert.True(File.Exists(Path.Combine(_installDirectory, "pers", "wall.png")));
            Assert.True(File.Exists(Path.Combine(_installDirectory, "Apps", "Tool", "tool.exe")));
            // Both copies carry the archive's Tool.lnk content, so they were copied rather than
            // created.
            Assert.Equal("obvavan/Tool/Tool.lnk", File.ReadAllText(Path.Combine(_installDirectory, "Shortcuts", "Tool.lnk")));
            Assert.Equal("obvavan/Tool/Tool.lnk", File.ReadAllText(Path.Combine(_desktopDirectory, "Tool.lnk")));
            Assert.Contains("\"Tool.lnk\"", File.ReadAllText(Path.Combine(_installDirectory, "Shortcuts", "managed-shortcuts.json")));
            Assert.False(Directory.Exists(Path.Combine(_installDirectory, "Temp")));
            // One request each for the main archive, the apps archive and the manifest.
            Assert.Equal(3, handler.Requests.Count);
            Assert.All(handler.Requests, request => Assert.Contains("_obvavanInstallerFetch=", request.RequestUri.Query));
            Assert.Equal("Creating the shortcuts...", steps.Last());
        }

        [Fact]
        public async Task RemovesOnlyTheDesktopShortcutsThatTheIndexLists()
        {
            var shortcutsDirectory = Path.Combine(_installDirectory, "Shortcuts");
            Directory.CreateDirectory(shortcutsDirectory);
            Directory.CreateDirectory(_desktopDirectory);
            // A seeded index lists Old.lnk only, so Mine.lnk, which it does not list, must
            // survive.
            File.WriteAllText(Path.Combine(shortcutsDirectory, "managed-shortcuts.json"), @"{ ""ShortcutFiles"": [""Old.lnk""] }");
            File.WriteAllText(Path.Combine(_desktopDirectory, "Old.lnk"), "old");
            File.WriteAllText(Path.Combine(_desktopDirectory, "Mine.lnk"), "mine");

            await InstallAsync(StubHttpHandler.Serving(_files));

            Assert.False(File.Exists(Path.Combine(_desktopDirectory, "Old.lnk")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(_desktopDirectory, "Mine.lnk")));
            Assert.True(File.Exists(Path.Combine(_desktopDirectory, "Tool.lnk")));
        }

        [Fact]
        public async Task RejectsAMainPackageWhoseHashDiffers()
        {
            _options.ExpectedSha256 = new string('0', 64);

            var exception = await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(StubHttpHandler.Serving(_files)));

            Assert.Contains("SHA-256", exception.Message);
            // The check fails after the download and before extraction, so no file reaches
            // SystemBinaries.
            Assert.Empty(Directory.GetFiles(Path.Combine(_installDirectory, "SystemBinaries")));
        }

        [Fact]
        public async Task NamesTheSystemBinaryThatThePackageLacks()
        {
            _files["/obvavan.zip"] = Zip.Of(MainPackageFiles.Where(name => name != "obvavan/upc.exe").ToArray());
            // Cleared because the rebuilt archive no longer has the hash set in the constructor.
            _options.ExpectedSha256 = string.Empty;

            var exception = await Assert.ThrowsAsync<FileNotFoundException>(() => InstallAsync(StubHttpHandler.Serving(_files)));

            Assert.Contains("upc.exe", exception.Message);
        }

        [Fact]
        public async Task RefusesAnArchiveEntryThatClimbsOutOfTheStagingFolder()
        {
            // This entry resolves two levels above the payload folder, outside staging.
            _files["/obvavan.zip"] = Zip.Of(MainPackageFiles.Concat(new[] { "obvavan/../../escaped.txt" }).ToArray());
            _options.ExpectedSha256 = string.Empty;

            var exception = await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(StubHttpHandler.Serving(_files)));

            Assert.Contains("traversal", exception.Message);
            // Nothing may be written anywhere under the root, not just outside staging.
            Assert.Empty(Directory.GetFiles(_root.Path, "escaped.txt", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task RefusesADownloadRedirectedToHttp()
        {
            // Only the apps archive is redirected, so the failure arrives after the main package
            // is installed.
            var redirecting = new StubHttpHandler(request => request.RequestUri.AbsolutePath == "/apps.zip"
                ? StubHttpHandler.RedirectedToHttp(request)
                : StubHttpHandler.Serve(_files, request));

            var exception = await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(redirecting));

            Assert.Contains("insecure", exception.Message);
        }

        [Fact]
        public async Task KeepsTheEarlierAppsFolderWhenTheApplicationsFailValidation()
        {
            var earlierApp = Path.Combine(_installDirectory, "Apps", "Old", "old.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(earlierApp));
            File.WriteAllText(earlierApp, "old");
            // The archive lacks tool.exe, so validation against the new files fails before the
            // Apps swap.
            _files["/apps.zip"] = Zip.Of("obvavan/Tool/Tool.lnk");

            await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(StubHttpHandler.Serving(_files)));

            Assert.Equal("old", File.ReadAllText(earlierApp));
            Assert.False(Directory.Exists(Path.Combine(_installDirectory, "Apps", "Tool")));
        }

        private Task InstallAsync(StubHttpHandler handler)
        {
            return new PackageInstaller(new HttpClient(handler))
                .InstallAsync(_options, _installDirectory, _desktopDirectory, new SynchronousProgress(new List<string>()), CancellationToken.None);
        }

        /// <summary>
        /// Records each step at once on the calling thread. Progress&lt;T&gt; would post to a
        /// captured context, so steps.Last() could be stale when InstallAsync returns.
        /// </summary>
        private sealed class SynchronousProgress : IProgress<string>
        {
            private readonly List<string> _steps;

            public SynchronousProgress(List<string> steps)
            {
                _steps = steps;
            }

            public void Report(string value)
            {
                _steps.Add(value);
            }
        }
    }
}
