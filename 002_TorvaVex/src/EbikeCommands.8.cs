/*
 * Builds e-bike CAN commands and hands them to send helpers defined elsewhere in the partial
 * class, returning whatever byte array those helpers produce. The first two methods pass a
 * caller-supplied payload and CAN identifier to TransmitAndCheckAckCANAsync. One takes its
 * function codes from the caller and the other fixes them to PSP_PENETRATE_0x70 and Type_0x1D.
 * Each RequestPGN method builds an 11-byte request that differs only in the requested PGN, derives
 * a 4-byte CAN identifier from that PGN, logs the PGN name and passes both to PenetrateAsync.
 * Progress handlers and cancellation tokens are forwarded unchanged to the helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        /// <summary>
        /// Runs the transmit on a thread-pool thread and blocks that thread on .Result, so the
        /// awaiting caller is not blocked; a failure in the helper reaches the caller wrapped in an
        /// AggregateException rather than as the original exception.
        /// </summary>
        public async Task<byte[]> CalibrateTotalDistance_0x70Async(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, byte[] data, byte[] CANid, ProgressHandler progress, CancellationToken cancelToken)
        {
            byte[] result = await Task.Run(() =>
            {
                return TransmitAndCheckAckCANAsync(FC, FCC, data, CANid, progress, cancelToken).Result;
            });
            return result;
        }

        /// <summary>
        /// Uses the same send-and-ack path as CalibrateTotalDistance_0x70Async but awaits it
        /// directly, with the function codes fixed so only payload and identifier vary.
        /// </summary>
        public async Task<byte[]> SetIntegratedParameter_70Async(byte[] data, byte[] CANid, ProgressHandler progress, CancellationToken token)
        {
            byte[] result = await TransmitAndCheckAckCANAsync(Manufacturer_EbikeFC.PSP_PENETRATE_0x70, Manufacturer_EbikeFCC.Type_0x1D, data, CANid, progress, token);
            return result;
        }

        /// <summary>
        /// Requests PGN 65281 (0xFF01). Every RequestPGN method uses this layout: three fixed lead
        /// bytes, the MC and BMS source addresses, 0xEA, 0x18 and 0x03, then three PGN bytes.
        /// </summary>
        public async Task<byte[]> RequestPGN_0xFF01Async(ProgressHandler progress, CancellationToken token)
        {
            // BitConverter follows host byte order; on a little-endian host 65281 yields 01 FF 00
            // 00, and only the first three bytes are used, so the PGN is sent least significant
            // byte first.
            byte[] PGN65281 = BitConverter.GetBytes(65281u);
            List<Byte> source = new List<byte>()
            {
                    (byte)0x02, (byte)0x01, (byte)0xFA,
                    Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.BMS_0xF4), (byte)0xEA, (byte)0x18,(byte)0x03,
                    PGN65281[0], PGN65281[1], PGN65281[2]
            };

            // Identifier bytes are the BMS address, the two low PGN bytes, then a fixed last byte;
            // for 65281 on a little-endian host this gives {BMS, 0x01, 0xFF, 0x18}.
            byte[] CANid = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), PGN65281[0], PGN65281[1], 0x18 };

            // Only the PGN name is logged here, not the frame bytes.
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65281.ToString());

            // The bytes returned by PenetrateAsync are passed straight back to the caller.
            return await PenetrateAsync(source.ToArray(), CANid, progress, token);
        }

        /// <summary>
        /// Same frame as RequestPGN_0xFF01Async for PGN 65317 (0xFF25), which gives PGN bytes 25 FF
        /// 00 on a little-endian host.
        /// </summary>
        public async Task<byte[]> RequestPGN_0xFF25Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] PGN65317 = BitConverter.GetBytes(65317u);
            List<Byte> source = new List<byte>()
            {
                    (byte)0x02, (byte)0x01, (byte)0xFA,
                    Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.BMS_0xF4), (byte)0xEA, (byte)0x18,(byte)0x03,
                    PGN65317[0], PGN65317[1], PGN65317[2]
            };
            byte[] CANid = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), PGN65317[0], PGN65317[1], 0x18 };

            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65317.ToString());
            return await PenetrateAsync(source.ToArray(), CANid, progress, token);
        }

        /// <summary>
        /// Same frame layout for PGN 65282 (0xFF02).
        /// </summary>
        public async Task<byte[]> RequestPGN_0xFF02Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] PGN65282 = BitConverter.GetBytes(65282u);
            List<Byte> source = new List<byte>()
            {
                    (byte)0x02, (byte)0x01, (byte)0xFA,
                    Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.BMS_0xF4), (byte)0xEA, (byte)0x18,(byte)0x03,
                    PGN65282[0], PGN65282[1], PGN65282[2]
            };
            // The last identifier byte is 0x0C here instead of the 0x18 used by most RequestPGN
            // methods; RequestPGN_0xFF0AAsync does the same.
            byte[] CANid = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), PGN65282[0], PGN65282[1], 0x0C };

            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65282.ToString());
            return await PenetrateAsync(source.ToArray(), CANid, progress, token);
        }

        /// <summary>
        /// Same frame layout for PGN 65283 (0xFF03), with an identifier ending in 0x18.
        /// </summary>
        public async Task<byte[]> RequestPGN_0xFF03Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] PGN65283 = BitConverter.GetBytes(65283u);
            List<Byte> source = new List<byte>()
            {
                    (byte)0x02, (byte)0x01, (byte)0xFA,
                    Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.BMS_0xF4), (byte)0xEA, (byte)0x18,(byte)0x03,
                    PGN65283[0], PGN65283[1], PGN65283[2]
            };
            byte[] CANid = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), PGN65283[0], PGN65283[1], 0x18 };

            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65283.ToString());
            return await PenetrateAsync(source.ToArray(), CANid, progress, token);
        }

        /// <summary>
        /// Same frame layout for PGN 65284 (0xFF04).
        /// </summary>
        public async Task<byte[]> RequestPGN_0xFF04Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] PGN65284 = BitConverter.GetBytes(65284u);
            List<Byte> source = new List<byte>()
            {
                    (byte)0x02, (byte)0x01, (byte)0xFA,
                    Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.BMS_0xF4), (byte)0xEA, (byte)0x18,(byte)0x03,
                    PGN65284[0], PGN65284[1], PGN65284[2]
            };
            byte[] CANid = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), PGN65284[0], PGN65284[1], 0x18 };

            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65284.ToString());
            return await PenetrateAsync(source.ToArray(), CANid, progress, token);
        }

        /// <summary>
        /// Same frame layout for PGN 65285 (0xFF05).
        /// </summary>
        public async Task<byte[]> RequestPGN_0xFF05Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] PGN65285 = BitConverter.GetBytes(65285u);
            List<Byte> source = new List<byte>()
            {
                    (byte)0x02, (byte)0x01, (byte)0xFA,
                    Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.BMS_0xF4), (byte)0xEA, (byte)0x18,(byte)0x03,
                    PGN65285[0], PGN65285[1], PGN65285[2]
            };
            byte[] CANid = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), PGN65285[0], PGN65285[1], 0x18 };

            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65285.ToString());
            return await PenetrateAsync(source.ToArray(), CANid, progress, token);
        }

        /// <summary>
        /// Same frame layout for PGN 65286 (0xFF06).
        /// </summary>
        public async Task<byte[]> RequestPGN_0xFF06Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] PGN65286 = BitConverter.GetBytes(65286u);
            List<Byte> source = new List<byte>()
            {
                    (byte)0x02, (byte)0x01, (byte)0xFA,
                    Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.BMS_0xF4), (byte)0xEA, (byte)0x18,(byte)0x03,
                    PGN65286[0], PGN65286[1], PGN65286[2]
            };
            byte[] CANid = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), PGN65286[0], PGN65286[1], 0x18 };

            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65286.ToString());
            return await PenetrateAsync(source.ToArray(), CANid, progress, token);
        }

        /// <summary>
        /// 65290 is 0xFF0A, so the low PGN byte is 0x0A, which matches the method name.
        /// </summary>
        public async Task<byte[]> RequestPGN_0xFF0AAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] PGN65290 = BitConverter.GetBytes(65290u);
            List<Byte> source = new List<byte>()
            {
                    (byte)0x02, (byte)0x01, (byte)0xFA,
                    Convert.ToByte(Manufacturer_SA.MC_0xEF), Convert.ToByte(Manufacturer_SA.BMS_0xF4), (byte)0xEA, (byte)0x18,(byte)0x03,
                    PGN65290[0], PGN65290[1], PGN65290[2]
            };

            // Ends in 0x0C like RequestPGN_0xFF02Async, not 0x18.
            byte[] CANid = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), PGN65290[0], PGN65290[1], 0x0C };

            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65290.ToString());
            return await PenetrateAsync(source.ToArray(), CANid, progress, token);
        }
    }
}
