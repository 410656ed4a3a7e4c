/*
 * Builds uncached HTTPS GET requests. AddCacheBuster appends a fresh random query parameter to a
 * URI. GetWithoutCacheAsync sends a GET to that URI with no-cache headers, checks the status and
 * the final scheme, and returns the still-open response, which the caller must dispose. If any
 * check fails after sending, the response is disposed before the exception propagates.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace OBVAVAN.Installer
{
    internal static class HttpRequestUtilities
    {
        public static Uri AddCacheBuster(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            var builder = new UriBuilder(uri);
            // UriBuilder.Query keeps its leading '?', so it is trimmed to avoid doubling it; "a=1"
            // becomes "a=1&_obvavanInstallerFetch=" plus 32 hex digits.
            var existingQuery = builder.Query.TrimStart('?');
            var cacheBuster = "_obvavanInstallerFetch=" + Guid.NewGuid().ToString("N");
            builder.Query = existingQuery.Length == 0
                ? cacheBuster
                : existingQuery + "&" + cacheBuster;
            return builder.Uri;
        }

        /// <summary>
        /// Sends an uncached GET for the address and returns the response once its headers have
        /// arrived with a success status at an address that is still HTTPS.
        /// </summary>
        public static async Task<HttpResponseMessage> GetWithoutCacheAsync(HttpClient httpClient, Uri uri, string description, CancellationToken cancellationToken)
        {
            // Disposing the request when this block exits does not affect the response that is
            // returned.
            using (var request = new HttpRequestMessage(HttpMethod.Get, AddCacheBuster(uri)))
            {
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                request.Headers.Pragma.ParseAdd("no-cache");

                // ResponseHeadersRead completes once the headers arrive and leaves the body for
                // the caller to stream.
                var response = await httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                try
                {
                    response.EnsureSuccessStatusCode();

                    // After automatic redirects, RequestMessage holds the last request sent, so
                    // this checks the address the response actually came from.
                    if (response.RequestMessage == null
                        || response.RequestMessage.RequestUri == null
                        || response.RequestMessage.RequestUri.Scheme != Uri.UriSchemeHttps)
                    {
                        throw new InvalidDataException("The " + description + " was redirected to an insecure URL.");
                    }

                    return response;
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
            }
        }
    }
}
