/*
 * Wraps outgoing requests to an e-bike controller: the bootloader calls pair the bootloader
 * function code with a per-step type code and pass a payload to TransmitAndCheckAckAsync, while
 * the penetrate calls build a payload and a four-byte CAN identifier and forward them over CAN.
 * None of these methods keeps state or checks call order, so each call stands alone and whoever
 * calls them decides the sequence. Every method passes the caller's progress handler and
 * cancellation token straight through.
 */
using DBLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Timer = System.Timers.Timer;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        public async Task<byte[]> BootLoaderRestartMCU(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // Forwards the caller's bytes unchanged under type 0x21 and returns whatever the ack
            // helper returns.
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x21, 0, data, progress, token);
        }
        public async Task<byte[]> BootLoaderStartFileTransmit(ProgressHandler progress, CancellationToken token)
        {
            // The one-byte payload 0x01 is fixed here, so callers supply no data for this step.
            var dataReq = new byte[1] { 0x01 };
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x03, 0, dataReq, progress, token);
        }
        public async Task<byte[]> BootLoaderFileTransmitData(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // The caller's data goes out as is; this method does no chunking or size check.
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x30, 0, data, progress, token);
        }
        public async Task<byte[]> BootLoaderFileTransmitDataVerificate(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x31, 0, data, progress, token);
        }
        public async Task<byte[]> BootLoaderFileTransmitDataVerificateFinished(ProgressHandler progress, CancellationToken token)
        {
            // Same fixed 0x01 payload as the start step, sent under type 0x32.
            var dataReq = new byte[1] { 0x01 };
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BOOTLOADER_0x60, Manufacturer_EbikeFCC.Type_0x32, 0, dataReq, progress, token);
        }

        public async Task<List<byte[]>> PenetrateCANBroadcast(byte[] data, byte[] CANid, ProgressHandler progress, CancellationToken token)
        {
            // Unlike the other penetrate calls, the caller builds both the payload and the CAN
            // identifier, and the result is a list of frames rather than a single reply.
            return await TransmitAndCheckAckCAN1Async(Manufacturer_EbikeFC.PSP_PENETRATE_0x70, Manufacturer_EbikeFCC.Type_0x1D, data, CANid, progress, token);
        }
        public async Task<List<byte[]>> Penetrate1(ProgressHandler progress, CancellationToken token)
        {
            // BitConverter uses the host byte order, which is little-endian on typical Windows
            // machines, so index 0 is the lowest byte of the PGN value.
            var byVal1 = BitConverter.GetBytes((UInt32)Manufacturer_PF.PGN65295);
            var infoData = new List<byte>();
            infoData.Add(0x02);
            infoData.Add(0x01);
            infoData.Add(0xFA);
            infoData.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            infoData.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            infoData.Add(0xEA);
            infoData.Add(0x18);
            // This 0x03 sits in the slot where Penetrate puts data.Length and counts the three PGN
            // bytes that follow.
            infoData.Add(0x03);
            infoData.Add(byVal1[0]);
            infoData.Add(byVal1[1]);
            infoData.Add(byVal1[2]);
            var canID = new byte[4] { Convert.ToByte(Manufacturer_SA.BMS_0xF4), byVal1[0], byVal1[1], 0x18 };
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65295.ToString());
            var list = await Penetrate1Async(infoData.ToArray(), canID, progress, token);
            // Retries only while the result is null, so there are at most four calls in total, and
            // null is returned if every attempt fails.
            for (int index = 0; index < 3; ++index)
            {
                if (list == null)
                    list = await Penetrate1Async(infoData.ToArray(), canID, progress, token);
            }
            return list;
        }
        public async Task<byte[]> Penetrate(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            var byVal1 = BitConverter.GetBytes((UInt32)Manufacturer_PF.PGN4864);   // 19    0x13
            var infoData = new List<byte>();
            infoData.Add(0x02);
            infoData.Add(0x01);
            infoData.Add(0xFA);
            infoData.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            infoData.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            infoData.Add(byVal1[1]);
            infoData.Add(0x18);
            // The byte cast keeps only the low eight bits of the length, so the count is exact
            // only for payloads of up to 255 bytes; a null data argument throws here.
            infoData.Add(((byte)data.Length));
            infoData.AddRange(data);
            // The identifier puts the BMS address first and the PSP address second, with 0xE8 and
            // 0x18 after them.
            var canID = new byte[4] { Convert.ToByte(Manufacturer_SA.BMS_0xF4), Convert.ToByte(Manufacturer_SA.PSP_0x20), 0xE8, 0x18 };
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN4864.ToString());
            return await PenetrateAsync(infoData.ToArray(), canID, progress, token);
        }
        public async Task<byte[]> Penetrate2(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            var byVal1 = BitConverter.GetBytes((UInt32)5120);   // 20    0x14
            var infoData = new List<byte>();
            infoData.Add(0x02);
            infoData.Add(0x01);
            infoData.Add(0xFA);
            infoData.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            infoData.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            // 5120 is 0x1400, so the second byte is 0x14, one above the 0x13 used by Penetrate;
            // the rest of the frame matches Penetrate.
            infoData.Add(byVal1[1]);
            infoData.Add(0x18);
            infoData.Add(((byte)data.Length));
            infoData.AddRange(data);
            var canID = new byte[4] { Convert.ToByte(Manufacturer_SA.BMS_0xF4), Convert.ToByte(Manufacturer_SA.PSP_0x20), 0xE8, 0x18 };
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN5121.ToString());
            return await PenetrateAsync(infoData.ToArray(), canID, progress, token);
        }
    }
}
