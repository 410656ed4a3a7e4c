/*
 * Tests the manifest loader with files written into a temporary folder. One test loads a real
 * manifest and resolves it against that folder. The theories give Load, ValidateEntries and
 * ValidateManagedShortcutFileName one fault per case, and each case must end in
 * InvalidDataException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OBVAVAN.Installer.Tests
{
    public class AppsManifestLoaderTests
    {
        [Fact]
        public void LoadsAndResolvesTheManifestInOrder()
        {
            using (var apps = new TemporaryDirectory())
            {
                apps.Write("Tool/tool.exe", "exe");
                apps.Write("Tool/Tool.lnk", "lnk");
                apps.Write("Chrome/chrome.exe", "exe");
                // The manifest sits in the same folder, but only the two entries it lists are
                // resolved.
                var manifestPath = apps.Write("apps.json", @"[
                    { ""name"": ""Tool"", ""shortcutName"": ""Tool"", ""executablePath"": ""Tool/tool.exe"", ""shortcutSourcePath"": ""Tool/Tool.lnk"" },
                    { ""name"": ""Chrome"", ""shortcutName"": ""Chrome"", ""executablePath"": ""Chrome/chrome.exe"", ""arguments"": ""--new-window"" }
                ]");

                var entries = AppsManifestLoader.Load(manifestPath);
                // requireExistingFiles is true, so each named file must have been written above.
                var resolved = AppsManifestLoader.ValidateEntries(entries, apps.Path, true);

                // Resolution keeps manifest order.
                Assert.Equal(new[] { "Tool", "Chrome" }, resolved.Select(entry => entry.ManifestEntry.Name));
                // GetFullPath turns the forward slashes into the platform separator, so the
                // resolved path matches the Path.Combine form.
                Assert.Equal(Path.Combine(apps.Path, "Tool", "tool.exe"), resolved[0].ExecutablePath);
                Assert.Equal(Path.Combine(apps.Path, "Tool", "Tool.lnk"), resolved[0].ShortcutSourcePath);
                // Chrome names no prebuilt shortcut, so its source path comes back empty rather
                // than null.
                Assert.Equal(string.Empty, resolved[1].ShortcutSourcePath);
                // Arguments are passed through on the original entry without any checking.
                Assert.Equal("--new-window", resolved[1].ManifestEntry.Arguments);
            }
        }

        [Theory]
        [InlineData("too large")]
        [InlineData("not UTF-8")]
        [InlineData("invalid JSON")]
        [InlineData("not an array")]
        [InlineData("missing")]
        public void LoadRejectsUnreadableManifests(string fault)
        {
            using (var directory = new TemporaryDirectory())
            {
                var manifestPath = Path.Combine(directory.Path, "apps.json");
                switch (fault)
                {
                    case "too large":
                        // The file is 1 + 65536 + 1 = 65538 bytes, which is two over the 64 KiB
                        // limit, so the size check fires before any read.
                        File.WriteAllText(manifestPath, "[" + new string(' ', 64 * 1024) + "]");
                        break;
                    case "not UTF-8":
                        // The throwing UTF-8 decoder rejects these bytes, and Load wraps that
                        // failure.
                        File.WriteAllBytes(manifestPath, new byte[] { 0x5B, 0xFF, 0x5D });
                        break;
                    case "invalid JSON":
                        // The truncated object makes the serializer throw, and Load wraps the
                        // error.
                        File.WriteAllText(manifestPath, "[{\"name\": ");
                        break;
                    case "not an array":
                        // Valid JSON that deserializes to null takes the "empty" branch.
                        File.WriteAllText(manifestPath, "null");
                        break;
                }

                // The "missing" case writes no file, so FileInfo.Length throws and Load wraps that
                // failure.
                Assert.Throws<InvalidDataException>(() => AppsManifestLoader.Load(manifestPath));
            }
        }

        /// <summary>
        /// Rows in order: blank name, blank shortcut name, a shortcut name with a folder part, a
        /// rooted executable path, a path that climbs out of the folder, a missing file, and a
        /// prebuilt shortcut outside the folder.
        /// </summary>
        [Theory]
        [InlineData(" ", "Tool", "Tool/tool.exe", null)]
        [InlineData("Tool", " ", "Tool/tool.exe", null)]
        [InlineData("Tool", "sub/Tool", "Tool/tool.exe", null)]
        [InlineData("Tool", "Tool", "/usr/bin/tool.exe", null)]
        [InlineData("Tool", "Tool", "../outside.exe", null)]
        [InlineData("Tool", "Tool", "Tool/missing.exe", null)]
        [InlineData("Tool", "Tool", "Tool/tool.exe", "../Tool.lnk")]
        public void ValidateEntriesRejectsBadNamesAndPaths(string name, string shortcutName, string executablePath, string shortcutSourcePath)
        {
            using (var apps = new TemporaryDirectory())
            {
                apps.Write("Tool/tool.exe", "exe");
                var entry = new AppsManifestEntry { Name = name, ShortcutName = shortcutName, ExecutablePath = executablePath, ShortcutSourcePath = shortcutSourcePath };

                Assert.Throws<InvalidDataException>(() => AppsManifestLoader.ValidateEntries(new[] { entry }, apps.Path, true));
            }
        }

        [Fact]
        public void ValidateEntriesRejectsANullEntryAndTakesMissingFilesOnlyWhenAsked()
        {
            using (var apps = new TemporaryDirectory())
            {
                // No file is written for this entry, so only a call with requireExistingFiles
                // false can accept it.
                var entry = new AppsManifestEntry { Name = "Tool", ShortcutName = "Tool", ExecutablePath = "Tool/tool.exe" };

                // The valid first entry passes, then the null second entry makes the whole call
                // throw, so no partial list comes back.
                Assert.Throws<InvalidDataException>(() => AppsManifestLoader.ValidateEntries(new List<AppsManifestEntry> { entry, null }, apps.Path, false));
                Assert.Single(AppsManifestLoader.ValidateEntries(new[] { entry }, apps.Path, false));
            }
        }

        /// <summary>
        /// Rows: empty, the wrong extension, and a name with a folder part.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("Tool.url")]
        [InlineData("Apps/Tool.lnk")]
        public void ValidateManagedShortcutFileNameRejectsAnythingButAPlainLnkName(string fileName)
        {
            Assert.Throws<InvalidDataException>(() => AppsManifestLoader.ValidateManagedShortcutFileName(fileName));
        }
    }
}
