using System;
using System.Threading.Tasks;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        /// <summary>First reply byte of a command the part carried out.</summary>
        public enum CommCommand : byte { OK = 0x00 }

        /// <summary>
        /// Bafang CMD 08 (PSP_MANAGE_COMPONENT_0x50 / 0x08, no data): the battery's state of charge
        /// in percent. The reply is [SOC, B1 error code]; cmd08 gets it as hex for
        /// Check_CMD08_ErrorCode_B1, errorInfo is "" unless the part did not answer.
        /// </summary>
        public int CMD_08_READ_SOC(out string cmd08, out string errorInfo)
        {
            cmd08 = null;
            var reply = TransmitAndGetData(Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50, Manufacturer_EbikeFCC.Type_0x08, null, System.Threading.CancellationToken.None);
            if (reply == null || reply.Length < 2)
            {
                errorInfo = "CMD08: no reply";
                return 0;
            }
            cmd08 = Util.ByteArrayToHexString(reply);
            errorInfo = "";
            return reply[0];
        }

        /// <summary>
        /// Bafang CMD 33 (0x50 / 0x33, no data): the load. The reply is [current lo, hi (signed,
        /// 0.01 A), voltage lo, hi (0.01 V), load level, B4 error code]; returns the current,
        /// capacityLimit the voltage and loadTag the level.
        /// </summary>
        public decimal CMD_33_READ_LOAD(out string loadTag, out string cmd33, out decimal capacityLimit, out string errorInfo)
        {
            loadTag = null;
            cmd33 = null;
            capacityLimit = 0;
            var reply = TransmitAndGetData(Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50, Manufacturer_EbikeFCC.Type_0x33, null, System.Threading.CancellationToken.None);
            if (reply == null || reply.Length < 6)
            {
                errorInfo = "CMD33: no reply";
                return 0;
            }
            cmd33 = Util.ByteArrayToHexString(reply);
            capacityLimit = BitConverter.ToUInt16(reply, 2) / 100m;
            loadTag = reply[4].ToString();
            errorInfo = "";
            return BitConverter.ToInt16(reply, 0) / 100m;
        }

        /// <summary>"" when the CMD 08 reply carries no B1 error code, else its description.</summary>
        public string Check_CMD08_ErrorCode_B1(string cmd08)
        {
            return ErrorCodeAt(cmd08, 1, "B1");
        }

        /// <summary>"" when the CMD 33 reply carries no B4 error code, else its description.</summary>
        public string Check_CMD33_ErrorCode_B4(string cmd33)
        {
            return ErrorCodeAt(cmd33, 5, "B4");
        }

        private static string ErrorCodeAt(string hex, int index, string name)
        {
            var reply = Util.HexStringToByteArray(hex ?? "");
            if (reply.Length <= index || reply[index] == 0)
                return "";
            return name + " error code " + reply[index].ToString("X2");
        }

        /// <summary>
        /// Reads a sensor (0x50 / 0x34, data 01 = "TORQUE", 02 = "CADENCE"): the reply is [value
        /// lo, hi, max lo, hi], each in hundredths. errorInfo tells an unknown name, no reply, or
        /// no reply within timeoutMs.
        /// </summary>
        public double Read_Sensor(string name, out double max, out string errorInfo, int timeoutMs)
        {
            max = 0;
            byte sensor = name == "TORQUE" ? (byte)0x01 : name == "CADENCE" ? (byte)0x02 : (byte)0x00;
            if (sensor == 0)
            {
                errorInfo = "Unknown sensor " + name;
                return 0;
            }
            var exchange = Task.Run(() => TransmitAndCheckAck(Manufacturer_EbikeFC.PSP_MANAGE_COMPONENT_0x50, Manufacturer_EbikeFCC.Type_0x34, 0, new byte[] { sensor }, null, System.Threading.CancellationToken.None));
            if (!exchange.Wait(timeoutMs))
            {
                errorInfo = name + ": timeout";
                return 0;
            }
            var reply = exchange.Result;
            if (reply == null || reply.Length < 4)
            {
                errorInfo = name + ": no reply";
                return 0;
            }
            max = BitConverter.ToUInt16(reply, 2) / 100.0;
            errorInfo = "";
            return BitConverter.ToUInt16(reply, 0) / 100.0;
        }
    }
}
