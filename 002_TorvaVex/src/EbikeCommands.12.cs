/*
 * Builds command frames for a J1939 link and sends them through PenetrateAsync (which returns
 * reply bytes) or PenetrateAckAsync (which returns a Boolean). Every frame here starts with the
 * same three header bytes (connector, port, protocol), followed by addressing or identifier bytes
 * and then the payload. Frames sent with PenetrateAsync also pass a four-byte identifier, lowest
 * byte first, next to the frame. InPSPModeCanAsync, OutPSPModeCanAsync and RwPspAsync pack their
 * enum arguments into a 29-bit identifier. ReadError_Detail instead builds a list of identifiers
 * for ReadErrorAsync. The only state used is the shared logger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        // 2019/03/30 BMS冷却液警告請求
        public async Task<byte[]> READ65064_AsyncTask(ProgressHandler progress, CancellationToken token)
        {
            // The enum is cast to UInt32 so BitConverter.GetBytes returns four bytes; the trailing
            // comment gives the value as 0xFE28.
            const UInt32 can_id = (UInt32)Manufacturer_PF.PGN65064;                 // 0xFE28

            // BitConverter uses machine byte order, which is lowest byte first on little-endian
            // hardware, so tmp_data[0], [1] and [2] are the low, middle and high PGN bytes; for
            // 0xFE28 that gives 28 FE 00.
            byte[] tmp_data = BitConverter.GetBytes(can_id);
            List<byte> TempList = new List<byte>();
            // These three header bytes open every frame built in this file.
            TempList.Add((Byte)Connector_ID.RPort);
            TempList.Add((Byte)Connection.Port2);
            TempList.Add((Byte)ProtocolID.J1939);
            // Two address bytes follow, then 0xEA and 0x18; 0xEA is the PDU format of the J1939
            // request PGN (0xEA00), and 0x18 is the top identifier byte for priority 6.
            TempList.Add((Byte)Convert.ToByte(Manufacturer_SA.PSP_0x20));
            TempList.Add((Byte)Convert.ToByte(Manufacturer_SA.MC_0xEF));
            TempList.Add((Byte)0xEA);    //Paylod
            TempList.Add((Byte)0x18);    //Paylod
            // After the Request command come the three PGN bytes, lowest first, which is how a
            // J1939 request carries the PGN it asks for.
            TempList.Add((Byte)Manufacturer_CMD.Request);
            TempList.Add(tmp_data[0]);
            TempList.Add(tmp_data[1]);                                                                                                                       //Payload   PGN
            TempList.Add(tmp_data[2]);                                                                                                                       //Payload   PGN
            // This identifier, lowest byte first, is passed with the frame: MC address, the two
            // low PGN bytes, and 0x18 on top. For 0xFE28 it is EF 28 FE 18.
            byte[] DstAddr = { Convert.ToByte(Manufacturer_SA.MC_0xEF), tmp_data[0], tmp_data[1], 0x18 };                     // Des ADDR
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN65064.ToString());
            // The result is whatever PenetrateAsync returns; the progress handler and token are
            // passed through unchanged.
            Byte[] msg = await PenetrateAsync(TempList.ToArray(), DstAddr, progress, token);
            return msg;
        }


        // 2019/03/30 冷卻液EEPROM錯誤寫入
        public async Task<byte[]> WRITE4096_AsyncTask(Byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // The trailing comment gives the value as 0x1000.
            const UInt32 can_id = (UInt32)Manufacturer_PF.PGN4096;                  // 0x1000

            // Only tmp_data[1] is used below, so with 0x1000 the byte sent is 0x10 and the low
            // byte 0x00 is dropped.
            byte[] tmp_data = BitConverter.GetBytes(can_id);

            List<byte> TempList = new List<byte>();
            TempList.Add((Byte)Connector_ID.RPort);                          //Area: IO expansion 0 / CAN 0 / Vehicle 0 / Lin 0
            TempList.Add((Byte)Connection.Port2);                          //Port
            TempList.Add((Byte)ProtocolID.J1939);                            //Type, Comm Mode
            // In this write, MC is the source and BMS the destination, the reverse of how these
            // roles appear in READ65064.
            TempList.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));      // Src ADDR
            TempList.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));      // Des ADDR
            TempList.Add(tmp_data[1]);                                              //Payload   PGN
            // Next come a length byte and then the data. The cast wraps lengths above 255 (300
            // becomes 44), and null data throws at data.Length.
            TempList.Add((Byte)0x18);    //Paylod
            //1.1.Data Size
            TempList.Add((Byte)data.Length);                            //Data length 8 ~ n

            //1.2.Data
            TempList.AddRange(data);
            //Destination ID
            byte[] DstAddr = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), Convert.ToByte(Manufacturer_SA.MC_0xEF), 0xE8, 0x18 };   // Des ADDR

            // 背景執行長時間OPERATION 
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN4096.ToString());
            // The identifier passed here is BMS, MC, 0xE8, 0x18. It is fixed and does not depend
            // on the PGN, so it is the same in WRITE4608.
            Byte[] msg = await PenetrateAsync(TempList.ToArray(), DstAddr, progress, token);
            return msg;
        }


        // 2019/03/30 冷卻液EEPROM錯誤寫入
        public async Task<byte[]> WRITE4608_AsyncTask(Byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // Apart from this PGN, the method is byte-for-byte the same as WRITE4096_AsyncTask.
            const UInt32 can_id = (UInt32)Manufacturer_PF.PGN4608;                       // 0x1200

            byte[] tmp_data = BitConverter.GetBytes(can_id);

            List<byte> TempList = new List<byte>();
            TempList.Add((Byte)Connector_ID.RPort);                          //Area: IO expansion 0 / CAN 0 / Vehicle 0 / Lin 0
            TempList.Add((Byte)Connection.Port2);                          //Port
            TempList.Add((Byte)ProtocolID.J1939);                            //Type, Comm Mode
            TempList.Add(Convert.ToByte(Manufacturer_SA.MC_0xEF));      // Src ADDR
            TempList.Add(Convert.ToByte(Manufacturer_SA.BMS_0xF4));      // Des ADDR
            // With 0x1200 as commented, tmp_data[1] is 0x12.
            TempList.Add(tmp_data[1]);                                              //Payload   PGN
            TempList.Add((Byte)0x18);    //Paylod
            //1.1.Data Size
            TempList.Add((Byte)data.Length);                            //Data length 8 ~ n

            //1.2.Data
            TempList.AddRange(data);
            //Destination ID
            byte[] DstAddr = { Convert.ToByte(Manufacturer_SA.BMS_0xF4), Convert.ToByte(Manufacturer_SA.MC_0xEF), 0xE8, 0x18 };   // Des ADDR

            // 背景執行長時間OPERATION
            EbikeCommands_Logger.Trace(Manufacturer_PF.PGN4608.ToString());
            Byte[] msg = await PenetrateAsync(TempList.ToArray(), DstAddr, progress, token);
            return msg;
        }


        // 2019/04/14  錯誤查詢功能項
        public async Task<SortedList<Manufacturer_ID, Boolean>> ReadError_Detail(ProgressHandler progress, CancellationToken token)
        {
            // Each entry is a four-byte identifier handed to ReadErrorAsync: 0x00 or 0x01
            // (labelled L and R motor), the PGN low byte, 0xFF, then 0x02 or 0x03.
            List<Byte[]> reCANId = new List<Byte[]>();
            // The unchecked cast keeps only the low eight bits of the enum value. If PGN4369
            // equals 4369 (0x1111), the byte is 0x11.
            reCANId.Add(new byte[] { 0x00, unchecked((byte)Manufacturer_PF.PGN4369), 0xFF, 0x02 });  // L Motor
            reCANId.Add(new byte[] { 0x01, unchecked((byte)Manufacturer_PF.PGN4369), 0xFF, 0x02 });  // R Motor

            reCANId.Add(new byte[] { 0x00, unchecked((byte)Manufacturer_PF.PGN4370), 0xFF, 0x02 }); // L Motor
            reCANId.Add(new byte[] { 0x01, unchecked((byte)Manufacturer_PF.PGN4370), 0xFF, 0x02 }); // R Motor

            // Entries from here on end in 0x03 rather than 0x02.
            reCANId.Add(new byte[] { 0x00, unchecked((byte)Manufacturer_PF.PGN4371), 0xFF, 0x03 }); // L Motor
            reCANId.Add(new byte[] { 0x01, unchecked((byte)Manufacturer_PF.PGN4371), 0xFF, 0x03 }); // R Motor
            // PGN4372 appears only with the 0x01 first byte, so eleven identifiers are built in
            // all.
            reCANId.Add(new byte[] { 0x01, unchecked((byte)Manufacturer_PF.PGN4372), 0xFF, 0x03 }); // R Motor

            // PGN4374 and PGN4375 return to the 0x02 last byte, each for both first-byte values.
            reCANId.Add(new byte[] { 0x00, unchecked((byte)Manufacturer_PF.PGN4374), 0xFF, 0x02 });
            reCANId.Add(new byte[] { 0x01, unchecked((byte)Manufacturer_PF.PGN4374), 0xFF, 0x02 });

            reCANId.Add(new byte[] { 0x00, unchecked((byte)Manufacturer_PF.PGN4375), 0xFF, 0x02 });
            reCANId.Add(new byte[] { 0x01, unchecked((byte)Manufacturer_PF.PGN4375), 0xFF, 0x02 });

            EbikeCommands_Logger.Trace("Error Code");

            // Task.Run unwraps the Task returned by the async lambda, so _error is the SortedList
            // itself. ReadErrorAsync starts on a thread-pool thread rather than the caller's.
            var _error = await Task.Run(() => ReadErrorAsync(reCANId, progress, token));

            return _error;
        }

        /// <summary>
        /// Fixed arguments are 5, 31, 7, 48 and 5. Traced through the packing, they give
        /// 0x05FF3005: 5&lt;&lt;24, 31&lt;&lt;19, 7&lt;&lt;16, 48&lt;&lt;8, plus 5.
        /// </summary>
        public async Task<Boolean> InPSPMode_Task(ProgressHandler progress, CancellationToken token)
        {
            var ret = await InPSPModeCanAsync((Manufacturer_ID)5, (Manufacturer_ID)31, (Manufacturer_CMD)7, (Manufacturer_Index)48, (Manufacturer_SubIndex)5, progress, token);
            return ret;
        }
        /// <summary>
        /// Uses the same arguments as InPSPMode_Task, so the identifier is identical. Only the last
        /// frame byte differs between the two calls.
        /// </summary>
        public async Task<Boolean> OutPSPMode_Task(ProgressHandler progress, CancellationToken token)
        {
            var ret = await OutPSPModeCanAsync((Manufacturer_ID)5, (Manufacturer_ID)31, (Manufacturer_CMD)7, (Manufacturer_Index)48, (Manufacturer_SubIndex)5, progress, token);
            return ret;
        }

        // 功能項  進 : 離開 PSP 模式    
        public async Task<Boolean> InPSPModeCanAsync(Manufacturer_ID sourceID, Manufacturer_ID destiID, Manufacturer_CMD cmd, Manufacturer_Index index, Manufacturer_SubIndex subindex, ProgressHandler progress, CancellationToken token)
        {


            // Keeps five bits of sourceID (bits 24-28), five of destiID (19-23), three of cmd
            // (16-18), eight of index (8-15) and the whole subindex byte (0-7). Since the bit
            // ranges do not overlap, the sum equals a bitwise OR. Higher bits of sourceID, destiID
            // and cmd are dropped, and the top used bit is 28, so the value stays positive.
            int parm_id = ((((Byte)sourceID >> 4) & 0x01) << 28)
                    + ((((Byte)sourceID >> 3) & 0x01) << 27)
                    + ((((Byte)sourceID >> 2) & 0x01) << 26)
                    + ((((Byte)sourceID >> 1) & 0x01) << 25)
                    + ((((Byte)sourceID >> 0) & 0x01) << 24)
                    + ((((Byte)destiID >> 4) & 0x01) << 23)
                    + ((((Byte)destiID >> 3) & 0x01) << 22)
                    + ((((Byte)destiID >> 2) & 0x01) << 21)
                    + ((((Byte)destiID >> 1) & 0x01) << 20)
                    + ((((Byte)destiID >> 0) & 0x01) << 19)
                    + ((((Byte)cmd >> 2) & 0x01) << 18)
                    + ((((Byte)cmd >> 1) & 0x01) << 17)
                    + ((((Byte)cmd >> 0) & 0x01) << 16)
                    + ((((Byte)index >> 7) & 0x01) << 15)
                    + ((((Byte)index >> 6) & 0x01) << 14)
                    + ((((Byte)index >> 5) & 0x01) << 13)
                    + ((((Byte)index >> 4) & 0x01) << 12)
                    + ((((Byte)index >> 3) & 0x01) << 11)
                    + ((((Byte)index >> 2) & 0x01) << 10)
                    + ((((Byte)index >> 1) & 0x01) << 9)
                    + ((((Byte)index >> 0) & 0x01) << 8)
                    + ((Byte)subindex);

            // Logs lowercase hex with no padding, for example 5ff3005.
            EbikeCommands_Logger.Trace(Convert.ToString(parm_id, 16)); // Check parm_id

            // "X8" writes all eight digits, most significant first, and reversing puts the id
            // lowest byte first, the order the hand-built frames use for identifier bytes.
            Byte[] idByte = Util.HexStringToByteArray(parm_id.ToString("X8"));
            // For 0x05FF3005, "X8" gives 05 FF 30 05, and reversing yields 05 30 FF 05.
            Array.Reverse(idByte);

            List<byte> TempList = new List<byte>();
            TempList.Add((Byte)Connector_ID.RPort);                          //Area: IO expansion 0 / CAN 0 / Vehicle 0 / Lin 0
            TempList.Add((Byte)Connection.Port2);                          //Port
            TempList.Add((Byte)ProtocolID.J1939);                            //Type, Comm Mode
            // The four identifier bytes follow the header, so the whole frame is nine bytes.
            TempList.AddRange(idByte);
            // 0x01 is followed by the single byte 0x00. That final byte is the only thing that
            // differs from OutPSPModeCanAsync.
            TempList.Add((Byte)0x01);
            TempList.Add((Byte)0x00);

            // PenetrateAckAsync gets no reply identifier and reports the outcome as a Boolean.
            Boolean ret = await PenetrateAckAsync(TempList.ToArray(), progress, token);

            return ret;

        }
        // 功能項 離 : 進入 PSP 模式 
        public async Task<Boolean> OutPSPModeCanAsync(Manufacturer_ID sourceID, Manufacturer_ID destiID, Manufacturer_CMD cmd, Manufacturer_Index index, Manufacturer_SubIndex subindex, ProgressHandler progress, CancellationToken token)
        {
            // This packing matches InPSPModeCanAsync bit for bit, so the same arguments give the
            // same identifier.
            int parm_id = ((((Byte)sourceID >> 4) & 0x01) << 28)
                   + ((((Byte)sourceID >> 3) & 0x01) << 27)
                   + ((((Byte)sourceID >> 2) & 0x01) << 26)
                   + ((((Byte)sourceID >> 1) & 0x01) << 25)
                   + ((((Byte)sourceID >> 0) & 0x01) << 24)
                   + ((((Byte)destiID >> 4) & 0x01) << 23)
                   + ((((Byte)destiID >> 3) & 0x01) << 22)
                   + ((((Byte)destiID >> 2) & 0x01) << 21)
                   + ((((Byte)destiID >> 1) & 0x01) << 20)
                   + ((((Byte)destiID >> 0) & 0x01) << 19)
                   + ((((Byte)cmd >> 2) & 0x01) << 18)
                   + ((((Byte)cmd >> 1) & 0x01) << 17)
                   + ((((Byte)cmd >> 0) & 0x01) << 16)
                   + ((((Byte)index >> 7) & 0x01) << 15)
                   + ((((Byte)index >> 6) & 0x01) << 14)
                   + ((((Byte)index >> 5) & 0x01) << 13)
                   + ((((Byte)index >> 4) & 0x01) << 12)
                   + ((((Byte)index >> 3) & 0x01) << 11)
                   + ((((Byte)index >> 2) & 0x01) << 10)
                   + ((((Byte)index >> 1) & 0x01) << 9)
                   + ((((Byte)index >> 0) & 0x01) << 8)
                   + ((Byte)subindex);

            EbikeCommands_Logger.Trace(Convert.ToString(parm_id, 16)); // Check parm_id

            Byte[] idByte = Util.HexStringToByteArray(parm_id.ToString("X8"));
            Array.Reverse(idByte);

            List<byte> TempList = new List<byte>();
            TempList.Add((Byte)Connector_ID.RPort);                          //Area: IO expansion 0 / CAN 0 / Vehicle 0 / Lin 0
            TempList.Add((Byte)Connection.Port2);                          //Port
            TempList.Add((Byte)ProtocolID.J1939);                            //Type, Comm Mode
            TempList.AddRange(idByte);
            TempList.Add((Byte)0x01);
            // This final byte is 0x01, where InPSPModeCanAsync sends 0x00.
            TempList.Add((Byte)0x01);

            Boolean ret = await PenetrateAckAsync(TempList.ToArray(), progress, token);

            return ret;
        }

        /// <summary>
        /// Sends an identifier-addressed frame carrying argv, and returns the reply bytes from
        /// PenetrateAsync. Request and reply identifiers are built separately from the two sets of
        /// address and command arguments.
        /// </summary>
        public async Task<Byte[]> RwPspAsync(Manufacturer_ID sourceID, Manufacturer_ID destiID, Manufacturer_CMD cmd, Manufacturer_ID resourceID, Manufacturer_ID redestiID, Manufacturer_CMD recmd, Manufacturer_Index index, Manufacturer_SubIndex subindex, int argvLen, Byte[] argv, ProgressHandler progress, CancellationToken token)
        {
            // Uses the same 29-bit layout as the PSP mode methods, built from sourceID, destiID,
            // cmd, index and subindex.
            int parm_id = ((((Byte)sourceID >> 4) & 0x01) << 28)
                    + ((((Byte)sourceID >> 3) & 0x01) << 27)
                    + ((((Byte)sourceID >> 2) & 0x01) << 26)
                    + ((((Byte)sourceID >> 1) & 0x01) << 25)
                    + ((((Byte)sourceID >> 0) & 0x01) << 24)
                    + ((((Byte)destiID >> 4) & 0x01) << 23)
                    + ((((Byte)destiID >> 3) & 0x01) << 22)
                    + ((((Byte)destiID >> 2) & 0x01) << 21)
                    + ((((Byte)destiID >> 1) & 0x01) << 20)
                    + ((((Byte)destiID >> 0) & 0x01) << 19)
                    + ((((Byte)cmd >> 2) & 0x01) << 18)
                    + ((((Byte)cmd >> 1) & 0x01) << 17)
                    + ((((Byte)cmd >> 0) & 0x01) << 16)
                    + ((((Byte)index >> 7) & 0x01) << 15)
                    + ((((Byte)index >> 6) & 0x01) << 14)
                    + ((((Byte)index >> 5) & 0x01) << 13)
                    + ((((Byte)index >> 4) & 0x01) << 12)
                    + ((((Byte)index >> 3) & 0x01) << 11)
                    + ((((Byte)index >> 2) & 0x01) << 10)
                    + ((((Byte)index >> 1) & 0x01) << 9)
                    + ((((Byte)index >> 0) & 0x01) << 8)
                    + ((Byte)subindex);

            EbikeCommands_Logger.Trace(Convert.ToString(parm_id, 16)); // Check parm_id

            Byte[] idByte = Util.HexStringToByteArray(parm_id.ToString("X8"));
            Array.Reverse(idByte);

            List<byte> TempList = new List<byte>();
            TempList.Add((Byte)Connector_ID.RPort);                          //Area: IO expansion 0 / CAN 0 / Vehicle 0 / Lin 0
            TempList.Add((Byte)Connection.Port2);                          //Port
            TempList.Add((Byte)ProtocolID.J1939);                            //Type, Comm Mode
            TempList.AddRange(idByte);
            // argvLen is written exactly as given and not taken from argv, so the caller keeps the
            // two in step. Values above 255 wrap in the byte cast.
            TempList.Add((Byte)argvLen);
            // A null argv makes AddRange throw before anything is sent.
            TempList.AddRange(argv);

            // Derive destination address                    
            int parm_id_Rx = ((((Byte)redestiID >> 4) & 0x1) << 28)
                + ((((Byte)redestiID >> 3) & 0x01) << 27)
                + ((((Byte)redestiID >> 2) & 0x01) << 26)
                + ((((Byte)redestiID >> 1) & 0x01) << 25)
                + ((((Byte)redestiID >> 0) & 0x01) << 24)

                + ((((Byte)resourceID >> 4) & 0x01) << 23)
                + ((((Byte)resourceID >> 3) & 0x01) << 22)
                + ((((Byte)resourceID >> 2) & 0x01) << 21)
                + ((((Byte)resourceID >> 1) & 0x01) << 20)
                + ((((Byte)resourceID >> 0) & 0x01) << 19)

                + ((((Byte)recmd >> 2) & 0x01) << 18)
                + ((((Byte)recmd >> 1) & 0x01) << 17)
                + ((((Byte)recmd >> 0) & 0x01) << 16)
                + ((((Byte)index >> 7) & 0x01) << 15)
                + ((((Byte)index >> 6) & 0x01) << 14)
                + ((((Byte)index >> 5) & 0x01) << 13)
                + ((((Byte)index >> 4) & 0x01) << 12)
                + ((((Byte)index >> 3) & 0x01) << 11)
                + ((((Byte)index >> 2) & 0x01) << 10)
                + ((((Byte)index >> 1) & 0x01) << 9)
                + ((((Byte)index >> 0) & 0x01) << 8)
                + ((Byte)subindex);

            // parm_id_Rx uses the same layout but puts redestiID in bits 24-28, resourceID in
            // 19-23 and recmd in 16-18, and reuses the request's index and subindex.
            EbikeCommands_Logger.Trace(Convert.ToString(parm_id_Rx, 16)); // Check parm_id

            // The reply identifier is reversed the same way as the request identifier, so both are
            // passed lowest byte first.
            Byte[] idByte_Rx = Util.HexStringToByteArray(parm_id_Rx.ToString("X8"));
            Array.Reverse(idByte_Rx);

            // Unlike the PSP mode methods, this awaits PenetrateAsync, passing the request frame
            // and the reply identifier and returning its bytes.
            return await PenetrateAsync(TempList.ToArray(), idByte_Rx, progress, token);
        }
    }
}
