using System;
using System.IO;

// ReSharper disable once CheckNamespace
namespace Welletec.Pilot.XpsRender.Tools
{
    public static class IoUtils
    {
        /// <summary>
        /// A new absolute Uri for each call, to key a package in PackageStore.
        /// </summary>
        public static Uri GetRandomPackageUri()
        {
            return new Uri("memorystream://" + Guid.NewGuid() + ".xps");
        }

        /// <summary>
        /// Copies the whole stream into a new growable MemoryStream, returned at position 0.
        /// </summary>
        public static MemoryStream CreateMemoryStream(this Stream stream)
        {
            var memoryStream = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(memoryStream);
            memoryStream.Position = 0;

            return memoryStream;
        }
    }
}
