/*
 * Holds the launcher's settings for downloading two archives and a manifest and installing them,
 * and checks each setting before use. Validate calls every getter and hash check in turn, so the
 * first bad setting throws and stops the rest. Callers can also use the getters directly, since
 * each one re-checks its value and returns the parsed or canonical form. The install directory
 * must resolve to one fixed path, an empty hash turns off pinning for its archive, and AppVersion
 * is computed once from assembly attributes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace OBVAVAN.Installer
{
    internal sealed class LauncherOptions
    {
        /// <summary>
        /// GetInstallDirectory compares the resolved setting against this value and returns it on a
        /// match.
        /// </summary>
        public const string RequiredInstallDirectory = @"I:\OBVAVAN";

        /// <summary>
        /// The strings start empty rather than null, so any URL left unset fails validation;
        /// ExecutableName starts from the package layout default.
        /// </summary>
        public LauncherOptions()
        {
            DownloadUrl = string.Empty;
            InstallDirectory = string.Empty;
            ExecutableName = PackageLayout.DefaultLaunchExecutableName;
            ExpectedSha256 = string.Empty;
            AppsDownloadUrl = string.Empty;
            AppsExpectedSha256 = string.Empty;
            AppsManifestUrl = string.Empty;
        }

        public string DownloadUrl { get; set; }

        public string InstallDirectory { get; set; }

        public string ExecutableName { get; set; }

        // Empty means the bundle is not pinned. Non-empty must be exactly
        // 64 hexadecimal characters; a malformed value fails validation.
        public string ExpectedSha256 { get; set; }

        public string AppsDownloadUrl { get; set; }

        // Same contract as ExpectedSha256, for the second zip.
        public string AppsExpectedSha256 { get; set; }

        public string AppsManifestUrl { get; set; }

        public static readonly string AppVersion = ReadAppVersion();

        /// <summary>
        /// The return values are discarded, because only the exceptions matter here. Bad URLs,
        /// directories or names throw InvalidOperationException, and a bad hash throws
        /// InvalidDataException.
        /// </summary>
        public void Validate()
        {
            GetDownloadUri();
            GetAppsDownloadUri();
            GetAppsManifestUri();
            GetInstallDirectory();
            GetExecutableName();
            ValidateHash(ExpectedSha256, "main archive");
            ValidateHash(AppsExpectedSha256, "applications archive");
        }

        public Uri GetDownloadUri()
        {
            return GetHttpsUri(DownloadUrl, "downloadUrl");
        }

        public Uri GetAppsDownloadUri()
        {
            return GetHttpsUri(AppsDownloadUrl, "appsDownloadUrl");
        }

        public Uri GetAppsManifestUri()
        {
            return GetHttpsUri(AppsManifestUrl, "appsManifestUrl");
        }

        public string GetInstallDirectory()
        {
            // A null setting is treated as empty, and any %VAR% references are expanded before
            // trimming.
            string value = Environment.ExpandEnvironmentVariables(InstallDirectory ?? string.Empty).Trim();

            if (value.Length == 0)
            {
                throw new InvalidOperationException("The install directory is missing.");
            }

            // GetFullPath resolves a relative value against the current directory. Trailing
            // separators are trimmed so "I:\OBVAVAN\" still matches the required path.
            string fullPath = Path.GetFullPath(value).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            // The comparison is ordinal and ignores case, so "i:\obvavan" is accepted.
            if (!string.Equals(fullPath, RequiredInstallDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The install directory must be " + RequiredInstallDirectory + ".");
            }

            // Always return the canonical path, regardless of how the
            // install directory was spelled in the configuration.
            return RequiredInstallDirectory;
        }

        public string GetExecutableName()
        {
            string value = ExecutableName ?? string.Empty;
            // GetFileName strips any directory part, so "bin\app.exe" becomes "app.exe", no longer
            // equals the input, and is rejected.
            if (string.IsNullOrWhiteSpace(value) ||
                Path.GetFileName(value) != value ||
                value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The executable name is invalid.");
            }

            return value;
        }

        internal static string NormalizeHash(string value)
        {
            // Whitespace and dashes are removed and the rest is upper-cased, so "ab-CD ef" becomes
            // "ABCDEF".
            return new string((value ?? string.Empty)
                .Where(character => !char.IsWhiteSpace(character))
                .ToArray()).Replace("-", string.Empty).ToUpperInvariant();
        }

        private static Uri GetHttpsUri(string value, string propertyName)
        {
            Uri result;
            // Relative or malformed strings fail TryCreate, and a parsed http or ftp URL fails the
            // scheme check.
            if (!Uri.TryCreate(value, UriKind.Absolute, out result) ||
                result.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException(
                    "The " + propertyName + " value must be an absolute HTTPS URL.");
            }

            return result;
        }

        private static void ValidateHash(string value, string description)
        {
            string normalized = NormalizeHash(value);

            // Empty hash = no pinning for this payload; not an error.
            if (normalized.Length == 0)
            {
                return;
            }

            // Sixty-four hex characters encode the 32 bytes of a SHA-256 digest. The check runs
            // after normalization, so dashes and spaces in the configured value are tolerated.
            if (normalized.Length != 64 ||
                !normalized.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException(
                    "The configured SHA-256 hash for the " + description + " is invalid.");
            }
        }

        private static string ReadAppVersion()
        {
            Assembly assembly = typeof(LauncherOptions).Assembly;
            AssemblyInformationalVersionAttribute informational =
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
            {
                // Anything from the '+' onward is dropped, so "1.2.3+abc" becomes "1.2.3".
                return informational.InformationalVersion.Split('+')[0];
            }

            Version assemblyVersion = assembly.GetName().Version;
            return assemblyVersion == null ? "1.0.0" : assemblyVersion.ToString(3);
        }
    }
}
