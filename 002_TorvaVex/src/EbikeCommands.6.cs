/*
 * Exposes bootloader commands as async methods that fix the function code to PSP_BOOTLOADER_0x60,
 * pick one Manufacturer_EbikeFCC type, and pass the payload, progress handler and cancellation
 * token to a shared transmit-and-acknowledge routine, returning its byte array. Three transmit
 * paths are used: the synchronous TransmitAndCheckAck1 run on the thread pool,
 * TransmitAndCheckAckAsync1 with no extra byte argument, and TransmitAndCheckAckAsync, which takes
 * an extra byte that is 0 in every method except CalFlashSystemWriteAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        /// <summary>
        /// Unlike the other methods, the caller chooses both FC and FCC. The synchronous
        /// TransmitAndCheckAck1 runs on a thread-pool thread so the caller is not blocked, and the
        /// token goes only to that call, not to Task.Run.
        /// </summary>
        public async Task<byte[]> GetComponentDataAsync1(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, byte[] data, ProgressHandler progress, CancellationToken cancelToken)
        {
            return await Task.Run(() => TransmitAndCheckAck1(FC, FCC, data, progress, cancelToken));
        }

        /// <summary>
        /// Uses the Async1 path, which takes no extra byte argument, with FCC Type_0x07.
        /// </summary>
        public async Task<byte[]> SendType07CommandAsync1(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync1(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x07, data, progress, token);
        }

        /// <summary>
        /// Same path as SendType07CommandAsync1 but with FCC Type_0x08, and the caller's data is
        /// sent as given.
        /// </summary>
        public async Task<byte[]> DeleteSegmentAsync1(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync1(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x08, data, progress, token);
        }
        public async Task<byte[]> ReadFlashMapAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x70, 0, data, progress, token);
        }
        /// <summary>
        /// Takes no caller data: the payload is always the single byte 0x01, sent with FCC
        /// Type_0x22.
        /// </summary>
        public async Task<byte[]> UserDataErase1ReadAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] blockType = new byte[1] { 0x01 };
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x22, 0, blockType, progress, token);
        }
        /// <summary>
        /// Same fixed one-byte payload as UserDataErase1ReadAsync but with FCC Type_0x32, the type
        /// SendUserFirmware1Async also sends with caller data.
        /// </summary>
        public async Task<byte[]> UserDataErase1ReadAsync1(ProgressHandler progress, CancellationToken token)
        {
            byte[] blockType = new byte[1] { 0x01 };
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x32, 0, blockType, progress, token);
        }
        /// <summary>
        /// The only method here whose extra byte comes from the caller: id is passed where the
        /// others pass 0.
        /// </summary>
        public async Task<byte[]> CalFlashSystemWriteAsync(byte id, byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x71, id, data, progress, token);
        }
        public async Task<byte[]> SendUserFirmwareAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x80, 0, data, progress, token);
        }
        public async Task<byte[]> SendEBIKEFirmwareAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x81, 0, data, progress, token);
        }
        /// <summary>
        /// Sends the fixed payload 0x01 with FCC Type_0x02, so no caller data is taken.
        /// </summary>
        public async Task<byte[]> DownloadSegmentUserToPSPAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] blockType = new byte[1] { 0x01 };
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x02, 0, blockType, progress, token);
        }
        public async Task<byte[]> WriteComponentDataAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x20, 0, data, progress, token);
        }
        /// <summary>
        /// Builds the same request as UserDataErase1ReadAsync: FCC Type_0x22 with payload 0x01.
        /// </summary>
        public async Task<byte[]> UserDataErase1ReadAsync2(ProgressHandler progress, CancellationToken token)
        {
            byte[] blockType = new byte[1] { 0x01 };
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x22, 0, blockType, progress, token);
        }
        public async Task<byte[]> SendUserFirmware1Async(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x32, 0, data, progress, token);
        }
    }
}
