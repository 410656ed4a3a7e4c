using System.IO;

namespace OBVAVAN.Installer.Properties
{
    /// <summary>
    /// The Play faces embedded in the assembly (Resources\*.ttf); each read returns a new copy of
    /// the file's bytes, or null when the resource is missing.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] Play_Regular => Read("Play-Regular.ttf");

        internal static byte[] Play_Bold => Read("Play-Bold.ttf");

        private static byte[] Read(string resourceName)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }
    }
}
