/*
 * Creates and deletes files and directories with retries, for paths that may be briefly locked or
 * read-only. Each operation makes up to five tries and waits 200 ms between them on the
 * cancellation token's wait handle, so cancelling cuts the wait short. IOException and
 * UnauthorizedAccessException are swallowed on every try except the last, where they propagate.
 * Deletes clear read-only attributes first and count a missing target as success. The Try variants
 * ignore every exception.
 */
using System;
using System.IO;
using System.Threading;

namespace OBVAVAN.Installer
{
    internal static class InstallationFileSystem
    {
        /// <summary>
        /// Five tries mean at most four waits, so about 800 ms of delay before the last failure
        /// escapes.
        /// </summary>
        private const int RetryAttempts = 5;
        private const int RetryDelayMs = 200;

        public static void RecreateDirectory(string path, CancellationToken cancellationToken)
        {
            // A delete that still fails on its last try throws before anything is created.
            DeleteDirectory(path, cancellationToken);
            CreateDirectory(path, cancellationToken);
        }

        public static void CreateDirectory(string path, CancellationToken cancellationToken)
        {
            // The loop ends only by returning on success or by throwing, because the last try's
            // exceptions are not caught.
            for (var attempt = 0; attempt < RetryAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    Directory.CreateDirectory(path);
                    return;
                }
                catch (IOException) when (attempt < RetryAttempts - 1)
                {
                }
                catch (UnauthorizedAccessException) when (attempt < RetryAttempts - 1)
                {
                }
                // The wait returns early if the token is cancelled, and the next pass's check then
                // throws OperationCanceledException.
                cancellationToken.WaitHandle.WaitOne(RetryDelayMs);
            }
        }

        public static void DeleteDirectory(string path, CancellationToken cancellationToken)
        {
            for (var attempt = 0; attempt < RetryAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Checked on every pass, so a directory removed by something else during a wait
                // counts as deleted.
                if (!Directory.Exists(path))
                {
                    return;
                }

                try
                {
                    // Read-only entries inside the tree would make the recursive delete fail, so
                    // their flags are cleared first.
                    ClearReadOnlyAttributes(path);
                    Directory.Delete(path, true);
                    return;
                }
                catch (IOException) when (attempt < RetryAttempts - 1)
                {
                }
                catch (UnauthorizedAccessException) when (attempt < RetryAttempts - 1)
                {
                }
                cancellationToken.WaitHandle.WaitOne(RetryDelayMs);
            }
        }

        public static void DeleteFile(string path, CancellationToken cancellationToken)
        {
            for (var attempt = 0; attempt < RetryAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(path))
                {
                    return;
                }

                try
                {
                    ClearReadOnlyAttribute(path);
                    File.Delete(path);
                    return;
                }
                catch (IOException) when (attempt < RetryAttempts - 1)
                {
                }
                catch (UnauthorizedAccessException) when (attempt < RetryAttempts - 1)
                {
                }
                cancellationToken.WaitHandle.WaitOne(RetryDelayMs);
            }
        }

        /// <summary>
        /// Best-effort delete with no cancellation; the final retry failure and any other exception
        /// are ignored.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            try
            {
                DeleteFile(path, CancellationToken.None);
            }
            catch
            {
            }
        }

        public static void TryDeleteDirectory(string path)
        {
            try
            {
                DeleteDirectory(path, CancellationToken.None);
            }
            catch
            {
            }
        }

        private static void ClearReadOnlyAttribute(string path)
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
        }

        private static void ClearReadOnlyAttributes(string directory)
        {
            // Clears the flag on every file in the whole tree, then on every subdirectory, then on
            // the root; GetAttributes and SetAttributes also accept directory paths.
            foreach (var child in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                ClearReadOnlyAttribute(child);
            }

            foreach (var child in Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories))
            {
                var attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(child, attributes & ~FileAttributes.ReadOnly);
                }
            }

            var rootAttributes = File.GetAttributes(directory);
            if ((rootAttributes & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(directory, rootAttributes & ~FileAttributes.ReadOnly);
            }
        }
    }
}
