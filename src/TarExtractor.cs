/*
 * Extracts a tar archive into a folder by running the Windows tar.exe in a background task. The
 * archive is first listed with tar -t and every entry path is checked. Only if all entries pass is
 * tar -x run into the same folder. Both runs go through RunTar, which reads output asynchronously
 * and polls for exit so that cancellation can kill the process. RunTar turns a non-zero exit code
 * into InvalidDataException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OBVAVAN.Installer
{
    internal static class TarExtractor
    {
        private const int ExitPollIntervalMs = 200;

        public static Task ExtractAsync(string archivePath, string destinationDirectory, CancellationToken cancellationToken)
        {
            // Resolved before Task.Run, so a missing tar.exe throws FileNotFoundException from
            // this call itself rather than through the returned task.
            string tarPath = ResolveTarPath();
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Trailing separators are trimmed because the path is wrapped in quotes: a value
                // like D:\Out\ would end in a backslash that escapes the closing quote under
                // Windows argument parsing.
                string trimmedDestination = destinationDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(trimmedDestination);
                // The listing is checked in full before extraction starts, so a rejected entry
                // means tar -x never runs.
                ValidateArchiveEntries(tarPath, archivePath, trimmedDestination, cancellationToken);
                RunTar(CreateStartInfo(tarPath, "-x -f \"" + archivePath + "\" -C \"" + trimmedDestination + "\"", trimmedDestination), false, cancellationToken);
            }, cancellationToken);
        }

        private static void ValidateArchiveEntries(string tarPath, string archivePath, string workingDirectory, CancellationToken cancellationToken)
        {
            string listing = RunTar(CreateStartInfo(tarPath, "-t -f \"" + archivePath + "\"", workingDirectory), true, cancellationToken);
            // tar -t prints one entry per line; blank lines are dropped, and an archive with no
            // entries is rejected.
            string[] entries = listing.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (entries.Length == 0)
            {
                throw new InvalidDataException("The downloaded package contains no files.");
            }

            foreach (string entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string normalized = entry.Replace('\\', '/');
                // After backslashes become slashes, a name is rejected if it is rooted or contains
                // a colon (C:/x), or if any segment is exactly .. (pkg/../x).
                if (normalized.StartsWith("/", StringComparison.Ordinal) ||
                    normalized.StartsWith("//", StringComparison.Ordinal) ||
                    normalized.IndexOf(':') >= 0)
                {
                    throw new InvalidDataException("The downloaded package contains an unsafe absolute path.");
                }

                foreach (string segment in normalized.Split('/'))
                {
                    if (segment == "..")
                    {
                        throw new InvalidDataException("The downloaded package contains unsafe path traversal.");
                    }
                }
            }
        }

        private static ProcessStartInfo CreateStartInfo(string tarPath, string arguments, string workingDirectory)
        {
            return new ProcessStartInfo
            {
                FileName = tarPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory
            };
        }

        private static string RunTar(ProcessStartInfo startInfo, bool captureOutput, CancellationToken cancellationToken)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder errors = new StringBuilder();
            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                // Handlers run on other threads, so both builders are locked when written and
                // read. Standard output is kept only when the listing is wanted, while standard
                // error is always kept for the failure message.
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!captureOutput || e.Data == null)
                    {
                        return;
                    }

                    lock (output)
                    {
                        output.AppendLine(e.Data);
                    }
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        return;
                    }

                    lock (errors)
                    {
                        errors.AppendLine(e.Data);
                    }
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Waiting in 200 ms slices lets the loop notice cancellation; tar is then killed
                // and OperationCanceledException is thrown.
                while (!process.WaitForExit(ExitPollIntervalMs))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        TryKill(process);
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                // The parameterless WaitForExit also waits for the redirected streams to reach end
                // of file, so all handler output is in the builders before they are read.
                process.WaitForExit();

                if (process.ExitCode == 0)
                {
                    lock (output)
                    {
                        return output.ToString();
                    }
                }

                string message;
                lock (errors)
                {
                    message = errors.ToString().Trim();
                }
                // tar's trimmed error text is appended when there is any; otherwise the generic
                // message is used.
                throw new InvalidDataException(message.Length == 0 ? "The downloaded package could not be extracted." : "The downloaded package could not be extracted: " + message);
            }
        }

        private static string ResolveTarPath()
        {
            // A 32-bit process on 64-bit Windows sees System32 redirected to SysWOW64, so the
            // Sysnative alias is tried first to reach the 64-bit copy. Otherwise the process's
            // System folder is used.
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
            {
                string sysNativeTarPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative", "tar.exe");
                if (File.Exists(sysNativeTarPath))
                {
                    return sysNativeTarPath;
                }
            }

            string tarPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
            if (File.Exists(tarPath))
            {
                return tarPath;
            }

            throw new FileNotFoundException("Windows tar was not found. Windows 10 build 17063 or newer is required.", tarPath);
        }

        private static void TryKill(Process process)
        {
            try
            {
                // Kill can throw if the process has already exited, and the caller throws the
                // cancellation right after anyway.
                process.Kill();
            }
            catch
            {
                // best effort
            }
        }
    }
}
