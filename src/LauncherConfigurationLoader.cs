/*
 * Downloads the installer configuration JSON over HTTPS and turns it into validated
 * LauncherOptions. LoadAsync fetches through HttpRequestUtilities.GetWithoutCacheAsync and rejects
 * a declared length over the limit. It then reads the body while enforcing the same limit on the
 * bytes actually received, decodes them as UTF-8 that throws on invalid bytes, deserializes the
 * result and calls Validate. Size, emptiness and parse failures all surface as
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace OBVAVAN.Installer
{
    internal sealed class LauncherConfigurationLoader
    {
        /// <summary>
        /// OBVAVAN_CONFIGURATION_URL, when set, points the installer at another host.
        /// </summary>
        public static readonly Uri ConfigurationUri = new Uri(
            Environment.GetEnvironmentVariable("OBVAVAN_CONFIGURATION_URL") ?? "https://files.example/installer.json");
        /// <summary>
        /// 65,536 bytes; this caps the declared length and the bytes read, and it is also the
        /// serializer's MaxJsonLength.
        /// </summary>
        private const int MaximumConfigurationSize = 64 * 1024;

        private readonly HttpClient _httpClient;

        public LauncherConfigurationLoader(HttpClient httpClient)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }

            _httpClient = httpClient;
        }

        public async Task<LauncherOptions> LoadAsync(CancellationToken cancellationToken)
        {
            using (var response = await HttpRequestUtilities
                .GetWithoutCacheAsync(_httpClient, ConfigurationUri, "installer configuration", cancellationToken)
                .ConfigureAwait(false))
            {
                // A response without Content-Length skips this check, but ReadLimitedAsync still
                // enforces the cap while reading.
                if (response.Content.Headers.ContentLength.HasValue
                    && response.Content.Headers.ContentLength.Value > MaximumConfigurationSize)
                {
                    throw new InvalidDataException("The installer configuration is too large.");
                }

                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    var json = await ReadLimitedAsync(stream, cancellationToken).ConfigureAwait(false);
                    var options = Deserialize(json);
                    options.Validate();
                    return options;
                }
            }
        }

        private static LauncherOptions Deserialize(string json)
        {
            try
            {
                // RecursionLimit 16 limits how deeply nested the JSON may be.
                var serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = MaximumConfigurationSize,
                    RecursionLimit = 16
                };
                var options = serializer.Deserialize<LauncherOptions>(json);
                // A body of JSON null deserializes to null and is rejected here.
                if (options == null)
                {
                    throw new InvalidDataException("The installer configuration is empty.");
                }

                return options;
            }
            catch (Exception exception) when (!(exception is InvalidDataException))
            {
                // Parse and conversion errors are wrapped with the original as the inner
                // exception, while the filter lets the empty-configuration InvalidDataException
                // pass through unwrapped.
                throw new InvalidDataException("The installer configuration contains invalid JSON.", exception);
            }
        }

        private static async Task<string> ReadLimitedAsync(Stream stream, CancellationToken cancellationToken)
        {
            using (var buffer = new MemoryStream())
            {
                var temporaryBuffer = new byte[8192];
                while (true)
                {
                    var bytesRead = await stream
                        .ReadAsync(temporaryBuffer, 0, temporaryBuffer.Length, cancellationToken)
                        .ConfigureAwait(false);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    // Checked before writing, so the buffer never grows past the cap; for example
                    // 61,440 bytes already buffered plus an 8,192-byte read gives 69,632, which
                    // throws.
                    if (buffer.Length + bytesRead > MaximumConfigurationSize)
                    {
                        throw new InvalidDataException("The installer configuration is too large.");
                    }

                    await buffer.WriteAsync(temporaryBuffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                }

                // The second argument makes malformed UTF-8 throw instead of being replaced with
                // substitute characters.
                return new UTF8Encoding(false, true).GetString(buffer.ToArray());
            }
        }
    }
}
