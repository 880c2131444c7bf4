/*
 * Packs byte arrays as GZip streams in memory and unpacks them again, so bytes packed by
 * GetZipedBytes come back unchanged from GetBytesFromZipedBytes.
 */
using System.IO;
using System.IO.Compression;

namespace TorvaVex
{
    /// <summary>
    /// Packs byte arrays for the database columns that hold files (VEHICLES_REPORT.REPORTDATA,
    /// PROGFILES.BINTEXT) and unpacks them again.
    /// </summary>
    public static class ZipUnzip
    {
        public static byte[] GetZipedBytes(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }
                // Read only after the GZipStream is disposed, which writes its last block and
                // footer; ToArray still works on the MemoryStream it closed.
                return output.ToArray();
            }
        }

        public static byte[] GetBytesFromZipedBytes(byte[] zipedData)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(zipedData), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                zip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
