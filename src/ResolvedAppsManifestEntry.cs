namespace OBVAVAN.Installer
{
    /// <summary>
    /// A validated manifest entry with its paths made full; ShortcutSourcePath is empty when the
    /// entry names no prebuilt shortcut.
    /// </summary>
    internal sealed class ResolvedAppsManifestEntry
    {
        public ResolvedAppsManifestEntry(AppsManifestEntry manifestEntry, string executablePath, string shortcutSourcePath)
        {
            ManifestEntry = manifestEntry;
            ExecutablePath = executablePath;
            ShortcutSourcePath = shortcutSourcePath;
        }

        public AppsManifestEntry ManifestEntry { get; }

        public string ExecutablePath { get; }

        public string ShortcutSourcePath { get; }
    }
}
