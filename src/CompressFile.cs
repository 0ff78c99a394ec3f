/*
 * Compresses a byte array into the GZip format and decompresses it back, each time through
 * in-memory streams. The data is never written to disk.
 */
using System.IO.Compression;
using System.IO;

namespace SelmeVex
{
    class CompressFile
    {
        static public byte[] Compress(byte[] input)
        {
            byte[] result=null;

            using (var ms = new MemoryStream())
            using (var gzs = new GZipStream(ms, CompressionMode.Compress))
            {
                gzs.Write(input, 0, input.Length);
                // Close flushes the GZip footer into ms before ToArray reads it. ToArray still
                // works after the MemoryStream is closed.
                gzs.Close();
                result = ms.ToArray();
            }

            return result;
        }

        static internal byte[] DeCompress(byte[] input)
        {
            byte[] result = null;

            using (var input_ms = new MemoryStream(input))
            using (var gzs = new GZipStream(input_ms, CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                gzs.CopyTo(ms);
                result = ms.ToArray();
            }

            return result;
        }
    }
}
