/*
 * Builds fixed request frames for parameter groups and sends each one through PenetrateAsync,
 * returning whatever byte array that call yields. Every method follows the same steps. It
 * assembles an eleven-byte frame from priority, reserved and format constants, two address bytes,
 * request markers and the low three bytes of the group number. It then builds a four-byte
 * companion array from one address, the low two group-number bytes and a sequence byte, and logs
 * the group name. Both arrays go to PenetrateAsync together with the caller's progress handler and
 * cancellation token, and the methods keep no state of their own between calls.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        /// <summary>
        /// 【报文】主控寄存器-整车里程
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>返回 [0] [0] [0] [0]</returns>
        public async Task<byte[]> Call_PGN65316(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            // BitConverter.GetBytes returns four bytes in the host's byte order, which is low byte
            // first on little-endian machines. For an int of 0x012345 the array is 45 23 01 00, so
            // indices 0 to 2 carry 45 23 01 and the top byte is never sent.
            byte[] TxBytes = BitConverter.GetBytes((int)Manufacturer_PF.PGN65316);
            // The frame is built in this order: priority, reserved, format byte, the first address
            // (MC_0xEF), the second address (BMS_0xF4), request indicator, pdu1class marker,
            // message length, and then three group-number bytes, eleven bytes in all.
            List<byte> _ = new List<byte>();
            // The (byte) casts keep only the low eight bits of each constant without any check.
            _.Add((byte)EbikeConfig.PRO_PRIORITY);
            _.Add((byte)EbikeConfig.RESEVER);
            _.Add((byte)Manufacturer_PF._0xFA);
            // Convert.ToByte on an enum checks the range and throws OverflowException if the
            // underlying value is above 255, unlike the unchecked casts used for the neighbouring
            // bytes.
            _.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            _.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            _.Add((byte)Correspondence.消息发送发请求.请求指示);
            _.Add((byte)Correspondence.消息发送发请求.pdu1class);
            _.Add((byte)Correspondence.MPDU消息消息长度);
            _.Add(TxBytes[0]);
            _.Add(TxBytes[1]);
            _.Add(TxBytes[2]);
            // The companion repeats the frame's second address (BMS_0xF4), the two low
            // group-number bytes at the same indices as in the frame, and the sequence byte
            // Byte24. With the example above, its middle bytes would be 45 23.
            byte[] tmpTxBytes = new byte[] { Convert.ToByte(Manufacturer_SA.BMS_0xF4), TxBytes[0], TxBytes[1], (byte)MotorController.序列04MC.Byte24 };

            // The trace records only the enum name, not the bytes being sent.
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65316.ToString());

            // The progress handler and token are passed on unchanged. This method neither checks
            // the token nor catches anything PenetrateAsync throws, so cancellation and failures
            // reach the caller from that call.
            return await PenetrateAsync(_.ToArray(), tmpTxBytes, progress, token);
        }
        /// <summary>
        ///  【报文】主控寄存器 SOC
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>返回 [0]，[0]</returns>
        public async Task<byte[]> Call_PGN65292(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            // The layout matches Call_PGN65316, with the same two addresses in the same order.
            // Only the group number and the companion's last byte differ.
            var TxBytes = BitConverter.GetBytes((int)Manufacturer_PF.PGN65292);
            List<byte> _ = new List<byte>();
            _.Add((byte)EbikeConfig.PRO_PRIORITY);
            _.Add((byte)EbikeConfig.RESEVER);
            _.Add((byte)Manufacturer_PF._0xFA);
            _.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            _.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));
            _.Add((byte)Correspondence.消息发送发请求.请求指示);
            _.Add((byte)Correspondence.消息发送发请求.pdu1class);
            _.Add((byte)Correspondence.MPDU消息消息长度);
            _.Add(TxBytes[0]);
            _.Add(TxBytes[1]);
            _.Add(TxBytes[2]);
            // Unlike the other methods in this file, the companion ends with Byte08 rather than
            // Byte24, so that byte has to be set separately in each method.
            byte[] tmpTxBytes = new byte[] { Convert.ToByte(Manufacturer_SA.BMS_0xF4), TxBytes[0], TxBytes[1], (byte)MotorController.序列04MC.Byte08 };
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65292.ToString());
            // The awaited result is returned as is, with no length or content check here, so
            // callers reading [0] and [1] depend on what PenetrateAsync gives back.
            return await PenetrateAsync(_.ToArray(), tmpTxBytes, progress, token);
        }

        /// <summary>
        /// 【报文】PSP状态请求
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>[0]：故障等级；
        /// [1]：PSP电源有效标志；
        /// [2]：系统指示灯请求；
        /// [3]：按键控制状态；
        /// [4]：副驾led的值
        /// </returns>
        public async Task<byte[]> Call_PGN65025(ProgressHandler progress, System.Threading.CancellationToken token)
        {

            // The PSP requests from here down share one pattern and differ from the two methods
            // above only in their addressing.
            var TxBytes = BitConverter.GetBytes((int)Manufacturer_PF.PGN65025);
            List<byte> _ = new List<byte>();
            _.Add((byte)EbikeConfig.PRO_PRIORITY);
            _.Add((byte)EbikeConfig.RESEVER);
            _.Add((byte)Manufacturer_PF._0xFA);
            // Here the address order is PSP_0x20 and then MC_0xEF, while the first two methods put
            // MC_0xEF first. In both cases the companion array starts with the second of the two
            // frame addresses.
            _.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            _.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            _.Add((byte)Correspondence.消息发送发请求.请求指示);
            _.Add((byte)Correspondence.消息发送发请求.pdu1class);
            _.Add((byte)Correspondence.MPDU消息消息长度);
            _.Add(TxBytes[0]);
            _.Add(TxBytes[1]);
            _.Add(TxBytes[2]);
            // The companion is MC_0xEF, the two low group-number bytes and Byte24, and every later
            // PSP method uses this same set.
            byte[] tmpTxBytes = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), TxBytes[0], TxBytes[1], (byte)MotorController.序列04MC.Byte24 };

            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65025.ToString());

            return await PenetrateAsync(_.ToArray(), tmpTxBytes, progress, token);
        }
        /// <summary>
        /// 【报文】PSP数据请求0
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>[0]：输入输出测试状态1
        ///         [1]：输入输出测试状态2
        ///         [2]：通信测试状态
        ///         [3]：故障测试状态
        ///         [4]：通信测试结果
        /// </returns>
        public async Task<byte[]> Call_PGN65026(ProgressHandler progress, System.Threading.CancellationToken token)
        {

            // This is built the same way as Call_PGN65025 except for the group number. Any change
            // to the frame layout must be repeated in each copy to keep the frames consistent.
            var TxBytes = BitConverter.GetBytes((int)Manufacturer_PF.PGN65026);
            List<byte> _ = new List<byte>();
            _.Add((byte)EbikeConfig.PRO_PRIORITY);
            _.Add((byte)EbikeConfig.RESEVER);
            _.Add((byte)Manufacturer_PF._0xFA);
            _.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            _.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            _.Add((byte)Correspondence.消息发送发请求.请求指示);
            _.Add((byte)Correspondence.消息发送发请求.pdu1class);
            _.Add((byte)Correspondence.MPDU消息消息长度);
            _.Add(TxBytes[0]);
            _.Add(TxBytes[1]);
            _.Add(TxBytes[2]);
            // Because the companion keeps only two group-number bytes, two groups whose low
            // sixteen bits match would produce the same companion here.
            byte[] tmpTxBytes = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), TxBytes[0], TxBytes[1], (byte)MotorController.序列04MC.Byte24 };

            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65026.ToString());

            return await PenetrateAsync(_.ToArray(), tmpTxBytes, progress, token);
        }
        /// <summary>
        /// 【报文】PSP数据请求1
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>返回 [0]，[0]</returns>
        public async Task<byte[]> Call_PGN65027(ProgressHandler progress, System.Threading.CancellationToken token)
        {

            // The format byte stays _0xFA for every request, so only the three trailing bytes tell
            // this group apart from its neighbours in the frame.
            var TxBytes = BitConverter.GetBytes((int)Manufacturer_PF.PGN65027);
            List<byte> _ = new List<byte>();
            _.Add((byte)EbikeConfig.PRO_PRIORITY);
            _.Add((byte)EbikeConfig.RESEVER);
            _.Add((byte)Manufacturer_PF._0xFA);
            _.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            _.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            _.Add((byte)Correspondence.消息发送发请求.请求指示);
            _.Add((byte)Correspondence.消息发送发请求.pdu1class);
            _.Add((byte)Correspondence.MPDU消息消息长度);
            _.Add(TxBytes[0]);
            _.Add(TxBytes[1]);
            _.Add(TxBytes[2]);
            // This is the same companion as in the other PSP requests, so the only difference here
            // is the group number's low two bytes.
            byte[] tmpTxBytes = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), TxBytes[0], TxBytes[1], (byte)MotorController.序列04MC.Byte24 };
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65027.ToString());
            return await PenetrateAsync(_.ToArray(), tmpTxBytes, progress, token);

        }
        /// <summary>
        /// 【报文】PSP数据请求2
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>返回 [0]，[0]</returns>
        public async Task<byte[]> Call_PGN65028(ProgressHandler progress, System.Threading.CancellationToken token)
        {

            // This method is the same as the request above apart from the group number. Its
            // documented return is likewise an unnamed two-element placeholder.
            var TxBytes = BitConverter.GetBytes((int)Manufacturer_PF.PGN65028);
            List<byte> _ = new List<byte>();
            _.Add((byte)EbikeConfig.PRO_PRIORITY);
            _.Add((byte)EbikeConfig.RESEVER);
            _.Add((byte)Manufacturer_PF._0xFA);
            _.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            _.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            _.Add((byte)Correspondence.消息发送发请求.请求指示);
            _.Add((byte)Correspondence.消息发送发请求.pdu1class);
            _.Add((byte)Correspondence.MPDU消息消息长度);
            _.Add(TxBytes[0]);
            _.Add(TxBytes[1]);
            _.Add(TxBytes[2]);
            // The sequence byte is still Byte24 even though the group changes, so the sequence
            // byte does not follow the group number.
            byte[] tmpTxBytes = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), TxBytes[0], TxBytes[1], (byte)MotorController.序列04MC.Byte24 };
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65028.ToString());
            return await PenetrateAsync(_.ToArray(), tmpTxBytes, progress, token);
        }
        /// <summary>
        /// 【报文】PSP数据请求3
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>返回 [0]，[0]</returns>
        public async Task<byte[]> Call_PGN65029(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            // This request is built field for field like the other PSP data requests. A wrong
            // address order here would still compile, because every address is just a byte.
            var TxBytes = BitConverter.GetBytes((int)Manufacturer_PF.PGN65029);
            List<byte> _ = new List<byte>();
            _.Add((byte)EbikeConfig.PRO_PRIORITY);
            _.Add((byte)EbikeConfig.RESEVER);
            _.Add((byte)Manufacturer_PF._0xFA);
            _.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            _.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            _.Add((byte)Correspondence.消息发送发请求.请求指示);
            _.Add((byte)Correspondence.消息发送发请求.pdu1class);
            _.Add((byte)Correspondence.MPDU消息消息长度);
            _.Add(TxBytes[0]);
            _.Add(TxBytes[1]);
            _.Add(TxBytes[2]);
            // The companion's first byte must match the frame's second address, MC_0xEF, just as
            // it does for each other PSP request.
            byte[] tmpTxBytes = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), TxBytes[0], TxBytes[1], (byte)MotorController.序列04MC.Byte24 };
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65029.ToString());
            return await PenetrateAsync(_.ToArray(), tmpTxBytes, progress, token);

        }
        /// <summary>
        /// 【报文】PSP数据请求4
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>[0]：PSP产品硬件版本号</returns>
        public async Task<byte[]> Call_PGN65030(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            // The documented reply has a single element, yet the request is built exactly like the
            // multi-element ones, so nothing in the request bytes shows how long the reply will
            // be.
            var TxBytes = BitConverter.GetBytes((int)Manufacturer_PF.PGN65030);
            List<byte> _ = new List<byte>();
            _.Add((byte)EbikeConfig.PRO_PRIORITY);
            _.Add((byte)EbikeConfig.RESEVER);
            _.Add((byte)Manufacturer_PF._0xFA);
            _.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            _.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            _.Add((byte)Correspondence.消息发送发请求.请求指示);
            _.Add((byte)Correspondence.消息发送发请求.pdu1class);
            _.Add((byte)Correspondence.MPDU消息消息长度);
            _.Add(TxBytes[0]);
            _.Add(TxBytes[1]);
            _.Add(TxBytes[2]);
            byte[] tmpTxBytes = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), TxBytes[0], TxBytes[1], (byte)MotorController.序列04MC.Byte24 };
            // The log line is written before the call, so a trace entry appears even if
            // PenetrateAsync later fails or is cancelled.
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65030.ToString());
            return await PenetrateAsync(_.ToArray(), tmpTxBytes, progress, token);
        }
        /// <summary>
        /// 【报文】PSP数据请求5
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="token"></param>
        /// <returns>[0]：PSP产品软件版本号</returns>
        public async Task<byte[]> Call_PGN65031(ProgressHandler progress, System.Threading.CancellationToken token)
        {
            // This is the last PSP request in the file. It is identical to Call_PGN65030 apart
            // from the group number, and it also documents a one-element result.
            var TxBytes = BitConverter.GetBytes((int)Manufacturer_PF.PGN65031);
            List<byte> _ = new List<byte>();
            _.Add((byte)EbikeConfig.PRO_PRIORITY);
            _.Add((byte)EbikeConfig.RESEVER);
            _.Add((byte)Manufacturer_PF._0xFA);
            _.Add(Convert.ToByte(Manufacturer_SA.PSP_0x20));
            _.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));
            _.Add((byte)Correspondence.消息发送发请求.请求指示);
            _.Add((byte)Correspondence.消息发送发请求.pdu1class);
            _.Add((byte)Correspondence.MPDU消息消息长度);
            _.Add(TxBytes[0]);
            _.Add(TxBytes[1]);
            _.Add(TxBytes[2]);
            byte[] tmpTxBytes = new byte[] { Convert.ToByte(Manufacturer_SA.MC_0xEF), TxBytes[0], TxBytes[1], (byte)MotorController.序列04MC.Byte24 };
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65031.ToString());
            // As in every method here, the returned array comes straight from PenetrateAsync and
            // its indices are used as the comment above describes.
            return await PenetrateAsync(_.ToArray(), tmpTxBytes, progress, token);
        }
    }
}
