using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The window tests and the installer both use process-wide state (the UI thread, the current
// directory's tar.exe), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBVAVAN.Installer.Tests
{
    /// <summary>
    /// Answers each request from a function, in place of the download host, and keeps the requests.
    /// </summary>
    internal sealed class StubHttpHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;

        public StubHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> respond)
        {
            _respond = respond;
        }

        public List<HttpRequestMessage> Requests { get; } = new List<HttpRequestMessage>();

        public static StubHttpHandler Serving(IDictionary<string, byte[]> files)
        {
            return new StubHttpHandler(request => Serve(files, request));
        }

        public static HttpResponseMessage Serve(IDictionary<string, byte[]> files, HttpRequestMessage request)
        {
            return files.TryGetValue(request.RequestUri.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// A response whose final address is plain HTTP, as after a redirect.
        /// </summary>
        public static HttpResponseMessage RedirectedToHttp(HttpRequestMessage request)
        {
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(Encoding.UTF8.GetBytes("{}")),
                RequestMessage = new HttpRequestMessage(HttpMethod.Get, new UriBuilder(request.RequestUri) { Scheme = "http", Port = 80 }.Uri)
            };
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            var response = _respond(request);
            response.RequestMessage = response.RequestMessage ?? request;
            return Task.FromResult(response);
        }
    }

    internal sealed class TemporaryDirectory : IDisposable
    {
        public TemporaryDirectory()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obvavan-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string Write(string relativePath, string content)
        {
            var fullPath = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, content);
            return fullPath;
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }

    /// <summary>
    /// One STA thread for every window of the test run, where each window runs its own message
    /// loop as Program.Main runs it; Mono's WinForms serves windows on one thread per process.
    /// </summary>
    internal static class UiThread
    {
        private static readonly BlockingCollection<Action> Work = Start();

        public static void Run(Action action)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }

                    done.Set();
                });
                done.Wait();
            }

            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        private static BlockingCollection<Action> Start()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }
    }

    internal static class Zip
    {
        /// <summary>
        /// A zip whose entries hold their own names as content.
        /// </summary>
        public static byte[] Of(params string[] entryNames)
        {
            using (var buffer = new MemoryStream())
            {
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (var entryName in entryNames)
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
                        {
                            writer.Write(entryName);
                        }
                    }
                }

                return buffer.ToArray();
            }
        }
    }
}
