using System;

namespace OBVAVAN.Installer
{
    internal static class HttpRequestUtilities
    {
        /// <summary>
        /// Appends a random query parameter so caches treat each fetch as a new URL; any existing
        /// query is kept.
        /// </summary>
        public static Uri AddCacheBuster(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            var builder = new UriBuilder(uri);
            // UriBuilder.Query includes the leading '?', so it is stripped before joining to avoid
            // "??".
            var existingQuery = builder.Query.TrimStart('?');
            var cacheBuster = "_obvavanInstallerFetch=" + Guid.NewGuid().ToString("N");
            builder.Query = existingQuery.Length == 0
                ? cacheBuster
                : existingQuery + "&" + cacheBuster;
            return builder.Uri;
        }
    }
}
