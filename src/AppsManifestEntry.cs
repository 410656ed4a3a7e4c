namespace OBVAVAN.Installer
{
    /// <summary>
    /// One application of apps.json; both paths are relative to the Apps folder.
    /// </summary>
    internal sealed class AppsManifestEntry
    {
        public string Name { get; set; }

        /// <summary>
        /// The shortcut's file name without ".lnk".
        /// </summary>
        public string ShortcutName { get; set; }

        public string ExecutablePath { get; set; }

        public string Arguments { get; set; }

        /// <summary>
        /// Optional: a prebuilt .lnk that is copied instead of creating a shortcut.
        /// </summary>
        public string ShortcutSourcePath { get; set; }
    }
}
