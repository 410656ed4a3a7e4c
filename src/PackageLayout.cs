/*
 * Derives every installer path from one install directory using fixed folder and file names.
 * Temporary download material sits under Temp, in Main and Apps branches that each hold an archive
 * and a staging folder. Installed content sits in sibling folders directly under the install
 * directory. For example, an install directory of D:\Install gives D:\Install\Temp\Apps\apps.zip
 * as the apps archive path. EnsureInstallDirectories creates only the installed-content folders
 * and does not create the Temp tree.
 */
using System.IO;

namespace OBVAVAN.Installer
{
    internal static class PackageLayout
    {
        public const string TemporaryDirectoryName = "Temp";
        public const string MainTemporaryDirectoryName = "Main";
        /// <summary>
        /// Has the same value as AppsDirectoryName but sits under Temp, so D:\Install\Temp\Apps and
        /// D:\Install\Apps are different folders.
        /// </summary>
        public const string AppsTemporaryDirectoryName = "Apps";
        public const string SystemBinariesDirectoryName = "SystemBinaries";
        public const string PersonalizationDirectoryName = "pers";
        public const string AppsDirectoryName = "Apps";
        public const string ShortcutsDirectoryName = "Shortcuts";
        public const string PayloadDirectoryName = "obvavan";
        public const string ArchiveFileName = "obvavan.zip";
        public const string AppsArchiveFileName = "apps.zip";
        public const string AppsManifestFileName = "apps.json";
        /// <summary>
        /// Both staging names are equal; they stay distinct because one is under Temp\Main and the
        /// other under Temp\Apps.
        /// </summary>
        public const string MainStagingDirectoryName = "staging";
        public const string AppsStagingDirectoryName = "staging";
        public const string AppsBackupDirectoryName = "AppsBackup";
        public const string DefaultLaunchExecutableName = "OBVAVANMain.exe";

        public static readonly string[] SystemBinaryFileNames =
        {
            "Explorer.exe",
            "OBVAVANMain.exe",
            "OBVAVANExplorer.dll",
            "upc.exe"
        };

        public static readonly string[] PersonalizationFileNames =
        {
            "wall.png"
        };

        public static string GetTemporaryDirectory(string installDirectory)
        {
            return Path.Combine(installDirectory, TemporaryDirectoryName);
        }

        public static string GetSystemBinariesDirectory(string installDirectory)
        {
            return Path.Combine(installDirectory, SystemBinariesDirectoryName);
        }

        public static string GetMainTemporaryDirectory(string installDirectory)
        {
            return Path.Combine(GetTemporaryDirectory(installDirectory), MainTemporaryDirectoryName);
        }

        public static string GetAppsTemporaryDirectory(string installDirectory)
        {
            return Path.Combine(GetTemporaryDirectory(installDirectory), AppsTemporaryDirectoryName);
        }

        public static string GetPersonalizationDirectory(string installDirectory)
        {
            return Path.Combine(installDirectory, PersonalizationDirectoryName);
        }

        public static string GetAppsDirectory(string installDirectory)
        {
            return Path.Combine(installDirectory, AppsDirectoryName);
        }

        public static string GetShortcutsDirectory(string installDirectory)
        {
            return Path.Combine(installDirectory, ShortcutsDirectoryName);
        }

        /// <summary>
        /// Unlike the other helpers, this takes a temporary directory rather than the install
        /// directory, and appends the payload folder name to whatever is passed.
        /// </summary>
        public static string GetPayloadDirectory(string temporaryDirectory)
        {
            return Path.Combine(temporaryDirectory, PayloadDirectoryName);
        }

        public static string GetMainArchivePath(string installDirectory)
        {
            return Path.Combine(GetMainTemporaryDirectory(installDirectory), ArchiveFileName);
        }

        public static string GetMainStagingDirectory(string installDirectory)
        {
            return Path.Combine(GetMainTemporaryDirectory(installDirectory), MainStagingDirectoryName);
        }

        public static string GetAppsArchivePath(string installDirectory)
        {
            return Path.Combine(GetAppsTemporaryDirectory(installDirectory), AppsArchiveFileName);
        }

        public static string GetAppsManifestPath(string installDirectory)
        {
            return Path.Combine(GetAppsTemporaryDirectory(installDirectory), AppsManifestFileName);
        }

        public static string GetAppsStagingDirectory(string installDirectory)
        {
            return Path.Combine(GetAppsTemporaryDirectory(installDirectory), AppsStagingDirectoryName);
        }

        public static string GetAppsBackupDirectory(string installDirectory)
        {
            return Path.Combine(GetAppsTemporaryDirectory(installDirectory), AppsBackupDirectoryName);
        }

        /// <summary>
        /// The executable name is appended as given; passing DefaultLaunchExecutableName yields
        /// D:\Install\SystemBinaries\OBVAVANMain.exe.
        /// </summary>
        public static string GetLaunchExecutablePath(string installDirectory, string executableName)
        {
            return Path.Combine(GetSystemBinariesDirectory(installDirectory), executableName);
        }

        /// <summary>
        /// Creates the install directory and its four content folders. Directory.CreateDirectory
        /// also creates missing parents, so the later calls do not depend on the first one having
        /// run.
        /// </summary>
        public static void EnsureInstallDirectories(string installDirectory)
        {
            EnsureDirectory(installDirectory);
            EnsureDirectory(GetSystemBinariesDirectory(installDirectory));
            EnsureDirectory(GetPersonalizationDirectory(installDirectory));
            EnsureDirectory(GetAppsDirectory(installDirectory));
            EnsureDirectory(GetShortcutsDirectory(installDirectory));
        }

        /// <summary>
        /// The Exists check only skips the call, since CreateDirectory does nothing for a folder
        /// that already exists.
        /// </summary>
        private static void EnsureDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
