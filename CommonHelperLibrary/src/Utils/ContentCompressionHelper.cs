using System.IO;
using System.IO.Compression;
using System.Text;

namespace CommonHelperLibrary.Utils
{
    /// <summary>
    /// Unpacks downloaded gzip (".gz") content. Content that is not gzip throws InvalidDataException.
    /// </summary>
    public static class ContentCompressionHelper
    {
        /// <summary>
        /// The file is written only after the whole content is unpacked, so bad content leaves an
        /// existing file as it was.
        /// </summary>
        public static void DecompressContentToFile(byte[] content, string path)
        {
            using (var unpacked = new MemoryStream())
            {
                using (var gzip = new GZipStream(new MemoryStream(content), CompressionMode.Decompress))
                {
                    gzip.CopyTo(unpacked);
                }
                File.WriteAllBytes(path, unpacked.ToArray());
            }
        }

        public static string DecompressContentToString(byte[] content, Encoding encoding)
        {
            using (var gzip = new GZipStream(new MemoryStream(content), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, encoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
