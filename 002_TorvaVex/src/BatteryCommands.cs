using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex
{
    /// <summary>
    /// FC (high byte) and FCC (low byte) of each battery command. FC 0x10 is the battery (its
    /// GETBatteryAsync sibling uses 0x10 / 0x41), FC 0x0E the communication tool ("EN"). The FCC
    /// values stay clear of 0x20/0x21/0x30/0x31/0x70/0x71/0x80/0x81, so every command takes the
    /// short wait and a one-byte length.
    /// </summary>
    public enum BatteryCommand : ushort
    {
        GetVersion = 0x1001,
        GetHWType = 0x1002,
        GetFWType = 0x1003,
        GetFinishedCode = 0x1004,
        GetManufactureName = 0x1005,
        GetBMSStatus = 0x1006,
        GetTemp = 0x1008,
        GetBattV = 0x1009,
        GetCurrent = 0x100A,
        GetRelativeSOC = 0x100D,
        GetRemainSOC = 0x100F,
        GetFCC = 0x1010,
        GetCellVCMD1 = 0x1011,
        GetCellVCMD2 = 0x1012,
        GetLastChgInter = 0x1013,
        GetMaxChgInter = 0x1014,
        GetSOH = 0x1015,
        GetCMD16 = 0x1016,
        GetCycleCount = 0x1017,
        GetDC = 0x1018,
        GetFirstUsedTime = 0x1019,
        BREEZE_DEBUG_CMD1 = 0x101A,
        BREEZE_DEBUG_CMD2 = 0x101B,
        BREEZE_DEBUG_CMD3 = 0x101C,
        BREEZE_DEBUG_CMD4 = 0x101D,
        BREEZE_DEBUG_CMD5 = 0x101E,
        BREEZE_DEBUG_CMD6 = 0x101F,
        GetEEV_DCMP = 0x1050,
        SetEEV_DCMP = 0x1051,
        GetEEV_CEDV = 0x1052,
        SetEEV_CEDV = 0x1053,
        GetEEV_ACMP = 0x1054,
        SetEEV_ACMP = 0x1055,
        GetEEV_FUNTION_PARAS = 0x1056,
        SetEEV_FUNTION_PARAS = 0x1057,
        SetEEV_Log15 = 0x1059,
        SetEEV_OCV_CONFIG = 0x105B,
        SetPreChgPort = 0x105C,
        SendResetCmd = 0x105D,
        Clear_Bafang_Error = 0x105E,
        CHECK_IN_IAP = 0x1090,
        GET_PN = 0x1091,
        IAP_START = 0x1092,
        IAP_TX_DATA = 0x1093,
        IAP_ACTIVE = 0x1094,
        GetVersionEN = 0x0E01,
        CHECK_IN_IAP_EN = 0x0E90,
    }

    /// <summary>First reply byte of the IAP and write commands.</summary>
    public enum COMMAND_ACK : byte
    {
        COMMAND_OK = 0x00,
    }

    /// <summary>Cells in series; the description is the pack's nominal voltage.</summary>
    public enum CELLNR
    {
        [Description("24V")] Cell7 = 7,
        [Description("36V")] Cell10 = 10,
        [Description("48V")] Cell13 = 13,
        [Description("52V")] Cell14 = 14,
    }

    /// <summary>A BMS status flag masked out of its byte: 0 when clear, else the bit itself.</summary>
    public enum ProtectActive
    {
        Normal = 0x00,
        Active_0x01 = 0x01,
        Active_0x02 = 0x02,
        Active_0x04 = 0x04,
        Active_0x08 = 0x08,
        Active_0x10 = 0x10,
        Active_0x20 = 0x20,
        Active_0x40 = 0x40,
    }

    /// <summary>One stored record of a GetFirstUsedTimeAsync scan, saved as JSON.</summary>
    public class CMD19_10
    {
        public int NO { get; set; }
        public string DATA { get; set; }
    }

    /// <summary>
    /// The battery's commands, on the same port and frames as EbikeCommands. Each method returns
    /// the reply payload, or null when the battery does not answer.
    /// </summary>
    public class BatteryCommands : EbikeCommands
    {
        public BatteryCommands(SerialPort serialport) : base(serialport)
        {
        }

        /// <summary>
        /// The polling timer sets this to false before its reads. The replies of this class are
        /// always read by polling the port, so nothing else depends on it.
        /// </summary>
        public bool DataReceivedMode { get; set; }

        private Task<byte[]> Get(BatteryCommand command, ProgressHandler progress, CancellationToken token)
        {
            return TransmitAndGetDataAsync((Manufacturer_EbikeFC)((int)command >> 8), (Manufacturer_EbikeFCC)((int)command & 0xFF), progress, token);
        }

        private Task<byte[]> Send(BatteryCommand command, byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return TransmitAndCheckAckAsync((Manufacturer_EbikeFC)((int)command >> 8), (Manufacturer_EbikeFCC)((int)command & 0xFF), 0, data, progress, token);
        }

        #region Readings

        /// <summary>[ack, FW, HW].</summary>
        public Task<byte[]> GetVersionAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetVersion, progress, token);
        }

        /// <summary>ASCII hardware type, e.g. "BPTSA1...".</summary>
        public Task<byte[]> GetHWTypeAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetHWType, progress, token);
        }

        /// <summary>ASCII firmware type, e.g. "TLEAD1100".</summary>
        public Task<byte[]> GetFWTypeAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetFWType, progress, token);
        }

        /// <summary>ASCII serial number of the pack (16 characters).</summary>
        public Task<byte[]> GetFinishedCodeAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetFinishedCode, progress, token);
        }

        public Task<byte[]> GetManufactureNameAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetManufactureName, progress, token);
        }

        /// <summary>At least 7 bytes: byte 1 the alarm bits 0x01-0x40, byte 6 bit 0x04 a bad cell.</summary>
        public Task<byte[]> GetBMSStatusAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetBMSStatus, progress, token);
        }

        /// <summary>Int16 values in 0.1 K, low byte first (one, or three sensors).</summary>
        public Task<byte[]> GetTempAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetTemp, progress, token);
        }

        /// <summary>Pack voltage in mV, UInt16 low byte first.</summary>
        public Task<byte[]> GetBattVAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetBattV, progress, token);
        }

        /// <summary>Current in mA, Int16 low byte first.</summary>
        public Task<byte[]> GetCurrentAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetCurrent, progress, token);
        }

        /// <summary>Relative state of charge in %.</summary>
        public Task<byte[]> GetRelativeSOCAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetRelativeSOC, progress, token);
        }

        /// <summary>Remaining capacity in mAh.</summary>
        public Task<byte[]> GetRemainSOCAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetRemainSOC, progress, token);
        }

        /// <summary>Full charge capacity in mAh.</summary>
        public Task<byte[]> GetFCCAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetFCC, progress, token);
        }

        /// <summary>Cells 1-7 in mV, two bytes each, low byte first.</summary>
        public Task<byte[]> GetCellVCMD1Async(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetCellVCMD1, progress, token);
        }

        /// <summary>Cells from 8 on, as GetCellVCMD1Async.</summary>
        public Task<byte[]> GetCellVCMD2Async(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetCellVCMD2, progress, token);
        }

        public Task<byte[]> GetLastChgInterAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetLastChgInter, progress, token);
        }

        public Task<byte[]> GetMaxChgInterAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetMaxChgInter, progress, token);
        }

        /// <summary>State of health in %.</summary>
        public Task<byte[]> GetSOHAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetSOH, progress, token);
        }

        /// <summary>Self-test flags: bytes 6 and 7 one bit each, 11 and 13 two-bit fields, 15 the soft reset count.</summary>
        public Task<byte[]> GetCMD16Async(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetCMD16, progress, token);
        }

        public Task<byte[]> GetCycleCountAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetCycleCount, progress, token);
        }

        /// <summary>Design capacity in mAh.</summary>
        public Task<byte[]> GetDCAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetDC, progress, token);
        }

        /// <summary>
        /// data is [record type, record number]; the reply is [records stored, record number,
        /// record bytes...].
        /// </summary>
        public Task<byte[]> GetFirstUsedTimeAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.GetFirstUsedTime, data, progress, token);
        }

        public Task<byte[]> BREEZE_DEBUG_CMD1Async(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.BREEZE_DEBUG_CMD1, progress, token);
        }

        public Task<byte[]> BREEZE_DEBUG_CMD2Async(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.BREEZE_DEBUG_CMD2, progress, token);
        }

        public Task<byte[]> BREEZE_DEBUG_CMD3Async(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.BREEZE_DEBUG_CMD3, progress, token);
        }

        public Task<byte[]> BREEZE_DEBUG_CMD4Async(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.BREEZE_DEBUG_CMD4, progress, token);
        }

        public Task<byte[]> BREEZE_DEBUG_CMD5Async(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.BREEZE_DEBUG_CMD5, progress, token);
        }

        public Task<byte[]> BREEZE_DEBUG_CMD6Async(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.BREEZE_DEBUG_CMD6, progress, token);
        }

        #endregion

        #region SOC settings (EEV blocks)

        public Task<byte[]> GetEEV_DCMPAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetEEV_DCMP, progress, token);
        }

        public Task<byte[]> SetEEV_DCMPAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.SetEEV_DCMP, data, progress, token);
        }

        public Task<byte[]> GetEEV_CEDVAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetEEV_CEDV, progress, token);
        }

        public Task<byte[]> SetEEV_CEDVAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.SetEEV_CEDV, data, progress, token);
        }

        public Task<byte[]> GetEEV_ACMPAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetEEV_ACMP, progress, token);
        }

        public Task<byte[]> SetEEV_ACMPAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.SetEEV_ACMP, data, progress, token);
        }

        public Task<byte[]> GetEEV_FUNTION_PARASAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetEEV_FUNTION_PARAS, progress, token);
        }

        public Task<byte[]> SetEEV_FUNTION_PARASAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.SetEEV_FUNTION_PARAS, data, progress, token);
        }

        public Task<byte[]> SetEEV_Log15Async(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.SetEEV_Log15, data, progress, token);
        }

        /// <summary>The 77-byte OCV block, its CRC in the last two bytes.</summary>
        public Task<byte[]> SetEEV_OCV_CONFIGAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.SetEEV_OCV_CONFIG, data, progress, token);
        }

        /// <summary>
        /// Opens (true) or closes the pre-charge on the given port. The caller does not await it,
        /// so it completes before returning; the reply is [ack].
        /// </summary>
        public byte[] SetPreChgPort(byte port, bool open, ProgressHandler progress, CancellationToken token)
        {
            // Run from the pool so the inner await does not wait for the caller's (UI) thread.
            return Task.Run(() => Send(BatteryCommand.SetPreChgPort, new byte[] { port, (byte)(open ? 1 : 0) }, progress, token)).Result;
        }

        /// <summary>Restarts the BMS so the written settings take effect.</summary>
        public Task<byte[]> SendResetCmdAsync(int mode, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.SendResetCmd, new byte[] { (byte)mode }, progress, token);
        }

        /// <summary>
        /// Clears a Bafang error code (0xB1, 0xB4) in the battery. True when it acknowledges;
        /// errorInfo is "" then, else the reason.
        /// </summary>
        public bool Clear_Bafang_Error(byte code, out string errorInfo)
        {
            var reply = Task.Run(() => Send(BatteryCommand.Clear_Bafang_Error, new byte[] { code }, null, CancellationToken.None)).Result;
            if (reply == null)
            {
                errorInfo = "Clear " + code.ToString("X2") + ": no reply";
                return false;
            }
            errorInfo = "";
            return reply[0] == (byte)COMMAND_ACK.COMMAND_OK;
        }

        #endregion

        #region IAP (battery, and the tool in the EN variants)

        /// <summary>[ack, 1 = in the bootloader / 0 = not].</summary>
        public Task<byte[]> CHECK_IN_IAPAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.CHECK_IN_IAP, progress, token);
        }

        public Task<byte[]> CHECK_IN_IAP_ENAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.CHECK_IN_IAP_EN, progress, token);
        }

        /// <summary>[ack, FW, HW] of the communication tool.</summary>
        public Task<byte[]> GetVersionENAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GetVersionEN, progress, token);
        }

        /// <summary>[ack, part number...].</summary>
        public Task<byte[]> GET_PNAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.GET_PN, progress, token);
        }

        /// <summary>data is [pages lo, pages hi, page size, 0]; the part enters the bootloader.</summary>
        public Task<byte[]> IAP_STARTAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.IAP_START, data, progress, token);
        }

        /// <summary>data is [page lo, page hi] and the page's bytes.</summary>
        public Task<byte[]> IAP_TX_DATAAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return Send(BatteryCommand.IAP_TX_DATA, data, progress, token);
        }

        /// <summary>Starts the received image; [ack].</summary>
        public Task<byte[]> IAP_ACTIVEAsync(ProgressHandler progress, CancellationToken token)
        {
            return Get(BatteryCommand.IAP_ACTIVE, progress, token);
        }

        #endregion
    }
}
