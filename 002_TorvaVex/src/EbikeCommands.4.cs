/*
 * Builds framed commands for the battery, display and controller, writes them to the shared
 * mySerialPort, and for many commands waits for the reply and reassembles it. An outgoing frame is
 * 0x3A 0x53 0x50, FC, FCC, a length field, the payload and a two-byte CRC. A reply starts 0x3A
 * 0x50 0x53 and has a one-byte payload length at offset 5, so the whole reply frame is that length
 * plus eight bytes. The public commands pass a payload and a send id and reply id, taken from
 * HardwareAndVersion's device tables, to TransmitAndCheckAckMitevik; it sends the frame and then
 * ReadDataMitevik polls, resends and stitches together a reply that spans several packets, while
 * TransmitAckCAN only sends. ReadErrorAsync is a separate poll that watches for error frames from
 * the controller and display, and the blocking send and poll paths are moved onto
 * Task.Factory.StartNew by their async wrappers.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        #region BatteryInPSPModeAsync電池busIn PSP模式-上傳-取得SECP

        /// <summary>
        /// Two exchanges in order: InPSPModeAsync sends the SetOutSECP request to the battery. Only
        /// when that acknowledgement ends in 0x00 does ReadMitevikSNAsync send a Get for
        /// GetPSPEnvironment and return its reassembled payload; otherwise the result is null and
        /// there is no second send.
        /// </summary>
        public async Task<byte[]> BatteryInPSPModeAsync(ProgressHandler progress, CancellationToken token)
        {
            var status = await InPSPModeAsync(Manufacturer_ID.Server, Manufacturer_ID.Battery, Manufacturer_CMD.Do,
                   Manufacturer_Index.InPSP, Manufacturer_SubIndex.SetOutSECP, progress, token);
            // A false status covers both a missing reply and a reply whose last byte is not 0x00,
            // so the null result does not tell the two apart.
            if (status)
                return await ReadMitevikSNAsync(Manufacturer_ID.Server, Manufacturer_ID.Battery, Manufacturer_CMD.Get,
                           Manufacturer_ID.Battery, Manufacturer_ID.Server, Manufacturer_CMD.Return,
                           Manufacturer_Index.InPSP, Manufacturer_SubIndex.GetPSPEnvironment, progress, token);
            else
                return null;
        }

        #endregion

        #region DisplayOutPSPModeAsync儀錶busOut PSP模式-授權授權完成-下傳-設定ECP

        /// <summary>儀錶busOut PSP模式-授權授權完成-下傳-設定ECP</summary>
        /// 0x0107
        /// <param name="token"></param>
        public async Task<byte[]> DisplayOutPSPModeAsync(ProgressHandler progress, CancellationToken token)
        {
            // The payload from DataStraem is the same one ControlOutPSPModeAsync and
            // setBootModeAsync send. Here it goes to entry 3 of DeviceTable_Reset, whose reCANId
            // is the id ReadDataMitevik matches replies against.
            var data = DataStraem.SetOutEnvironment();
            // Returns the stitched reply data, or null when no matching final packet arrives
            // within the three send rounds.
            return await TransmitAndCheckAckMitevikAsync(
                Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21,
                data, HardwareAndVersion.DeviceTable_Reset[3].CANId, HardwareAndVersion.DeviceTable_Reset[3].reCANId,
                progress, token);
        }
        #endregion

        #region ControlOutPSPModeAsync控制器busOut PSP模式-授權授權完成-下傳-設定ECP
        /// <summary>控制器busOut PSP模式-授權授權完成-下傳-設定ECP</summary>
        /// 0x0107
        /// <param name="token"></param>
        public async Task<byte[]> ControlOutPSPModeAsync(ProgressHandler progress, CancellationToken token)
        {
            // Same payload, FC and FCC as DisplayOutPSPModeAsync, but addressed to entry 0 of
            // DeviceTable_Reset, the entry the debug and discharge commands below also use.
            var data = DataStraem.SetOutEnvironment();
            return await TransmitAndCheckAckMitevikAsync(
                Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21,
                data, HardwareAndVersion.DeviceTable_Reset[0].CANId, HardwareAndVersion.DeviceTable_Reset[0].reCANId,
                progress, token);
        }
        #endregion

        #region BatteryOutPSPModeAsync電池busOut PSP模式-上傳-取得BECP
        /// <summary>電池busOut PSP模式-上傳-取得BECP</summary>
        /// 0x0106
        /// <param name="token"></param>
        public async Task<byte[]> BatteryOutPSPModeAsync(ProgressHandler progress, CancellationToken token)
        {//PTToOut
            // Mirror of BatteryInPSPModeAsync for leaving PSP mode: OutPSPModeAsync sends PTToOut
            // to the battery, and a Get for GetOutEnvironment follows only when that
            // acknowledgement ends in 0x00.
            var status = await OutPSPModeAsync(Manufacturer_ID.Server, Manufacturer_ID.Battery, Manufacturer_CMD.Do,
                                Manufacturer_Index.OutPSP, Manufacturer_SubIndex.PTToOut, progress, token);
            if (status)
                return await ReadMitevikSNAsync(
                    Manufacturer_ID.Server, Manufacturer_ID.Battery, Manufacturer_CMD.Get,
                    Manufacturer_ID.Battery, Manufacturer_ID.Server, Manufacturer_CMD.Return,
                    Manufacturer_Index.OutPSP, Manufacturer_SubIndex.GetOutEnvironment, progress, token);
            else
                return null;
        }
        #endregion

        #region OutBatteryModeAsync電池切換離開PSP等待模式
        /// <summary>電池切換離開PSP等待模式</summary>
        public async Task OutBatteryModeAsync(ProgressHandler progress, CancellationToken token)
        {
            // PenetrateAckAsync sends with FC 0x6 and FCC 0x21 through TransmitAckCAN, which
            // returns true once the write returns and lets port exceptions propagate. The trace
            // below therefore runs whenever the write completes, and no reply is read.
            var status = await PenetrateAckAsync(DataStraem.WriteLeavePSPWwaitingMode(), progress, token);
            if (status)
            {
                string log = string.Format(@"DataOutputDevices.Enable = false");
                EbikeCommands_Logger.Trace(log);
            }
            // Blocks the calling thread for 100 ms instead of awaiting a delay, so the returned
            // task completes only after this pause; the display and controller variants do the
            // same.
            System.Threading.Thread.Sleep(100);
        }
        #endregion

        #region OutDisplayModeAsync儀錶切換離開PSP等待模式
        /// <summary>儀錶切換離開PSP等待模式</summary>
        /// 0x3005
        public async Task OutDisplayModeAsync(ProgressHandler progress, CancellationToken token)
        {
            var data = DataStraem.WriteLeavePSPWwaitingMode();
            // Unlike the battery variant, this uses FC 0x5 and passes no send or reply id.
            // TransmitAckCAN builds the frame from FC, FCC and the payload alone and reads nothing
            // back.
            var status = await TransmitAckCANAsync(
                Manufacturer_EbikeFC.Type_0x5, Manufacturer_EbikeFCC.Type_0x21,
                data, progress, token);
            if (status)
            {
                string log = string.Format(@"DataOutputDevices.Enable = false");
                EbikeCommands_Logger.Trace(log);
            }
            System.Threading.Thread.Sleep(100);
        }
        #endregion

        #region OutControlModeAsync控制器切換離開PSP等待模式
        /// <summary>控制器切換離開PSP等待模式</summary>
        /// 0x3005
        public async Task OutControlModeAsync(ProgressHandler progress, CancellationToken token)
        {
            // Writes byte for byte the same frame as OutDisplayModeAsync, since FC, FCC and the
            // payload are identical and no device id is involved.
            var data = DataStraem.WriteLeavePSPWwaitingMode();
            var status = await TransmitAckCANAsync(
                Manufacturer_EbikeFC.Type_0x5, Manufacturer_EbikeFCC.Type_0x21,
                data, progress, token);
            if (status)
            {
                string log = string.Format(@"DataOutputDevices.Enable = false");
                EbikeCommands_Logger.Trace(log);
            }
            System.Threading.Thread.Sleep(100);
        }
        #endregion

        #region SetDebugInfoAsync設定除錯模式的功能資訊


        /// <summary>設定除錯模式的功能資訊</summary>
        public async Task<byte[]> SetDebugInfoAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // The caller builds the whole payload. FCC 0x21 gives it a two-byte length field, and
            // the reply is matched against entry 0 of DeviceTable_Reset. Returns the reassembled
            // reply data or null.
            return await TransmitAndCheckAckMitevikAsync(
                Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21,
                data, HardwareAndVersion.DeviceTable_Reset[0].CANId, HardwareAndVersion.DeviceTable_Reset[0].reCANId,
                progress, token);
        }


        #endregion

        #region GetDebugInfoAsync

        /// <summary>取得除錯模式的功能資訊</summary>
        public async Task<byte[]> GetDebugInfoAsync(ProgressHandler progress, CancellationToken token)
        {
            // FCC 0x20 takes the variable-width length branch in TransmitAndCheckAckMitevik. A
            // 6-byte payload is framed with the single length byte 0x06, not the 0x06 0x00 pair an
            // FCC 0x21 frame would carry, and the reply must also carry FCC 0x20.
            return await TransmitAndCheckAckMitevikAsync(
                Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x20,
                DataStraem.GetDebugInfo(), HardwareAndVersion.DeviceTable_Reset[0].CANId, HardwareAndVersion.DeviceTable_Reset[0].reCANId,
                progress, token);
        }

        #endregion

        #region SetDischargeModeAsync設定是否為試車模式

        /// <summary>設定是否為試車模式-開啟-取消 DCON-DCOF</summary>
        public async Task<byte[]> SetDischargeModeAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // Routed exactly like SetDebugInfoAsync; only the caller's payload tells the two
            // apart.
            return await TransmitAndCheckAckMitevikAsync(
                Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21,
                data, HardwareAndVersion.DeviceTable_Reset[0].CANId, HardwareAndVersion.DeviceTable_Reset[0].reCANId,
                progress, token);
        }

        #endregion

        #region SetSwitchDischargeAsync設定是否為切換試車模式

        /// <summary>設定是否為切換試車模式-開啟-取消 DopenWirelessON-DclsWirelessOFF</summary>
        public async Task<byte[]> SetSwitchDischargeAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // Differs from SetDischargeModeAsync only in its ids: the send id and reply id come
            // from entry 0 of DeviceTable_Inspect instead of DeviceTable_Reset.
            return await TransmitAndCheckAckMitevikAsync(
                  Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21,
                 data, HardwareAndVersion.DeviceTable_Inspect[0].CANId, HardwareAndVersion.DeviceTable_Inspect[0].reCANId,
                  progress, token);
        }
        #endregion

        #region ReadError錯誤輪詢

        #region ReadError迴圈判斷錯誤，隔100ms一次

        /// <summary>錯誤輪詢
        ///     判斷三個裝置是錯誤如果三個錯誤就不管
        ///     自己上傳的ACK給現在為true和自己上傳的ACK給23為true回傳列表裏面將2 3 結果做回傳
        /// </summary>
        public async Task<SortedList<Manufacturer_ID, bool>> ReadError(ProgressHandler progress, CancellationToken token)
        {
            SortedList<Manufacturer_ID, bool> result = new SortedList<Manufacturer_ID, bool>();
            result.Add(Manufacturer_ID.Control, false);
            result.Add(Manufacturer_ID.Display, false);
            // Collects the reply id of every DeviceTable_Inspect entry and runs the synchronous
            // poll on a task. It passes null progress and CancellationToken.None instead of this
            // method's arguments, so the poll runs until both devices report an error or its 50
            // rounds end.
            return await Task.Factory.StartNew(() => ReadErrorAsync(HardwareAndVersion.DeviceTable_Inspect.Select(v => v.reCANId).ToList(), null, System.Threading.CancellationToken.None));
        }

        /// <summary>錯誤輪詢
        ///     判斷三個裝置是錯誤如果三個錯誤就不管
        ///     自己上傳的ACK給現在為true和自己上傳的ACK給23為true回傳列表裏面將2 3 結果做回傳
        /// </summary>
        public SortedList<Manufacturer_ID, bool> ReadErrorAsync(List<byte[]> reCANId, ProgressHandler progress, CancellationToken token)
        {
            // Both flags start false. SortedList keeps them ordered by Manufacturer_ID value, and
            // because only the controller and display entries exist, a reply id for any other
            // device is scanned but changes nothing.
            SortedList<Manufacturer_ID, bool> result = new SortedList<Manufacturer_ID, bool>();
            result.Add(Manufacturer_ID.Control, false);
            result.Add(Manufacturer_ID.Display, false);

            // The port is shared with the send paths and is opened here on first use; the 10/90
            // progress split is reported only when that open happens.
            if (!mySerialPort.IsOpen)
            {
                if (progress != null)
                {
                    progress.Split(10, 90);
                    progress.Report("ReceiveData");
                }
                mySerialPort.Open();
            }
            int readLength = 0;
            List<byte> allByte = new List<byte>();
            byte[] receiveData = null;
            // Fifty polls, each followed by a 100 ms sleep, give roughly five seconds before the
            // flags are returned as they stand.
            for (var time = 1; time < 51; time++)
            {
                // BytesToRead may be zero; an empty array is then read and the bytes gathered so
                // far are scanned again.
                var length = mySerialPort.BytesToRead;
                var readData = new byte[length];
                mySerialPort.Read(readData, 0, length);

                EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(readData));

                // The buffer is never cleared between polls, so readLength always equals
                // allByte.Count. Every poll rescans from index 0, and a frame already seen is
                // evaluated again.
                readLength += length;
                allByte.AddRange(readData);
                // For each reply id the scan tries every offset as a frame start, so one frame is
                // matched by each id whose four bytes it carries.
                foreach (var cid in reCANId)
                {
                    for (int i = 0; i < readLength; i++)
                    {
                        try
                        {
                            // Unlike ReadDataMitevik, this requires all four bytes 6-9 to equal
                            // the reply ID and does not check FC or FCC.
                            if (allByte[i] != 0x3A || allByte[i + 1] != 0x50 || allByte[i + 2] != 0x53) continue;
                            // Bytes 6 to 9 are the first four payload bytes, and cid[3] is the
                            // byte the checks below compare with the Manufacturer_ID values to
                            // tell the device apart.
                            if (
                                allByte[i + 6] != cid[0] ||
                                allByte[i + 7] != cid[1] ||
                                allByte[i + 8] != cid[2] ||
                                allByte[i + 9] != cid[3]
                                )
                                continue;

                            // A reply frame is six header bytes, then the payload whose length
                            // sits at offset 5, then two CRC bytes; a length of 5 gives 13 bytes.
                            // The allocated array is replaced at once by the Take result, which is
                            // shorter when the frame has not fully arrived.
                            var realData = new byte[allByte[i + 5] + 8];
                            realData = allByte.Skip(i).Take(realData.Length).ToArray();
                            receiveData = new byte[realData[5]];

                            // The CRC string is built last byte first, which reverses the order
                            // the send side writes. If CRCSUM gives "1A2B", the frame ends 0x2B
                            // 0x1A, and this rebuilds "1A2B".
                            string receiveCRC = realData[realData.Length - 1].ToString("X2") + realData[realData.Length - 2].ToString("X2");
                            // The CRC covers everything except the leading 0x3A and the two CRC
                            // bytes; for a 13-byte frame that is 10 bytes from index 1.
                            byte[] crcCode = new byte[realData.Length - 3];
                            System.Array.Copy(realData, 1, crcCode, 0, crcCode.Length);
                            string tempCRC = Util.CRCSUM(crcCode, crcCode.Length);
                            // On a mismatch receiveData holds the raw frame but neither flag
                            // changes. The frame is ignored now and looked at again on the next
                            // poll.
                            if (receiveCRC != tempCRC)
                            { //封包長度解錯誤
                                receiveData = realData;
                            }
                            else
                            {
                                // A zero length becomes a single 0x00, so the last-byte test below
                                // reads it as no error instead of indexing an empty array.
                                if (realData[5] == 0x00)
                                {
                                    receiveData = new byte[] { 0x00 };
                                }
                                else
                                    System.Array.Copy(realData, 6, receiveData, 0, realData[5]);

                                EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(receiveData));
                                // The error code is the last payload byte; any non-zero value sets
                                // the flag for the device named by cid[3].
                                if (cid[3] == (byte)Manufacturer_ID.Control)
                                {
                                    if (receiveData[receiveData.Length - 1] != 0)
                                    {
                                        EbikeCommands_Logger.Error("ControlID:" + Util.ByteArrayToHexString(cid));
                                        result[Manufacturer_ID.Control] = true;
                                        // Returns early only once both devices have reported. With
                                        // one flag set, scanning goes on through all 50 polls.
                                        if (result[Manufacturer_ID.Display])
                                            return result;
                                    }
                                }
                                else if (cid[3] == (byte)Manufacturer_ID.Display)
                                {
                                    if (receiveData[receiveData.Length - 1] != 0)
                                    {
                                        EbikeCommands_Logger.Error("DisplayID:" + Util.ByteArrayToHexString(cid));
                                        result[Manufacturer_ID.Display] = true;
                                        if (result[Manufacturer_ID.Control])
                                            return result;
                                    }
                                }
                            }

                        }
                        catch
                        {
                            // An incomplete frame at the end of the buffer throws while being
                            // indexed or copied. Setting i to readLength ends the scan for this
                            // id; the next id, and the next poll, start again from index 0.
                            i = readLength;
                        }
                    }
                }

                // time never reaches 51 inside the loop, so a sleep follows every poll, the last
                // one included.
                if (time < 51)
                    Thread.Sleep(100);
            }
            // A true entry means at least one CRC-valid frame from that device ended in a non-zero
            // byte during the polling.
            return result;

        }
        #endregion

        #endregion

        #region InPSPModeAsync
        /// <summary>InPSPMode</summary>
        /// <param name="token"></param>
        public async Task<bool> InPSPModeAsync(ProgressHandler progress, CancellationToken token)
        {
            // Default entry point: sends SetCAN under the InPSP index from the server to the
            // battery and reports whether the acknowledgement's last byte is 0x00.
            return await InPSPModeAsync(Manufacturer_ID.Server, Manufacturer_ID.Battery, Manufacturer_CMD.Do,
                                        Manufacturer_Index.InPSP, Manufacturer_SubIndex.SetCAN, progress, token);
        }



        /// <summary>InPSPMode</summary>
        /// <param name="token"></param>
        async Task<bool> InPSPModeAsync(Manufacturer_ID sourceID, Manufacturer_ID destiID, Manufacturer_CMD cmd,
                                          Manufacturer_Index index, Manufacturer_SubIndex subindex, ProgressHandler progress, CancellationToken token)
        {
            // The inner payload is source, destination, command, index and subindex, one byte
            // each, followed by the bytes Util makes from the characters of "usr". Each enum value
            // must fit in a byte, or Convert.ToByte throws OverflowException.
            var data = new List<byte>();
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(sourceID)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(destiID)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(cmd)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(index)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(subindex)));
            data.AddRange((Util.HexStringToByteArray(Util.CharArrayToHexString("usr".ToCharArray()))));//暫時設定Authen

            // The inner CRC drops the first byte and the last two; for an 8-byte list it covers
            // the 5 bytes at indices 1 to 5.
            var realdata = new byte[data.ToArray().Length - 3];
            System.Array.Copy(data.ToArray(), 1, realdata, 0, realdata.Length);
            string CRC = Util.CRCSUM(realdata, realdata.Length);

            // The inner CRC is appended with its second byte pair first, the same order the outer
            // frame uses. The payload thus carries its own CRC, and TransmitAndCheckAckMitevik
            // adds a second CRC over the whole frame.
            data.AddRange((Util.HexStringToByteArray(CRC.Substring(2, 2) + CRC.Substring(0, 2))));
            var byteCommand = PCANBasic.Create1FF42602(data.ToArray());

            // The send id is always entry 0 of DeviceTable_Reset; only the reply id depends on the
            // destination.
            var byteCANID = HardwareAndVersion.DeviceTable_Reset[0].CANId;
            byte[] byteReCANID;
            // Battery, display and controller take entries 0, 1 and 2 of DeviceTable_Inspect. Any
            // other destination returns false before anything is written to the port.
            switch (destiID)
            {
                case Manufacturer_ID.Battery:
                    byteReCANID = HardwareAndVersion.DeviceTable_Inspect[0].reCANId;
                    break;
                case Manufacturer_ID.Display:
                    byteReCANID = HardwareAndVersion.DeviceTable_Inspect[1].reCANId;
                    break;
                case Manufacturer_ID.Control:
                    byteReCANID = HardwareAndVersion.DeviceTable_Inspect[2].reCANId;
                    break;
                default:
                    return false;
            }
            // The synchronous send and read run on a pool thread. Success needs a non-empty
            // reassembled reply whose last byte is 0x00, so a timeout (null) and a non-zero status
            // byte both give false. Exceptions from the read, cancellation included, surface
            // unwrapped through await.
            return await Task.Factory.StartNew(() =>
            {
                var receiveData = TransmitAndCheckAckMitevik(Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21, data.ToArray(), byteCANID, byteReCANID, progress, token);
                var status = receiveData != null && receiveData.Count() > 0 && receiveData[receiveData.Length - 1] == 0x00 ? true : false;
                return status;
            });
        }

        #endregion

        #region OutPSPModeAsync
        /// <summary>OutPSPMode</summary>
        /// <param name="token"></param>
        public async Task<bool> OutPSPModeAsync(ProgressHandler progress, CancellationToken token)
        {
            // Default entry point: GoReg with the Authorize subindex under OutPSP, from the server
            // to the battery.
            return await OutPSPModeAsync(Manufacturer_ID.Server, Manufacturer_ID.Battery, Manufacturer_CMD.GoReg,
                                        Manufacturer_Index.OutPSP, Manufacturer_SubIndex.Authorize, progress, token);
        }

        /// <summary>OutPSPMode</summary>
        /// <param name="token"></param>
        async Task<bool> OutPSPModeAsync(Manufacturer_ID sourceID, Manufacturer_ID destiID, Manufacturer_CMD cmd,
                                           Manufacturer_Index index, Manufacturer_SubIndex subindex, ProgressHandler progress, CancellationToken token)
        {
            var data = new List<byte>();
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(sourceID)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(destiID)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(cmd)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(index)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(subindex)));
            data.AddRange((Util.HexStringToByteArray(Util.CharArrayToHexString("usr".ToCharArray()))));//暫時設定Authen

            var realdata = new byte[data.ToArray().Length - 3];
            System.Array.Copy(data.ToArray(), 1, realdata, 0, realdata.Length);
            string CRC = Util.CRCSUM(realdata, realdata.Length);

            data.AddRange((Util.HexStringToByteArray(CRC.Substring(2, 2) + CRC.Substring(0, 2))));
            var byteCommand = PCANBasic.Create1FF42602(data.ToArray());

            var byteCANID = HardwareAndVersion.DeviceTable_Reset[0].CANId;
            byte[] byteReCANID;
            switch (destiID)
            {
                case Manufacturer_ID.Battery:
                    byteReCANID = HardwareAndVersion.DeviceTable_Inspect[0].reCANId;
                    break;
                case Manufacturer_ID.Display:
                    byteReCANID = HardwareAndVersion.DeviceTable_Inspect[1].reCANId;
                    break;
                case Manufacturer_ID.Control:
                    byteReCANID = HardwareAndVersion.DeviceTable_Inspect[2].reCANId;
                    break;
                default:
                    return false;
            }
            return await Task.Factory.StartNew(() =>
            {
                // Unlike InPSPModeAsync, this goes through the async wrapper and blocks on Result
                // inside another pool task. Two threads are held for the exchange, and any
                // exception, cancellation included, arrives wrapped in AggregateException.
                var receiveData = TransmitAndCheckAckMitevikAsync(Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21, data.ToArray(), byteCANID, byteReCANID, progress, token).Result;
                var status = receiveData != null && receiveData.Count() > 0 && receiveData[receiveData.Length - 1] == 0x00 ? true : false;
                return status;
            });
        }

        #endregion

        #region ReadMitevikDataAsync
        /// <summary>更改此顯示器接受的配對和控制依傳送的ID加上配對對象送出的ID</summary>
        public async Task<byte[]> ReadMitevikSNAsync(Manufacturer_ID sourceID, Manufacturer_ID destiID, Manufacturer_CMD cmd,
                                                      Manufacturer_ID resourceID, Manufacturer_ID redestiID, Manufacturer_CMD recmd,
                                                      Manufacturer_Index index, Manufacturer_SubIndex subindex, ProgressHandler progress, CancellationToken token)
        {
            // Builds the same five-byte inner payload as the PSP helpers but without the "usr"
            // bytes, then sends it and returns the reassembled reply.
            var data = new List<byte>();
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(sourceID)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(destiID)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(cmd)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(index)));
            data.Add(System.Convert.ToByte(System.Convert.ToInt32(subindex)));

            // For the five-byte list the inner CRC covers only indices 1 and 2, the destination
            // and command bytes.
            var realdata = new byte[data.ToArray().Length - 3];
            System.Array.Copy(data.ToArray(), 1, realdata, 0, realdata.Length);
            string CRC = Util.CRCSUM(realdata, realdata.Length);

            data.AddRange((Util.HexStringToByteArray(CRC.Substring(2, 2) + CRC.Substring(0, 2))));
            var byteCommand = PCANBasic.Create1FF42602(data.ToArray());
            var byteCANID = HardwareAndVersion.DeviceTable_Reset[0].CANId;
            var byteReCANID = new byte[] { 0x00, (byte)recmd, (byte)index, (byte)resourceID };
            // Display and controller take both ids from entries 1 and 2 of DeviceTable_Reset;
            // every other destination, the battery included, uses entry 0.
            if (destiID == Manufacturer_ID.Display)
            {
                byteCANID = HardwareAndVersion.DeviceTable_Reset[1].CANId;
                byteReCANID = HardwareAndVersion.DeviceTable_Reset[1].reCANId;
            }
            else if (destiID == Manufacturer_ID.Control)
            {
                byteCANID = HardwareAndVersion.DeviceTable_Reset[2].CANId;
                byteReCANID = HardwareAndVersion.DeviceTable_Reset[2].reCANId;
            }
            else
            {
                byteCANID = HardwareAndVersion.DeviceTable_Reset[0].CANId;
                byteReCANID = HardwareAndVersion.DeviceTable_Reset[0].reCANId;
            }
            // Blocks on Result inside the task, so errors arrive as AggregateException. The result
            // is the stitched data bytes, or null once the three send rounds time out.
            return await Task.Factory.StartNew(() =>
            {
                return TransmitAndCheckAckMitevikAsync(Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21, data.ToArray(), byteCANID, byteReCANID, progress, token).Result;
            });
        }
        #endregion

        #region PenetrateMitevikAsync穿透帶Ack
        /// <summary>穿透 傳送CAN後判斷手環有無Ack</summary>
        /// <param name="data">傳送Bytes</param>
        /// <param name="CANid">將哪個CANID上傳</param>
        /// <param name="reCANid">ReCanId迴圈判斷有傳送就送出對象</param>
        private async Task<byte[]> PenetrateMitevikAsync(byte[] data, byte[] CANid, byte[] reCANid, ProgressHandler progress, CancellationToken token)
        {
            // Fixes FC 0x6 and FCC 0x21, so the frame carries a two-byte length, and returns
            // whatever ReadDataMitevik reassembles.
            return await TransmitAndCheckAckMitevikAsync(
                Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21,
                data, CANid, reCANid, progress, token);
        }
        #endregion

        #region TransmitAndCheckAckMitevikAsync傳送指令檢查是否有ACK

        async Task<byte[]> TransmitAndCheckAckMitevikAsync(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC,
                                                           byte[] data, byte[] CANid, byte[] reCANid, ProgressHandler progress, CancellationToken cancelToken)
        {
            // The token is not given to StartNew; it only takes effect through
            // ThrowIfCancellationRequested in ReadDataMitevik, after the frame has been sent.
            return await Task.Factory.StartNew(() => TransmitAndCheckAckMitevik(FC, FCC, data, CANid, reCANid, progress, cancelToken));
        }

        byte[] TransmitAndCheckAckMitevik(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC,
                                          byte[] data, byte[] CANid, byte[] reCANid, ProgressHandler progress, CancellationToken cancelToken)
        {
            // Opens the shared port on first use; the 10/90 progress split is reported only on
            // that open.
            if (!mySerialPort.IsOpen)
            {
                if (progress != null)
                {
                    progress.Split(10, 90);
                    progress.Report("SendData");
                }
                mySerialPort.Open();
            }
            EbikeCommands_Logger.Trace(FC.ToString() + FCC.ToString());
            List<byte> CMDArray = new List<byte>();
            // Command frames start 0x3A 0x53 0x50, while ReadDataMitevik and ReadErrorAsync look
            // for replies starting 0x3A 0x50 0x53.
            CMDArray.Add(0x3A);
            CMDArray.Add(0x53);
            CMDArray.Add(0x50);
            CMDArray.Add(System.Convert.ToByte(FC));
            CMDArray.Add(System.Convert.ToByte(FCC));
            // FCC 0x21 and 0x31 always get a two-byte length from BitConverter in machine byte
            // order; on a little-endian machine a length of 300 becomes 0x2C 0x01. Other FCC
            // values get one byte up to 255, two bytes up to 65535 and four bytes beyond that, so
            // the width of the field depends on the payload size.
            if (FCC == Manufacturer_EbikeFCC.Type_0x21 || FCC == Manufacturer_EbikeFCC.Type_0x31)
            {
                //總長度
                CMDArray.AddRange(BitConverter.GetBytes((ushort)data.Length));

            }
            else
            {
                //資料長度
                if (data.Length >= 0 && data.Length <= 255)
                    CMDArray.Add((byte)data.Length);
                else if (data.Length > 255 && data.Length <= 65535)
                    CMDArray.AddRange(BitConverter.GetBytes((ushort)data.Length));
                else
                    CMDArray.AddRange(BitConverter.GetBytes(data.Length));
            }

            CMDArray.AddRange(data);


            byte[] realreadData;
            realreadData = new byte[CMDArray.Count - 1];
            System.Array.Copy(CMDArray.ToArray(), 1, realreadData, 0, realreadData.Length);
            // The CRC span starts after 0x3A and runs to the end of the data. For example, 4 data
            // bytes after a two-byte length give 10 bytes from 0x53 onward.
            string CRC = Util.CRCSUM(realreadData, realreadData.Length);


            // The CRC string's second byte pair is written first, so "1A2B" goes out as 0x2B 0x1A,
            // the order both reply parsers reverse.
            CMDArray.AddRange(Util.HexStringToByteArray(CRC.Substring(2, 2) + CRC.Substring(0, 2)));
            EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(CMDArray.ToArray()));
            mySerialPort.Write(CMDArray.ToArray(), 0, CMDArray.ToArray().Length);
            // Waits 100 ms before the first poll. The whole command list is passed on because
            // ReadDataMitevik compares reply FC and FCC with its bytes 3 and 4 and writes it again
            // after a timeout.
            Thread.Sleep(100);

            return ReadDataMitevik(CMDArray, reCANid, progress, cancelToken);
        }
        #endregion

        #region ReadDataBafang讀取資訊等待ACK封包不穿鞋且讀取資訊資料到多筆

        /// <summary>
        /// Polls for a reply in up to three rounds of 30 polls each, sleeping 100 ms after each
        /// poll and resending the command between rounds. It reassembles a reply spread over
        /// several packets: a head packet with 0x60 0x2C in id bytes 1 and 2 gives the total
        /// length, 0x2D packets carry eight data bytes each, and a 0x2E packet ends the reply.
        /// Returns only the collected data bytes, or null when no final packet was matched.
        /// </summary>
        private byte[] ReadDataMitevik(List<byte> sendHexData, byte[] reCANid, ProgressHandler progress, CancellationToken token)
        {
            var preReCANid = reCANid;
            byte[] receiveData = null;
            // retryCount records the round that succeeded and sizes the progress split at the end;
            // it stays 1 on failure.
            int retryCount = 1;
            int receiveLength = 0;
            List<byte> receiveAllByte = new List<byte>();
            int sequence = 0;
            List<byte> receiveByte = new List<byte>();
            int lastnumber = 0;
            int SNumber = 0;
            bool IsSuccess = false;
            bool firstFlag = true;
            bool secondFlag = true;
            for (var time = 1; time < 4; time++)
            {
                // Each round starts with an empty buffer, so bytes received before a resend are
                // dropped and the reply must arrive complete within one round.
                receiveLength = 0;
                receiveAllByte = new List<byte>();
                for (var retryTime = 1; retryTime < 31; retryTime++)
                {
                    // A cancelled token ends the wait with OperationCanceledException.
                    token.ThrowIfCancellationRequested();
                    // Every poll rescans the whole buffer from its first packet, so the steps start
                    // over: reCANid is a fresh copy of the caller's id (the steps change it, and the
                    // caller's is HardwareAndVersion's table), and the packets gathered are dropped.
                    firstFlag = true;
                    secondFlag = true;
                    reCANid = preReCANid.ToArray();
                    sequence = 0;
                    SNumber = 0;
                    receiveByte = new List<byte>();
                    // Reads whatever bytes are waiting, possibly none, and appends them, so a
                    // frame split across polls is joined before the rescan.
                    var readLength = mySerialPort.BytesToRead;
                    var readData = new byte[readLength];
                    mySerialPort.Read(readData, 0, readLength);
                    EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(readData));
                    receiveLength += readLength;
                    receiveAllByte.AddRange(readData);
                    for (var i = 0; i < receiveLength; i++)
                    {
                        try
                        {

                            // A candidate must start 0x3A 0x50 0x53 and repeat the FC and FCC of
                            // the command that was sent.
                            if (receiveAllByte[i] != 0x3A || receiveAllByte[i + 1] != 0x50) continue;
                            if (receiveAllByte[i + 2] != 0x53 ||
                                receiveAllByte[i + 3] != sendHexData.ToArray()[3] ||
                                receiveAllByte[i + 4] != sendHexData.ToArray()[4]) continue;

                            // Bytes 7 to 9 must match the currently expected id, and byte 6 is
                            // left to the check below. The steps rewrite reCANid, so once the head
                            // packet is taken, later packets are matched in the 0x00 0x2D or 0x00
                            // 0x2E form.
                            if (
                                 receiveAllByte[i + 7] != reCANid[1] ||
                                 receiveAllByte[i + 8] != reCANid[2] ||
                                 receiveAllByte[i + 9] != reCANid[3]
                                )
                                continue;

                            // Same framing as in ReadErrorAsync: the payload length at offset 5
                            // plus eight bytes gives the frame length, and Take returns fewer
                            // bytes while the frame is still incomplete.
                            var realData = new byte[receiveAllByte[i + 5] + 8];
                            realData = receiveAllByte.Skip(i).Take(realData.Length).ToArray();
                            receiveData = new byte[realData[5]];


                            string receiveCRC = realData[realData.Length - 1].ToString("X2") + realData[realData.Length - 2].ToString("X2");
                            byte[] crcCode = new byte[realData.Length - 3];
                            System.Array.Copy(realData, 1, crcCode, 0, crcCode.Length);
                            string tempCRC = Util.CRCSUM(crcCode, crcCode.Length);
                            // On a CRC mismatch receiveData keeps the raw frame but no step is
                            // taken, so the packet is skipped.
                            if (receiveCRC != tempCRC)
                            { //封包長度解錯誤
                                receiveData = realData;
                            }
                            else
                            {

                                // A zero-length payload becomes a single 0x00. The id check below
                                // then throws when it reads receiveData[1], and the catch ends
                                // this scan.
                                if (realData[5] == 0x00)
                                {
                                    receiveData = new byte[] { 0x00 };
                                }
                                else
                                    System.Array.Copy(realData, 6, receiveData, 0, realData[5]);

                                EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(receiveData));
                                // The first four payload bytes must equal the expected id. Byte 0
                                // is compared only while firstFlag is true, that is until the head
                                // packet has been taken; after that, the branches below keep the
                                // packet number in reCANid[0].
                                if ((receiveData[0] == reCANid[0] || firstFlag == false) &
                                    receiveData[1] == reCANid[1] &&
                                    receiveData[2] == reCANid[2] &&
                                    receiveData[3] == reCANid[3]
                                   )
                                {
                                    // tempData is the payload after the four id bytes. No step
                                    // below copies tempData[0]; each packet's data starts at
                                    // tempData[1].
                                    var tempData = new byte[receiveData.Length - 4];
                                    Buffer.BlockCopy(receiveData, 4, tempData, 0, tempData.Length);

                                    EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(tempData));
                                    //第一次讀
                                    if (reCANid[1] == 0x60 && reCANid[2] == 0x2C && firstFlag)
                                    {
                                        // The length in tempData[1] is rounded up to whole
                                        // eight-byte packets: 20 gives remainder 4 and lastnumber
                                        // 3, while 16 gives exactly 2.
                                        var remainder = tempData[1] % 8;
                                        //取得要看幾次
                                        lastnumber = remainder != 0 ? (tempData[1] / 8) + 1 : (tempData[1] / 8);
                                        // From here on, replies are expected with 0x00 in id byte
                                        // 1 and 0x2D in id byte 2.
                                        reCANid[1] = 0x00;
                                        //一個封包就結束
                                        reCANid[2] = 0x2D;
                                        // With lastnumber 1 or 0 no 0x2D packets are expected. The
                                        // next match must be the 0x2E packet, and id byte 0 is set
                                        // to 0 because SNumber and sequence are still 0.
                                        if (sequence >= (lastnumber - 1))
                                        {
                                            reCANid[0] = (byte)(SNumber + sequence);
                                            //兩個封包結束
                                            reCANid[2] = 0x2E;
                                        }

                                        firstFlag = false;
                                    }
                                    else if (reCANid[2] == 0x2D && secondFlag)
                                    {
                                        // The first data packet's own id byte 0 becomes SNumber,
                                        // the base for numbering. Its eight data bytes are kept
                                        // and reCANid[0] advances to SNumber + 1, wrapping at 256
                                        // through the byte cast (250 + 10 gives 4).
                                        SNumber = receiveData[0];
                                        var subByte = new byte[8];
                                        System.Buffer.BlockCopy(tempData, 1, subByte, 0, subByte.Length);
                                        receiveByte.AddRange(subByte);
                                        sequence += 1;
                                        reCANid[0] = (byte)(SNumber + sequence);
                                        secondFlag = false;
                                        // With lastnumber 3, the first 0x2D packet makes sequence
                                        // 1 and the second makes it 2, which switches to 0x2E; the
                                        // 0x2E packet then completes 8 + 8 + the rest.
                                        if (sequence == (lastnumber - 1))
                                        {
                                            reCANid[2] = 0x2E;
                                        }
                                    }
                                    else if (reCANid[2] == 0x2D && reCANid[0] == (byte)(SNumber + sequence))
                                    {
                                        var subByte = new byte[8];
                                        System.Buffer.BlockCopy(tempData, 1, subByte, 0, subByte.Length);
                                        receiveByte.AddRange(subByte);
                                        sequence += 1;
                                        reCANid[0] = (byte)(SNumber + sequence);

                                        if (sequence == (lastnumber - 1))
                                        {
                                            reCANid[2] = 0x2E;
                                        }
                                    }
                                    else if (reCANid[2] == 0x2E && reCANid[0] == (byte)(SNumber + sequence))
                                    {
                                        // The closing packet contributes every byte after
                                        // tempData[0], not a fixed eight.
                                        var subByte = new byte[tempData.Length - 1];
                                        System.Buffer.BlockCopy(tempData, 1, subByte, 0, subByte.Length);
                                        receiveByte.AddRange(subByte);
                                        IsSuccess = true;
                                        retryCount = time;
                                        // Setting time, retryTime and i to their limits ends all
                                        // three loops after this match. No further sleep or resend
                                        // happens, and only the final else, which overwrites
                                        // receiveData with the raw buffer, runs before the return.
                                        time = 3;
                                        retryTime = 31;
                                        i = receiveLength;
                                    }


                                }
                            }

                        }
                        catch
                        {
                            // Any exception, such as indexing past a frame that has not fully
                            // arrived, ends this scan. The next poll rescans from the start with
                            // the steps reset. Cancellation is checked outside the try, so this
                            // catch does not swallow it.
                            i = receiveLength;
                        }
                    }
                    // Sleeps after polls 1 to 29; the 30th poll goes straight on to the resend or
                    // the final else.
                    if (retryTime < 31)
                        Thread.Sleep(100);
                }



                //timeout資料過長retry直到誒
                if (time < 3)
                {
                    // Resends the same frame after rounds 1 and 2, so the device receives the
                    // command at most three times in all.
                    EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));
                    mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.Count);
                    Thread.Sleep(100);
                }
                else
                {
                    // After the third round the raw buffer is kept only for the error log below.
                    receiveData = receiveAllByte.ToArray();
                }
            }

            if (progress != null)
            {
                // The split reflects the round that succeeded: round 1 gives 100/0, round 2 gives
                // 50/50 and round 3 gives 33/67. A failure leaves retryCount at 1.
                int p1 = 100 / retryCount, p2 = 100 - p1;
                progress.Split(p1, p2);
                progress.Report(" Retry: " + retryCount);
            }
            // The result holds only the data bytes collected from the 0x2D and 0x2E packets, with
            // no ids, header or CRC.
            if (IsSuccess)
                return receiveByte.ToArray();
            else
            {
                EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(receiveData));
                return null;
            }

        }

        #endregion

        #region PenetrateAckAsync穿透帶Ack
        /// <summary>穿透帶Ack</summary>
        /// <param name="data">傳送Bytes</param>
        ///     data A送出判斷Ack_data下載完成也可再直接下Data B
        private async Task<bool> PenetrateAckAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // Send-only counterpart of PenetrateMitevikAsync: FC 0x6 and FCC 0x21, and the task
            // completes once the frame is written, with no reply check.
            return await TransmitAckCANAsync(Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21, data, progress, token);
        }
        #endregion

        #region TransmitAckCANAsync傳送指令檢查是否有ACK

        async Task<bool> TransmitAckCANAsync(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC,
                                              byte[] data, ProgressHandler progress, CancellationToken cancelToken)
        {
            // Moves the blocking open and write onto a pool thread; the token is passed along but
            // not checked on this path.
            return await Task.Factory.StartNew(() => TransmitAckCAN(FC, FCC, data, progress, cancelToken));
        }

        /// <summary>
        /// Builds the frame exactly as TransmitAndCheckAckMitevik does, including the length rules
        /// and the swapped CRC order. It takes no CAN ids, does not wait and reads nothing from the
        /// port.
        /// </summary>
        bool TransmitAckCAN(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC,
                                          byte[] data, ProgressHandler progress, CancellationToken cancelToken)
        {
            if (!mySerialPort.IsOpen)
            {
                if (progress != null)
                {
                    progress.Split(10, 90);
                    progress.Report("SendData");
                }
                mySerialPort.Open();
            }
            EbikeCommands_Logger.Trace(FC.ToString() + FCC.ToString());
            List<byte> CMDArray = new List<byte>();
            CMDArray.Add(0x3A);
            CMDArray.Add(0x53);
            CMDArray.Add(0x50);
            CMDArray.Add(System.Convert.ToByte(FC));
            CMDArray.Add(System.Convert.ToByte(FCC));
            if (FCC == Manufacturer_EbikeFCC.Type_0x21 || FCC == Manufacturer_EbikeFCC.Type_0x31)
            {
                //總長度
                CMDArray.AddRange(BitConverter.GetBytes((ushort)data.Length));

            }
            else
            {
                //資料長度
                if (data.Length >= 0 && data.Length <= 255)
                    CMDArray.Add((byte)data.Length);
                else if (data.Length > 255 && data.Length <= 65535)
                    CMDArray.AddRange(BitConverter.GetBytes((ushort)data.Length));
                else
                    CMDArray.AddRange(BitConverter.GetBytes(data.Length));
            }

            CMDArray.AddRange(data);


            byte[] realreadData;
            realreadData = new byte[CMDArray.Count - 1];
            System.Array.Copy(CMDArray.ToArray(), 1, realreadData, 0, realreadData.Length);
            string CRC = Util.CRCSUM(realreadData, realreadData.Length);


            CMDArray.AddRange(Util.HexStringToByteArray(CRC.Substring(2, 2) + CRC.Substring(0, 2)));
            EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(CMDArray.ToArray()));
            mySerialPort.Write(CMDArray.ToArray(), 0, CMDArray.ToArray().Length);
            // True is the only return value; a failed open or write surfaces as an exception
            // instead.
            return true;
        }
        #endregion

        /// <summary>強制設定電阻成開門狀態</summary>
        /// 0x2160
        public async Task setBootModeAsync(byte[] CANId, ProgressHandler progress, CancellationToken token)
        {
            // Sends the DataStraem.SetOutEnvironment payload the Out PSP commands also use, but
            // through the send-only path with FC 0x6 and FCC 0x21, so the task ends as soon as the
            // bytes are written.
            var data = DataStraem.SetOutEnvironment();
            await TransmitAckCANAsync(Manufacturer_EbikeFC.Type_0x6, Manufacturer_EbikeFCC.Type_0x21,
                                                data, progress, token);
        }

    }
}
