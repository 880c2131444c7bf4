using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvaVex
{
    // Codes and ids the EbikeCommands frames carry. A request is
    //   3A 53 50 FC FCC LEN DATA CRClo CRChi
    // and its reply 3A 50 53 FC FCC LEN DATA CRClo CRChi (LEN one byte). LEN of a request is one
    // byte up to 255 data bytes, two (low first) up to 65535, four beyond; FCC 0x21 and 0x31 (and
    // 0x71, 0x81 in TransmitAndCheckAck) always take two. The CRC is Util.CRCSUM over every
    // byte after 3A up to the CRC (length field and DATA included), low byte first on the wire.

    /// <summary>FC, frame byte 3.</summary>
    public enum Manufacturer_EbikeFC
    {
        Type_0x5 = 0x05,
        Type_0x6 = 0x06,
        Type_0x10 = 0x10,
        Type_0x18 = 0x18,
        Type_0x20 = 0x20,
        Type_0x40 = 0x40,
        Type_0x80 = 0x80,
        Type_0xAA = 0xAA,
        Type_0xFE = 0xFE,
        PSP_DEBUGGING_0x40 = 0x40,
        PSP_MANAGE_COMPONENT_0x50 = 0x50,
        PSP_BATTERYBIND_0x51 = 0x51,
        PSP_BATTERYUNBIND_0x52 = 0x52,
        PSP_BATTERYSUNBIND_0x53 = 0x53,
        PSP_BATTERYBINDSTATUS_0x54 = 0x54,
        PSP_BOOTLOADER_0x60 = 0x60,
        // Bootloader over BT, one FC per family: Ananda controller, Ananda display, Bafang
        // controller, Bafang display.
        PSP_CONTROLBT_0x61 = 0x61,
        PSP_DISPLAYBT_0x62 = 0x62,
        PSP_BAFANGCONTROLBT_0x63 = 0x63,
        PSP_BAFANGDISPLAYBT_0x64 = 0x64,
        PSP_PENETRATE_0x70 = 0x70,
    }

    /// <summary>FCC, frame byte 4.</summary>
    public enum Manufacturer_EbikeFCC
    {
        Type_0x01 = 0x01,
        Type_0x02 = 0x02,
        Type_0x03 = 0x03,
        Type_0x07 = 0x07,
        Type_0x08 = 0x08,
        Type_0x0B = 0x0B,
        Type_0x0F = 0x0F,
        Type_0x1D = 0x1D,
        Type_0x20 = 0x20,
        Type_0x21 = 0x21,
        Type_0x22 = 0x22,
        Type_0x30 = 0x30,
        Type_0x31 = 0x31,
        Type_0x32 = 0x32,
        Type_0x33 = 0x33,
        Type_0x34 = 0x34,
        Type_0x41 = 0x41,
        Type_0x51 = 0x51,
        Type_0x70 = 0x70,
        Type_0x71 = 0x71,
        Type_0x80 = 0x80,
        Type_0x81 = 0x81,
        Type_0x90 = 0x90,
        AA_Write_FrameNumber = 0xA0,
        Type_0xC1 = 0xC1,
        Type_0xF0 = 0xF0,
        Type_0xF1 = 0xF1,
    }

    /// <summary>Bus addresses of the parts (5 bits of a 29-bit CAN id).</summary>
    public enum Manufacturer_ID
    {
        Control = 0x02,
        MC_0x02 = 0x02,
        DP_controller = 0x02,
        Display = 0x03,
        DP_display = 0x03,
        Battery = 0x04,
        Server = 0x05,
        BESST_0x05 = 0x05,
    }

    /// <summary>Operation (3 bits of a 29-bit CAN id).</summary>
    public enum Manufacturer_CMD
    {
        Do = 0x00,
        Get = 0x01,
        ReadCMD_0x01 = 0x01,
        Return = 0x02,
        Request = 0x03,
        StartCMD_0x04 = 0x04,
        GoReg = 0x05,
    }

    /// <summary>Index byte (bits 15..8 of a 29-bit CAN id).</summary>
    public enum Manufacturer_Index
    {
        OutPSP = 0x01,
        InPSP = 0x02,
        Index_0x60 = 0x60,
    }

    /// <summary>Subindex byte (bits 7..0 of a 29-bit CAN id).</summary>
    public enum Manufacturer_SubIndex
    {
        SetOutSECP = 0x01,
        GetPSPEnvironment = 0x02,
        SN_0x03 = 0x03,
        GetOutEnvironment = 0x04,
        PTToOut = 0x06,
        SetCAN = 0x08,
        Authorize = 0x09,
    }

    /// <summary>J1939 PF / PGN numbers.</summary>
    public enum Manufacturer_PF
    {
        _0xFA = 0xFA,
        PGN4096 = 4096,
        PGN4369 = 4369,
        PGN4370 = 4370,
        PGN4371 = 4371,
        PGN4372 = 4372,
        PGN4374 = 4374,
        PGN4375 = 4375,
        PGN4608 = 4608,
        PGN4864 = 4864,
        PGN5121 = 5121,
        PGN20480 = 20480,
        PGN65025 = 65025,
        PGN65026 = 65026,
        PGN65027 = 65027,
        PGN65028 = 65028,
        PGN65029 = 65029,
        PGN65030 = 65030,
        PGN65031 = 65031,
        PGN65064 = 65064,
        PGN65281 = 65281,
        PGN65282 = 65282,
        PGN65283 = 65283,
        PGN65284 = 65284,
        PGN65285 = 65285,
        PGN65286 = 65286,
        PGN65290 = 65290,
        PGN65291 = 65291,
        PGN65292 = 65292,
        PGN65293 = 65293,
        PGN65295 = 65295,
        PGN65296 = 65296,
        PGN65301 = 65301,
        PGN65302 = 65302,
        PGN65303 = 65303,
        PGN65312 = 65312,
        PGN65313 = 65313,
        PGN65314 = 65314,
        PGN65316 = 65316,
        PGN65317 = 65317,
    }

    /// <summary>J1939 source addresses.</summary>
    public enum Manufacturer_SA
    {
        PSP_0x20 = 0x20,
        DP_0x28 = 0x28,
        MC_0xEF = 0xEF,
        BMS_0xF4 = 0xF4,
    }

    /// <summary>First three bytes of a pass-through J1939 frame: connector, port, protocol.</summary>
    public enum Connector_ID { RPort = 0x02 }
    public enum Connection { Port2 = 0x01 }
    public enum ProtocolID { J1939 = 0xFA }

    public static class EbikeConfig
    {
        public const byte RESEVER = 0x01;
        public const byte PRO_PRIORITY = 0x02;
    }

    /// <summary>J1939 request: PF 0xEA, priority byte 0x18, three PGN bytes.</summary>
    public class Correspondence
    {
        public enum 消息发送发请求 { pdu1class = 0x18, 请求指示 = 0xEA }
        public const byte MPDU消息消息长度 = 3;
    }

    public class MotorController
    {
        public enum 序列04MC { Byte08 = 0x08, Byte24 = 0x18 }
    }

    /// <summary>CAN ids (low byte first) the Ananda parts answer pass-through queries with.</summary>
    public static partial class Config
    {
        public static byte[] BatteryCANId = { 0x41, 0x00, 0x00, 0x06 };
        public static byte[] ControlCANId = { 0x55, 0x00, 0x00, 0x06 };
        public static byte[] DisplayCANId = { 0x54, 0x00, 0x00, 0x06 };
    }

    /// <summary>
    /// Request and reply ids (29-bit, low byte first: subindex, index, destination*8+operation,
    /// source) of the Bafang-bus parts. DeviceTable_Reset holds the long-read replies
    /// (operation 4, index 0x60) of battery, display, controller and the display's environment;
    /// DeviceTable_Inspect the single-frame acknowledgements (operation 6) of battery, display
    /// and controller.
    /// </summary>
    public static class HardwareAndVersion
    {
        public class Device
        {
            public byte[] CANId;
            public byte[] reCANId;
            public Device(Manufacturer_ID id, byte sub, byte[] reCANId)
            {
                CANId = new byte[] { sub, 0x60, (byte)(((int)id << 3) | 1), (byte)Manufacturer_ID.Server };
                this.reCANId = reCANId;
            }
        }

        public static readonly Device[] DeviceTable_Reset =
        {
            new Device(Manufacturer_ID.Battery, 0x02, new byte[] { 0x02, 0x60, 0x2C, 0x04 }),
            new Device(Manufacturer_ID.Display, 0x02, new byte[] { 0x02, 0x60, 0x2C, 0x03 }),
            new Device(Manufacturer_ID.Control, 0x03, new byte[] { 0x03, 0x60, 0x2C, 0x02 }),
            new Device(Manufacturer_ID.Display, 0x07, new byte[] { 0x07, 0x60, 0x2C, 0x03 }),
        };

        public static readonly Device[] DeviceTable_Inspect =
        {
            new Device(Manufacturer_ID.Battery, 0x00, new byte[] { 0x00, 0x00, 0x2E, 0x04 }),
            new Device(Manufacturer_ID.Display, 0x00, new byte[] { 0x00, 0x00, 0x2E, 0x03 }),
            new Device(Manufacturer_ID.Control, 0x00, new byte[] { 0x00, 0x00, 0x2E, 0x02 }),
        };
    }

    /// <summary>
    /// Fixed Bafang-bus payloads: source, destination, operation, index, subindex, then the CRC
    /// of destination and operation, as ReadMitevikSNAsync builds them.
    /// </summary>
    public static class DataStraem
    {
        private static byte[] Build(Manufacturer_ID dest, Manufacturer_CMD cmd, byte index, byte sub)
        {
            var data = new List<byte> { (byte)Manufacturer_ID.Server, (byte)dest, (byte)cmd, index, sub };
            string crc = Util.CRCSUM(data.Skip(1).Take(2).ToArray(), 2);
            data.AddRange(Util.HexStringToByteArray(crc.Substring(2, 2) + crc.Substring(0, 2)));
            return data.ToArray();
        }

        /// <summary>0x0107 to every part (destination 0x1F).</summary>
        public static byte[] SetOutEnvironment() { return Build((Manufacturer_ID)0x1F, Manufacturer_CMD.Do, 0x01, 0x07); }

        /// <summary>0x3005 to every part.</summary>
        public static byte[] WriteLeavePSPWwaitingMode() { return Build((Manufacturer_ID)0x1F, Manufacturer_CMD.Do, 0x30, 0x05); }

        /// <summary>0x600D to the controller: its debug information (byte 4 = riding mode).</summary>
        public static byte[] GetDebugInfo() { return Build(Manufacturer_ID.Control, Manufacturer_CMD.Get, 0x60, 0x0D); }
    }

    public static class PCANBasic
    {
        /// <summary>The CAN frame 0x1FF42602 carrying data: id low byte first, then the data.</summary>
        public static byte[] Create1FF42602(byte[] data)
        {
            return BitConverter.GetBytes(0x1FF42602).Concat(data).ToArray();
        }
    }
}
