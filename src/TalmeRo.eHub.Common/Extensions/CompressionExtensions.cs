/*
 * Decompresses gzip bytes into a new MemoryStream rewound to position 0, ready to read.
 */
using System.IO;
using System.IO.Compression;

namespace TalmeRo.eHub.Common.Extensions
{
    public static class CompressionExtensions
    {
        public static MemoryStream DecodeAndDecompress(this byte[] data)
        {
            var result = new MemoryStream();
            // Disposing the GZipStream also disposes the inner stream over data. Input that is not
            // gzip throws InvalidDataException.
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                gzip.CopyTo(result);
            }
            result.Position = 0;
            return result;
        }
    }
}
