/*
 * Builds fixed request frames for three devices named in Manufacturer_SA (MC, BMS and DP) and
 * hands them to PenetrateAsync or PenetrateAckAsync, returning whatever bytes PenetrateAsync
 * yields. Every frame starts with 0x02, 0x01, 0xfa, then the PSP source, then the target device.
 * The Get and Cached methods also pass a four-byte desMAC that mirrors the request header with
 * source and target swapped. The ACK methods send the same frames as their Cached counterparts
 * through PenetrateAckAsync, with no desMAC and no returned data. The methods share no state of
 * their own beyond the logger.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        #region Get

        /// <summary>
        /// Sends the MC request whose fifth header byte is 0xD0; GetMCCachedAsync differs from this
        /// frame only in using 0xD1 there.
        /// </summary>
        public async Task<byte[]> GetMCAsync(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0x02);
            bytes.Add(0x01);
            bytes.Add(0xfa);
            bytes.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            bytes.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            bytes.Add(0xd0);
            bytes.Add(0x04);
            // This count of 8 matches the eight bytes that follow: the target device, three zeros
            // and four fixed bytes. SetParameterAsync writes data.Length at the same position.
            bytes.Add(0x08);
            // The target device appears twice, once in the header and again as the first byte of
            // the eight-byte payload.
            bytes.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x50);
            bytes.Add(0x53);
            bytes.Add(0x50);
            bytes.Add(0x44);

            // Holds the expected reply header: the target is now first and PSP second, the reverse
            // of the request, followed by the same 0xD0, 0x04 pair.
            byte[] desMAC = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.PSP_0x20), 0xD0, 0x04 };
            // The reply bytes come straight from PenetrateAsync unchanged, so any null or empty
            // result it produces reaches the caller as is.
            byte[] res = await PenetrateAsync(bytes.ToArray(), desMAC, progress, token);
            return res;
        }

        /// <summary>
        /// Same frame layout as GetMCAsync with BMS as the target in the header, in the payload and
        /// in desMAC.
        /// </summary>
        public async Task<byte[]> GetBMSAsync(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0x02);
            bytes.Add(0x01);
            bytes.Add(0xfa);
            bytes.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            bytes.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            bytes.Add(0xd0);
            bytes.Add(0x04);
            bytes.Add(0x08);
            bytes.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x50);
            bytes.Add(0x53);
            bytes.Add(0x50);
            bytes.Add(0x44);

            byte[] desMAC = new byte[] { Convert.ToByte(Manufacturer_SA.BMS_0xF4), Convert.ToByte(Manufacturer_SA.PSP_0x20), 0xD0, 0x04 };
            byte[] res = await PenetrateAsync(bytes.ToArray(), desMAC, progress, token);
            return res;
        }

        /// <summary>
        /// Sends the DP request with 0xD1, the byte the Cached methods use; no 0xD0 variant for DP
        /// is shown.
        /// </summary>
        public async Task<byte[]> GetDPAsync(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0x02);
            bytes.Add(0x01);
            bytes.Add(0xfa);
            bytes.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            bytes.Add(Convert.ToByte(Manufacturer_SA.DP_0x28));
            bytes.Add(0xd1);
            bytes.Add(0x04);
            bytes.Add(0x08);
            bytes.Add(Convert.ToByte(Manufacturer_SA.DP_0x28));
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x50);
            bytes.Add(0x53);
            bytes.Add(0x50);
            bytes.Add(0x44);

            // The 0xD1 here must match the 0xD1 written into the request header.
            byte[] desMAC = new byte[] { Convert.ToByte(Manufacturer_SA.DP_0x28), Convert.ToByte(Manufacturer_SA.PSP_0x20), 0xD1, 0x04 };
            byte[] res = await PenetrateAsync(bytes.ToArray(), desMAC, progress, token);
            return res;
        }

        /// <summary>
        /// The only byte that differs from GetMCAsync is 0xD1 instead of 0xD0, in both the request
        /// and desMAC.
        /// </summary>
        public async Task<byte[]> GetMCCachedAsync(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0x02);
            bytes.Add(0x01);
            bytes.Add(0xfa);
            bytes.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            bytes.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            bytes.Add(0xd1);
            bytes.Add(0x04);
            bytes.Add(0x08);
            bytes.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x50);
            bytes.Add(0x53);
            bytes.Add(0x50);
            bytes.Add(0x44);

            byte[] desMAC = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.PSP_0x20), 0xD1, 0x04 };
            byte[] res = await PenetrateAsync(bytes.ToArray(), desMAC, progress, token);
            return res;
        }

        /// <summary>
        /// Same as GetBMSAsync except for 0xD1 in place of 0xD0, in both the frame and desMAC.
        /// </summary>
        public async Task<byte[]> GetBMSCachedAsync(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0x02);
            bytes.Add(0x01);
            bytes.Add(0xfa);
            bytes.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            bytes.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            bytes.Add(0xd1);
            bytes.Add(0x04);
            bytes.Add(0x08);
            bytes.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x50);
            bytes.Add(0x53);
            bytes.Add(0x50);
            bytes.Add(0x44);

            byte[] desMAC = new byte[] { Convert.ToByte(Manufacturer_SA.BMS_0xF4), Convert.ToByte(Manufacturer_SA.PSP_0x20), 0xD1, 0x04 };
            byte[] res = await PenetrateAsync(bytes.ToArray(), desMAC, progress, token);
            return res;
        }

        #endregion Get

        #region Set

        /// <summary>
        /// Sends caller-supplied data to MC after an eight-byte header whose last byte is the data
        /// length. The expected reply header uses 0xE8, 0x18, unlike the request's 0x50, 0x18.
        /// </summary>
        public async Task<byte[]> SetParameterAsync(byte[] data, ProgressHandler progress, System.Threading.CancellationToken token)
        {
            // 20480 is 0x5000, so on a little-endian machine GetBytes gives 00 50 00 00 and index
            // 1 is 0x50. On a big-endian machine index 1 would be 0x00.
            byte[] lengthBytes = BitConverter.GetBytes(20480u);

            List<byte> bytes = new List<byte>();
            bytes.Add(0x02);
            bytes.Add(0x01);
            bytes.Add(0xfa);
            bytes.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            bytes.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            bytes.Add(lengthBytes[1]);
            bytes.Add(0x18);
            // The cast keeps only the low byte, so a 300-byte array would be announced as 44. A
            // null data array throws here before anything is sent.
            bytes.Add((byte)data.Length);    // length
            bytes.AddRange(data);

            byte[] desMAC = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.PSP_0x20), 0xE8, 0x18 };
            // Logs the enum name at Trace level before the send, so the entry appears even if
            // PenetrateAsync later fails.
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN20480.ToString());
            byte[] res = await PenetrateAsync(bytes.ToArray(), desMAC, progress, token);
            return res;
        }

        #endregion Set

        #region ACK

        #region Get

        /// <summary>
        /// Request bytes are identical to GetMCCachedAsync, but the frame goes through
        /// PenetrateAckAsync and nothing is returned to the caller.
        /// </summary>
        public async Task GetMCACKAsync(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0x02);
            bytes.Add(0x01);
            bytes.Add(0xfa);
            bytes.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            bytes.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            bytes.Add(0xd1);
            bytes.Add(0x04);
            bytes.Add(0x08);
            bytes.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x50);
            bytes.Add(0x53);
            bytes.Add(0x50);
            bytes.Add(0x44);

            // No desMAC is passed, so no reply header is given for this frame.
            await PenetrateAckAsync(bytes.ToArray(), progress, token);
        }

        /// <summary>
        /// Same frame as GetBMSCachedAsync, sent through PenetrateAckAsync without a reply header.
        /// </summary>
        public async Task GetBMSACKAsync(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0x02);
            bytes.Add(0x01);
            bytes.Add(0xfa);
            bytes.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            bytes.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            bytes.Add(0xd1);
            bytes.Add(0x04);
            bytes.Add(0x08);
            bytes.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x50);
            bytes.Add(0x53);
            bytes.Add(0x50);
            bytes.Add(0x44);

            await PenetrateAckAsync(bytes.ToArray(), progress, token);
        }

        /// <summary>
        /// Same frame as GetDPAsync, sent through PenetrateAckAsync with no reply returned.
        /// </summary>
        public async Task GetDPACKAsync(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0x02);
            bytes.Add(0x01);
            bytes.Add(0xfa);
            bytes.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            bytes.Add(Convert.ToByte(Manufacturer_SA.DP_0x28));
            bytes.Add(0xd1);
            bytes.Add(0x04);
            bytes.Add(0x08);
            bytes.Add(Convert.ToByte(Manufacturer_SA.DP_0x28));
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x50);
            bytes.Add(0x53);
            bytes.Add(0x50);
            bytes.Add(0x44);

            await PenetrateAckAsync(bytes.ToArray(), progress, token);
        }

        #endregion Get

        #region Set

        #endregion Set

        #endregion ACK
    }
}
