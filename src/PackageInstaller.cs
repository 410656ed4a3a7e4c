/*
 * Installs the package in a fixed order. The main archive is downloaded into Temp, hash-checked
 * and extracted to staging, and its listed files are copied into SystemBinaries and the
 * personalization folder. Next the apps archive and manifest are downloaded, the archive is
 * extracted, and the manifest is checked against those new files before the live Apps folder is
 * swapped for them. The shortcuts are rebuilt last. Progress goes to the callback, and a failure
 * propagates as an exception; because Temp is deleted in the final statement, a failed run leaves
 * Temp on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace OBVAVAN.Installer
{
    /// <summary>
    /// Downloads, checks and unpacks the main package and the applications, puts their files in
    /// place and rebuilds the shortcuts; Temp is removed only after every step has succeeded.
    /// </summary>
    internal sealed class PackageInstaller
    {
        /// <summary>
        /// Shared by all three downloads; the caller supplies it and nothing here disposes it.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Created with the installer, so each InstallAsync on this object uses the same shortcut
        /// service.
        /// </summary>
        private readonly ShortcutService _shortcutService = new ShortcutService();

        public PackageInstaller(HttpClient httpClient)
        {
            // Failing here keeps a null client from surfacing later inside the first download.
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }

            _httpClient = httpClient;
        }

        public async Task InstallAsync(LauncherOptions options, string installDirectory, string desktopDirectory, IProgress<string> progress, CancellationToken cancellationToken)
        {
            // Runs before any folder under the install directory is recreated or written.
            PackageLayout.EnsureInstallDirectories(installDirectory);

            progress.Report("Downloading the OBVAVAN package...");
            // The main Temp folder is recreated before the archive is written into it.
            InstallationFileSystem.RecreateDirectory(PackageLayout.GetMainTemporaryDirectory(installDirectory), cancellationToken);
            var archivePath = PackageLayout.GetMainArchivePath(installDirectory);
            // The hash is checked inside DownloadAsync, so a mismatching archive stops the install
            // before any extraction or copy.
            await DownloadAsync(options.GetDownloadUri(), archivePath, options.ExpectedSha256, cancellationToken).ConfigureAwait(false);
            progress.Report("Installing the OBVAVAN files...");
            var stagingDirectory = PackageLayout.GetMainStagingDirectory(installDirectory);
            // Extraction goes to staging rather than to the live folders, which are touched only
            // by the copies below.
            await TarExtractor.ExtractAsync(archivePath, stagingDirectory, cancellationToken).ConfigureAwait(false);
            var payloadDirectory = PackageLayout.GetPayloadDirectory(stagingDirectory);
            // Only the listed names are copied. Other payload files stay in staging and are
            // removed with Temp at the end.
            CopyPayloadFiles(payloadDirectory, PackageLayout.SystemBinaryFileNames, PackageLayout.GetSystemBinariesDirectory(installDirectory), cancellationToken);
            CopyPayloadFiles(payloadDirectory, PackageLayout.PersonalizationFileNames, PackageLayout.GetPersonalizationDirectory(installDirectory), cancellationToken);

            progress.Report("Downloading the applications...");
            InstallationFileSystem.RecreateDirectory(PackageLayout.GetAppsTemporaryDirectory(installDirectory), cancellationToken);
            var appsArchivePath = PackageLayout.GetAppsArchivePath(installDirectory);
            var manifestPath = PackageLayout.GetAppsManifestPath(installDirectory);
            // The apps archive is hash-checked like the main one.
            await DownloadAsync(options.GetAppsDownloadUri(), appsArchivePath, options.AppsExpectedSha256, cancellationToken).ConfigureAwait(false);
            // The manifest gets an empty expectation. Its content is vetted by AppsManifestLoader
            // instead.
            await DownloadAsync(options.GetAppsManifestUri(), manifestPath, string.Empty, cancellationToken).ConfigureAwait(false);
            // Load rejects an oversized, non-UTF-8 or malformed manifest before the apps archive
            // is extracted.
            var entries = AppsManifestLoader.Load(manifestPath);
            progress.Report("Installing the applications...");
            var appsStagingDirectory = PackageLayout.GetAppsStagingDirectory(installDirectory);
            await TarExtractor.ExtractAsync(appsArchivePath, appsStagingDirectory, cancellationToken).ConfigureAwait(false);
            var appsPayloadDirectory = PackageLayout.GetPayloadDirectory(appsStagingDirectory);
            // Checked against the new files before the current Apps folder is touched.
            AppsManifestLoader.ValidateEntries(entries, appsPayloadDirectory, true);
            // Reached only after validation passes, so a bad manifest or a missing app file leaves
            // the current Apps folder as it was.
            ReplaceAppsDirectory(installDirectory, appsPayloadDirectory, cancellationToken);

            progress.Report("Creating the shortcuts...");
            // Takes the raw entries and the live Apps folder, which now holds the files that were
            // just validated.
            _shortcutService.RefreshShortcuts(
                entries,
                PackageLayout.GetAppsDirectory(installDirectory),
                PackageLayout.GetShortcutsDirectory(installDirectory),
                desktopDirectory,
                cancellationToken);

            // Runs only when every step above succeeded. An exception leaves Temp on disk,
            // including the Apps backup.
            InstallationFileSystem.DeleteDirectory(PackageLayout.GetTemporaryDirectory(installDirectory), cancellationToken);
        }

        /// <summary>
        /// Streams the response straight to disk and only then hashes the written file.
        /// FileMode.Create truncates an earlier file of the same name.
        /// </summary>
        private async Task DownloadAsync(Uri uri, string destinationPath, string expectedSha256, CancellationToken cancellationToken)
        {
            // Passed to the request helper as the label for this download.
            var description = "download of " + Path.GetFileName(destinationPath);
            using (var response = await HttpRequestUtilities
                .GetWithoutCacheAsync(_httpClient, uri, description, cancellationToken)
                .ConfigureAwait(false))
            using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // 81920 bytes is the copy buffer size, and the token is checked while copying.
                await source.CopyToAsync(destination, 81920, cancellationToken).ConfigureAwait(false);
            }

            // The using blocks have closed the file by now, so the hash reads every written byte.
            // The comparison runs only when the normalized expectation is non-empty.
            var expectedHash = LauncherOptions.NormalizeHash(expectedSha256);
            if (expectedHash.Length > 0 && ComputeSha256(destinationPath) != expectedHash)
            {
                throw new InvalidDataException("The SHA-256 hash of " + Path.GetFileName(destinationPath) + " does not match the configuration.");
            }
        }

        /// <summary>
        /// BitConverter writes the digest as uppercase pairs joined by dashes, such as "AB-01", and
        /// the Replace turns that into "AB01".
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Copies each name from the payload's top level into targetDirectory. It stops at the
        /// first missing name with an exception that names the file, and files copied before that
        /// one stay in place.
        /// </summary>
        private static void CopyPayloadFiles(string payloadDirectory, IEnumerable<string> fileNames, string targetDirectory, CancellationToken cancellationToken)
        {
            foreach (var fileName in fileNames)
            {
                var sourcePath = Path.Combine(payloadDirectory, fileName);
                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException("The package does not contain " + fileName + ".", sourcePath);
                }

                var targetPath = Path.Combine(targetDirectory, fileName);
                // Deleting first clears a read-only flag that would make the copy fail.
                InstallationFileSystem.DeleteFile(targetPath, cancellationToken);
                // Overwrite is false, which works because the target was deleted just above.
                File.Copy(sourcePath, targetPath, false);
            }
        }

        /// <summary>
        /// The current Apps folder is kept as a backup under Temp until the new one is in place,
        /// and is moved back if that fails.
        /// </summary>
        private static void ReplaceAppsDirectory(string installDirectory, string newAppsDirectory, CancellationToken cancellationToken)
        {
            var appsDirectory = PackageLayout.GetAppsDirectory(installDirectory);
            var backupDirectory = PackageLayout.GetAppsBackupDirectory(installDirectory);
            // A leftover backup is cleared first, because Directory.Move fails when the
            // destination already exists.
            InstallationFileSystem.DeleteDirectory(backupDirectory, cancellationToken);
            // Moving rather than copying keeps the swap to two renames. The backup sits under Temp
            // and goes away with it after a successful install.
            Directory.Move(appsDirectory, backupDirectory);
            try
            {
                Directory.Move(newAppsDirectory, appsDirectory);
            }
            catch
            {
                // Puts the old folder back under its name and then rethrows the original failure.
                Directory.Move(backupDirectory, appsDirectory);
                throw;
            }
        }
    }
}
