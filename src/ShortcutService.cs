/*
 * Rebuilds the app shortcuts from resolved manifest entries, keeping one copy in the shortcuts
 * folder and one on the desktop. RefreshShortcuts clears earlier shortcut files and places each
 * entry in priority order, either by copying a prebuilt file or through a late-bound WScript.Shell
 * COM call. It notifies the shell after each placement and finally rewrites a JSON index of
 * desktop file names beside the shortcuts. The next refresh reads that index to learn which
 * desktop files it placed earlier. For that reason the index is read before placement and written
 * only after every entry succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace OBVAVAN.Installer
{
    internal sealed class ShortcutService
    {
        private const string ManagedIndexFileName = "managed-shortcuts.json";
        /// <summary>
        /// Caps both the index file size in bytes and the serializer's MaxJsonLength, at 65536
        /// each.
        /// </summary>
        private const int MaximumIndexSize = 64 * 1024;
        /// <summary>
        /// Pause between successive desktop placements. It is skipped after the last entry, so four
        /// entries wait three times, 750 ms in total.
        /// </summary>
        private const int DesktopPlacementDelayMs = 250;
        /// <summary>
        /// SHChangeNotify event IDs and flags. Each desktop shortcut gets create plus update-item
        /// with a Unicode path, and association-changed with no items is sent once at the end.
        /// </summary>
        private const uint ShellChangeCreate = 0x00000002;
        private const uint ShellChangeUpdateItem = 0x00002000;
        private const uint ShellChangeAssociationsChanged = 0x08000000;
        private const uint ShellNotifyPathUnicode = 0x00000005;
        private const uint ShellNotifyIdList = 0x00000000;

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotifyPath(uint eventId, uint flags, string item1, IntPtr item2);

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        private static extern void SHChangeNotifyAll(uint eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Every existing .lnk in the shortcuts folder, and each desktop .lnk that the managed index
        /// lists, is deleted first, including ones not listed in the manifest; then shortcuts are
        /// placed one at a time in priority order.
        /// </summary>
        public void RefreshShortcuts(IList<AppsManifestEntry> manifestEntries, string appsDirectory, string shortcutsDirectory, string desktopDirectory, CancellationToken cancellationToken)
        {
            IList<ResolvedAppsManifestEntry> resolvedEntries = AppsManifestLoader.ValidateEntries(manifestEntries, appsDirectory, true);
            Directory.CreateDirectory(shortcutsDirectory);
            Directory.CreateDirectory(desktopDirectory);

            string indexPath = Path.Combine(shortcutsDirectory, ManagedIndexFileName);
            IList<ResolvedAppsManifestEntry> placementOrderedEntries = OrderEntriesForPlacement(resolvedEntries);
            // Built with a case-insensitive set, so two shortcut names that differ only in case
            // count once. This set, not the old index, becomes the new index.
            HashSet<string> currentShortcutFiles = new HashSet<string>(resolvedEntries.Select(entry => entry.ManifestEntry.ShortcutName + ".lnk"), StringComparer.OrdinalIgnoreCase);

            // The old index is loaded only after the folder is cleared. If LoadIndex rejects it,
            // the exception stops the refresh before any desktop file is removed or placed.
            DeleteAllShortcutFiles(shortcutsDirectory, cancellationToken);
            foreach (string managedFileName in LoadIndex(indexPath).ShortcutFiles)
            {
                InstallationFileSystem.DeleteFile(Path.Combine(desktopDirectory, managedFileName), cancellationToken);
            }

            for (int index = 0; index < placementOrderedEntries.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ResolvedAppsManifestEntry entry = placementOrderedEntries[index];
                string shortcutFileName = entry.ManifestEntry.ShortcutName + ".lnk";
                string shortcutPath = Path.Combine(shortcutsDirectory, shortcutFileName);
                string desktopShortcutPath = Path.Combine(desktopDirectory, shortcutFileName);

                // This delete still matters after the folder was cleared, for entries that share a
                // file name. File.Copy runs without overwrite, so the later entry replaces the
                // earlier one instead of failing.
                InstallationFileSystem.DeleteFile(shortcutPath, cancellationToken);
                if (!string.IsNullOrEmpty(entry.ShortcutSourcePath))
                {
                    try
                    {
                        File.Copy(entry.ShortcutSourcePath, shortcutPath, false);
                    }
                    catch (Exception exception)
                    {
                        throw new IOException("The prebuilt shortcut could not be persisted: " + entry.ManifestEntry.ShortcutSourcePath, exception);
                    }
                }
                else
                {
                    CreateShortcut(shortcutPath, entry);
                }

                // Confirms the file exists after either branch, before it becomes the source of
                // the desktop copy.
                if (!File.Exists(shortcutPath))
                {
                    throw new IOException("The shortcut was not created: " + shortcutPath);
                }

                // Same no-overwrite rule as above: an existing desktop file of that name is
                // removed first so File.Copy does not throw.
                InstallationFileSystem.DeleteFile(desktopShortcutPath, cancellationToken);
                try
                {
                    File.Copy(shortcutPath, desktopShortcutPath, false);
                }
                catch (Exception exception)
                {
                    throw new IOException("The shortcut could not be copied to the Desktop: " + desktopShortcutPath, exception);
                }

                if (!File.Exists(shortcutPath) || !File.Exists(desktopShortcutPath))
                {
                    throw new IOException("Shortcut verification failed for " + shortcutFileName + ".");
                }

                // Each desktop shortcut gets its own create and update notice right after it is
                // verified.
                NotifyShellShortcutChanged(desktopShortcutPath);

                if (index < placementOrderedEntries.Count - 1)
                {
                    // WaitOne returns early when the token is cancelled, and the next check then
                    // throws instead of placing another entry.
                    cancellationToken.WaitHandle.WaitOne(DesktopPlacementDelayMs);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            NotifyShellAssociationsChanged();

            // Reached only after every entry is placed and verified; any earlier exception leaves
            // the index file on disk as it was.
            ManagedShortcutIndex updatedIndex = new ManagedShortcutIndex
            {
                ShortcutFiles = currentShortcutFiles.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList()
            };
            WriteIndexAtomically(indexPath, updatedIndex, cancellationToken);
        }

        /// <summary>
        /// Sorts by placement priority and breaks ties by original position. For example, entries
        /// Tool, Command Prompt and Other get int.MaxValue, 0 and int.MaxValue, so the order
        /// becomes Command Prompt, Tool, Other.
        /// </summary>
        internal static IList<ResolvedAppsManifestEntry> OrderEntriesForPlacement(IList<ResolvedAppsManifestEntry> entries)
        {
            return entries
                .Select((entry, index) => new
                {
                    Entry = entry,
                    OriginalIndex = index,
                    Priority = GetPlacementPriority(entry.ManifestEntry.ShortcutName)
                })
                .OrderBy(item => item.Priority)
                .ThenBy(item => item.OriginalIndex)
                .Select(item => item.Entry)
                .ToList();
        }

        internal static int GetPlacementPriority(string shortcutName)
        {
            // Keeps only letters and digits, upper-cased, so spacing, punctuation and case are
            // ignored: "command prompt" becomes COMMANDPROMPT and ranks 0. Null becomes empty and,
            // like any unlisted name, gets int.MaxValue, which places it after every listed name.
            string normalized = new string((shortcutName ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());

            switch (normalized)
            {
                case "COMMANDPROMPT":
                    return 0;
                case "PROCESSHACKER":
                    return 1;
                case "7ZIP":
                    return 2;
                case "CHROME":
                case "GOOGLECHROME":
                    return 3;
                case "DISCORD":
                    return 4;
                case "NOTEPAD":
                case "NOTEPADPLUSPLUS":
                    return 5;
                case "OBS":
                case "OBSSTUDIO":
                    return 6;
                default:
                    return int.MaxValue;
            }
        }

        private static void CreateShortcut(string shortcutPath, ResolvedAppsManifestEntry entry)
        {
            // The shell object is reached by ProgID through reflection calls rather than a
            // compiled interop reference. A null type means the ProgID is not registered.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                throw new InvalidOperationException("Windows Script Host is unavailable; shortcuts cannot be created.");
            }

            object shell = null;
            object shortcut = null;
            try
            {
                shell = Activator.CreateInstance(shellType);
                shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
                SetComProperty(shortcut, "TargetPath", entry.ExecutablePath);
                SetComProperty(shortcut, "WorkingDirectory", Path.GetDirectoryName(entry.ExecutablePath));
                SetComProperty(shortcut, "Arguments", entry.ManifestEntry.Arguments ?? string.Empty);
                SetComProperty(shortcut, "Description", "Launch " + entry.ManifestEntry.Name);
                // ",0" selects the first icon resource in the executable, and WindowStyle 1 opens
                // the target in a normal window.
                SetComProperty(shortcut, "IconLocation", entry.ExecutablePath + ",0");
                SetComProperty(shortcut, "WindowStyle", 1);
                shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            }
            catch (Exception exception)
            {
                // InvokeMember wraps COM errors in TargetInvocationException. UnwrapMessage puts
                // the inner message into the text, while the full exception stays attached as
                // InnerException.
                throw new InvalidOperationException("Failed to create shortcut '" + entry.ManifestEntry.ShortcutName + "': " + UnwrapMessage(exception), exception);
            }
            finally
            {
                // Releases in reverse order of creation and also runs when creation failed
                // partway, where either variable may still be null.
                TryReleaseComObject(shortcut);
                TryReleaseComObject(shell);
            }
        }

        private static void SetComProperty(object instance, string propertyName, object value)
        {
            instance.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, instance, new[] { value });
        }

        private static void DeleteAllShortcutFiles(string directory, CancellationToken cancellationToken)
        {
            // Only top-level .lnk files match, so the JSON index and its .new and .bak siblings in
            // the same folder are kept.
            foreach (string shortcutPath in Directory.GetFiles(directory, "*.lnk", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();
                InstallationFileSystem.DeleteFile(shortcutPath, cancellationToken);
            }
        }

        private static void NotifyShellShortcutChanged(string shortcutPath)
        {
            SHChangeNotifyPath(ShellChangeCreate | ShellChangeUpdateItem, ShellNotifyPathUnicode, shortcutPath, IntPtr.Zero);
        }

        private static void NotifyShellAssociationsChanged()
        {
            SHChangeNotifyAll(ShellChangeAssociationsChanged, ShellNotifyIdList, IntPtr.Zero, IntPtr.Zero);
        }

        private static ManagedShortcutIndex LoadIndex(string indexPath)
        {
            // A missing index means an empty list, so no desktop files are deleted.
            if (!File.Exists(indexPath))
            {
                return new ManagedShortcutIndex();
            }

            FileInfo indexInfo = new FileInfo(indexPath);
            // Length is checked before reading, so an oversized file is rejected without being
            // loaded.
            if (indexInfo.Length > MaximumIndexSize)
            {
                throw new InvalidDataException("The managed shortcut index is too large.");
            }

            string json;
            try
            {
                byte[] bytes = File.ReadAllBytes(indexPath);
                // throwOnInvalidBytes is true, so bytes that are not valid UTF-8 throw here and
                // are reported as an unreadable index.
                json = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("The managed shortcut index could not be read.", exception);
            }

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = MaximumIndexSize,
                    RecursionLimit = 8
                };
                ManagedShortcutIndex index = serializer.Deserialize<ManagedShortcutIndex>(json);
                // JSON null yields a null index, and an explicit null ShortcutFiles replaces the
                // constructor's empty list; both cases are rejected.
                if (index == null || index.ShortcutFiles == null)
                {
                    throw new InvalidDataException("The managed shortcut index is invalid.");
                }

                HashSet<string> fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string fileName in index.ShortcutFiles)
                {
                    AppsManifestLoader.ValidateManagedShortcutFileName(fileName);
                    if (!fileNames.Add(fileName))
                    {
                        throw new InvalidDataException("The managed shortcut index contains duplicate filenames.");
                    }
                }

                return index;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("The managed shortcut index contains invalid JSON.", exception);
            }
        }

        private static void WriteIndexAtomically(string indexPath, ManagedShortcutIndex index, CancellationToken cancellationToken)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer
            {
                MaxJsonLength = MaximumIndexSize,
                RecursionLimit = 8
            };
            byte[] data = new UTF8Encoding(false).GetBytes(serializer.Serialize(index));
            string temporaryPath = indexPath + ".new";
            string backupPath = indexPath + ".bak";

            // Leftover .new and .bak files from an interrupted earlier write are removed so that
            // neither WriteAllBytes nor File.Replace finds one in the way.
            InstallationFileSystem.DeleteFile(temporaryPath, cancellationToken);
            InstallationFileSystem.DeleteFile(backupPath, cancellationToken);

            try
            {
                File.WriteAllBytes(temporaryPath, data);
                // A cancel here happens before the swap, so the old index stays untouched and the
                // catch removes the .new file.
                cancellationToken.ThrowIfCancellationRequested();

                if (File.Exists(indexPath))
                {
                    // File.Replace swaps the new content in and moves the old index to .bak in one
                    // call, and the backup is then deleted. With no existing index, Replace cannot
                    // be used, so a plain Move is done instead.
                    File.Replace(temporaryPath, indexPath, backupPath, true);
                    InstallationFileSystem.DeleteFile(backupPath, cancellationToken);
                }
                else
                {
                    File.Move(temporaryPath, indexPath);
                }
            }
            catch
            {
                // The temporary file is removed on any failure, and the original exception is
                // rethrown.
                InstallationFileSystem.TryDeleteFile(temporaryPath);
                throw;
            }
        }

        private static string UnwrapMessage(Exception exception)
        {
            TargetInvocationException targetInvocation = exception as TargetInvocationException;
            if (targetInvocation != null && targetInvocation.InnerException != null)
            {
                return targetInvocation.InnerException.Message;
            }

            return exception.Message;
        }

        private static void TryReleaseComObject(object instance)
        {
            if (instance == null || !Marshal.IsComObject(instance))
            {
                return;
            }

            try
            {
                Marshal.FinalReleaseComObject(instance);
            }
            catch
            {
                // shell object cleanup is best effort
            }
        }
    }
}
