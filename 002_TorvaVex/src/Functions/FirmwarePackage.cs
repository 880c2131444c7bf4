using System.IO;

namespace TorvaVex.Functions
{
    /// <summary>
    /// Checks of a firmware package file (.bin): a 16-byte header, version in bytes 0-1 and
    /// identify in bytes 2-3 (high byte first), then the image.
    /// </summary>
    public static class TheCommon
    {
        /// <summary>
        /// True when the file is a controller package: at least the header and an image byte, and
        /// the low four bits of byte 2 equal 2 (the check RunUpdateBAFANGControl* make).
        /// </summary>
        public static bool FirmwareCheck(string path, out short version, out short identify)
        {
            version = 0;
            identify = 0;
            byte[] file = File.ReadAllBytes(path);
            if (file.Length <= 0x10)
                return false;
            version = (short)(file[0] << 8 | file[1]);
            identify = (short)(file[2] << 8 | file[3]);
            return (file[2] & 0x0F) == 0x02;
        }
    }

    public class MyCommon
    {
        /// <summary>What a progress report of a bootload belongs to.</summary>
        public enum ModeType
        {
            UpdateControlUnit
        }
    }

    public static class NumberTextExtensions
    {
        /// <summary>The two bytes as hex, high byte first: 0x0102 gives "0102", or "01-02" with "-".</summary>
        public static string upInt_ToHexString(this short value, string separator = "")
        {
            return ((value >> 8) & 0xFF).ToString("X2") + separator + (value & 0xFF).ToString("X2");
        }
    }
}
