using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace OBVAVAN.Installer
{
    /// <summary>
    /// Reads apps.json and checks its entries; every problem is reported as an
    /// InvalidDataException.
    /// </summary>
    internal static class AppsManifestLoader
    {
        private const int MaximumManifestSize = 64 * 1024;
        private const string ShortcutExtension = ".lnk";

        /// <summary>
        /// Rejects files over 64 KiB, bytes that are not valid UTF-8 and JSON that is not an array
        /// of entries.
        /// </summary>
        public static List<AppsManifestEntry> Load(string manifestPath)
        {
            string json;
            try
            {
                if (new FileInfo(manifestPath).Length > MaximumManifestSize)
                {
                    throw new InvalidDataException("The applications manifest is too large.");
                }

                json = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(manifestPath));
            }
            catch (Exception exception) when (!(exception is InvalidDataException))
            {
                throw new InvalidDataException("The applications manifest could not be read.", exception);
            }

            try
            {
                var serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = MaximumManifestSize,
                    RecursionLimit = 8
                };
                var entries = serializer.Deserialize<List<AppsManifestEntry>>(json);
                if (entries == null)
                {
                    throw new InvalidDataException("The applications manifest is empty.");
                }

                return entries;
            }
            catch (Exception exception) when (!(exception is InvalidDataException))
            {
                throw new InvalidDataException("The applications manifest contains invalid JSON.", exception);
            }
        }

        /// <summary>
        /// Returns the entries in manifest order with their paths resolved inside appsDirectory;
        /// with requireExistingFiles, every named file must also be there.
        /// </summary>
        public static IList<ResolvedAppsManifestEntry> ValidateEntries(IList<AppsManifestEntry> entries, string appsDirectory, bool requireExistingFiles)
        {
            if (entries == null)
            {
                throw new ArgumentNullException(nameof(entries));
            }

            var appsRoot = Path.GetFullPath(appsDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var resolvedEntries = new List<ResolvedAppsManifestEntry>();
            foreach (var entry in entries)
            {
                if (entry == null)
                {
                    throw new InvalidDataException("The applications manifest contains an empty entry.");
                }

                if (string.IsNullOrWhiteSpace(entry.Name))
                {
                    throw new InvalidDataException("An application in the manifest has no name.");
                }

                if (string.IsNullOrWhiteSpace(entry.ShortcutName))
                {
                    throw new InvalidDataException("The application " + entry.Name + " has no shortcut name.");
                }

                ValidateManagedShortcutFileName(entry.ShortcutName + ShortcutExtension);
                var executablePath = ResolvePath(appsRoot, entry.ExecutablePath, entry.Name, requireExistingFiles);
                // The prebuilt shortcut is optional; an entry without one gets an empty path.
                var shortcutSourcePath = string.IsNullOrEmpty(entry.ShortcutSourcePath)
                    ? string.Empty
                    : ResolvePath(appsRoot, entry.ShortcutSourcePath, entry.Name, requireExistingFiles);
                resolvedEntries.Add(new ResolvedAppsManifestEntry(entry, executablePath, shortcutSourcePath));
            }

            return resolvedEntries;
        }

        /// <summary>
        /// A plain file name, with no folder part and no invalid character, that ends in ".lnk".
        /// </summary>
        public static void ValidateManagedShortcutFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Path.GetFileName(fileName) != fileName ||
                !fileName.EndsWith(ShortcutExtension, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The shortcut file name is invalid: " + fileName);
            }
        }

        private static string ResolvePath(string appsRoot, string relativePath, string applicationName, bool requireExistingFile)
        {
            // A rooted path would replace the Apps prefix in Path.Combine, so only relative paths
            // are taken; ".." segments are allowed while the result stays inside the folder.
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            {
                throw new InvalidDataException("The application " + applicationName + " has an invalid path.");
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(Path.Combine(appsRoot, relativePath));
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("The application " + applicationName + " has an invalid path.", exception);
            }

            if (!fullPath.StartsWith(appsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The application " + applicationName + " has a path outside the Apps folder.");
            }

            if (requireExistingFile && !File.Exists(fullPath))
            {
                throw new InvalidDataException("The application " + applicationName + " is missing a file: " + relativePath);
            }

            return fullPath;
        }
    }
}
