/*
 * Runs LauncherConfigurationLoader against a stub handler that returns canned responses. The tests
 * check the uncached request, the install-directory rule, and the rejection of a redirect to HTTP,
 * oversized bodies, malformed JSON and non-UTF-8 bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OBVAVAN.Installer.Tests
{
    public class LauncherConfigurationLoaderTests
    {
        /// <summary>
        /// Internal so that MainFormTests can serve the same settings.
        /// </summary>
        internal const string ValidConfiguration = @"{
            ""downloadUrl"": ""https://host.test/obvavan.zip"",
            ""installDirectory"": ""I:\\OBVAVAN"",
            ""appsDownloadUrl"": ""https://host.test/apps.zip"",
            ""appsManifestUrl"": ""https://host.test/apps.json""
        }";

        [Fact]
        public async Task LoadsTheSettingsUncachedAndAppliesTheInstallDirectoryRule()
        {
            var handler = new StubHttpHandler(request => Respond(Encoding.UTF8.GetBytes(ValidConfiguration)));
            var loader = new LauncherConfigurationLoader(new HttpClient(handler));

            // The settings parse; under Mono no path equals I:\OBVAVAN, so the last rule stops them.
            var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => loader.LoadAsync(CancellationToken.None));

            // The loader reaches this rule only after the download and parsing have both
            // succeeded.
            Assert.Equal("The install directory must be I:\\OBVAVAN.", exception.Message);
            var sent = handler.Requests.Single();
            // Exactly one request must be sent, carrying the fetch query parameter and a no-cache
            // header.
            Assert.Contains("_obvavanInstallerFetch=", sent.RequestUri.Query);
            Assert.True(sent.Headers.CacheControl.NoCache);
        }

        [Theory]
        [InlineData("redirected")]
        [InlineData("declared too large")]
        [InlineData("read too large")]
        [InlineData("invalid JSON")]
        public async Task RejectsUnsafeOrMalformedSettings(string fault)
        {
            Func<HttpRequestMessage, HttpResponseMessage> respond;
            switch (fault)
            {
                case "redirected":
                    respond = StubHttpHandler.RedirectedToHttp;
                    break;
                case "declared too large":
                    // Declares 65537 bytes, one over 64 KiB, while the real body is small, so the
                    // declared length alone has to trigger the rejection.
                    respond = request => Respond(Encoding.UTF8.GetBytes(ValidConfiguration), 64 * 1024 + 1);
                    break;
                case "read too large":
                    // 65537 zero bytes passed with null as the declared length, so the excess must
                    // be caught from the bytes read.
                    respond = request => Respond(new byte[64 * 1024 + 1], null);
                    break;
                default:
                    respond = request => Respond(Encoding.UTF8.GetBytes("not JSON"));
                    break;
            }

            var loader = new LauncherConfigurationLoader(new HttpClient(new StubHttpHandler(respond)));

            await Assert.ThrowsAsync<InvalidDataException>(() => loader.LoadAsync(CancellationToken.None));
        }

        [Fact]
        public async Task RejectsSettingsThatAreNotUtf8()
        {
            var loader = new LauncherConfigurationLoader(new HttpClient(new StubHttpHandler(
                request => Respond(new byte[] { 0x7B, 0xFF, 0x7D }))));

            // Unlike the other faults, the decoder's own exception is expected rather than
            // InvalidDataException.
            await Assert.ThrowsAsync<DecoderFallbackException>(() => loader.LoadAsync(CancellationToken.None));
        }

        private static HttpResponseMessage Respond(byte[] body)
        {
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        }

        private static HttpResponseMessage Respond(byte[] body, long? declaredLength)
        {
            var response = Respond(body);
            response.Content.Headers.ContentLength = declaredLength;
            return response;
        }
    }
}
