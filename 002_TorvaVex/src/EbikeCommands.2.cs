/*
 * Builds command frames, sends them to an e-bike over the serial port and picks the matching
 * replies out of the received bytes. An outgoing frame is 0x3A, 0x53, 0x50, FC, FCC, a length
 * field, the data and two checksum bytes. A reply is recognised by 0x3A, 0x50, 0x53, the echoed FC
 * and FCC, a one-byte payload length at offset 5 and a checksum over every byte between the start
 * byte and the checksum. The public wrappers choose FC and FCC values and hand off to shared
 * send-and-read helpers; the CAN helpers run their blocking exchange on the thread pool through
 * Task.Run. ReadData1 parses a single snapshot of the receive buffer, while ReadDataCAN1 polls,
 * resends and gathers several item frames announced by a count frame. All of them share
 * mySerialPort, which the CAN senders open on first use, and EbikeCommands_Logger.
 */
using System;
using System.IO.Ports;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex
{
    /// <summary>
    /// Ebike 命令集合
    /// </summary>
    public partial class EbikeCommands
    {
        #region 方法集合區
        /// <summary>
        /// 讀取SerialPort目前已收到的資料，並解析出與送出命令相符的回應
        /// </summary>
        /// <param name="sendHexData">命令内容Hex格式</param>
        /// <param name="progress">進度回報</param>
        /// <param name="token">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        private byte[] ReadData1(List<byte> sendHexData, ProgressHandler progress, CancellationToken token)
        {
            bool recCheck = false;
            byte[] recData = null;
            // retry is never raised in this method, so the progress split further down is always
            // 100/0.
            int retry = 1;

            // This is a single read of whatever is already buffered, with no wait and no re-poll,
            // so a reply still arriving after this point is not seen.
            List<byte> rev = new List<byte>();
            int rbC = mySerialPort.BytesToRead;
            byte[] revb = new byte[rbC];
            mySerialPort.Read(revb, 0, rbC);
            EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(revb));
            rev.AddRange(revb);

            byte[] TrueData;
            int i = 0;
            // Each offset is tried as the start of a reply: 0x3A 0x50 0x53, which is the outgoing
            // sync pair reversed, then the FC and FCC echoed from sendHexData[3] and [4]. Reading
            // past the end of rev throws, and the catch ends the scan.
            for (i = 0; i < rbC; i++)
            {
                try
                {
                    if (rev[i] == 0x3A && rev[i + 1] == 0x50 && rev[i + 2] == 0x53 && rev[i + 3] == sendHexData.ToArray()[3] && rev[i + 4] == sendHexData.ToArray()[4])//PS
                    {
                        // A reply is 8 bytes plus its payload: start byte, two sync bytes, FC,
                        // FCC, the length byte at offset 5, the payload from offset 6 and two
                        // checksum bytes. The second test checks that the whole frame is in the
                        // buffer; for example, a payload length of 4 needs rbC - i to be at least
                        // 12.
                        if (rbC - i - 8 >= 0)
                        {
                            if (rbC - i - 8 >= rev[i + 5])
                            {
                                TrueData = new byte[rev[i + 5] + 8];
                                TrueData = rev.Skip(i).Take(TrueData.Length).ToArray();

                                recData = new byte[TrueData[5]];
                                // The two checksum bytes are read last byte first to rebuild the
                                // string that CRCSUM returns, mirroring the pair swap made when
                                // sending.
                                string c = TrueData[TrueData.Length - 1].ToString("X2") + TrueData[TrueData.Length - 2].ToString("X2");

                                // The checked span runs from offset 1 to Length - 3, which is
                                // every byte except the start byte and the two checksum bytes.
                                byte[] d = new byte[TrueData.Length - 3];
                                Array.Copy(TrueData, 1, d, 0, d.Length);
                                string c1 = Util.CRCSUM(d, d.Length);

                                // On a mismatch the raw frame is kept only so the error log can
                                // show it, and the scan moves on to the next offset.
                                if (c != c1)
                                {
                                    recData = TrueData;
                                    continue;
                                }

                                // A zero-length payload yields a one-byte array holding 0, so a
                                // success is returned as a non-empty array.
                                if (TrueData[5] == 0)
                                    recData = new byte[1];
                                else
                                    Array.Copy(TrueData, 6, recData, 0, TrueData[5]);
                                EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(recData));
                                recCheck = true;
                                // Setting i to rbC stops the scan at the first frame that passes
                                // the checksum.
                                i = rbC;
                            }
                        }
                    }
                }
                catch { i = rbC; }
            }

            if (progress != null)
            {
                int before = 100 / retry;
                int after = 100 - before;
                progress.Split(before, after);
                progress.Report(" Retry: " + retry);
            }


            // Buffers shorter than 8 bytes, the size of a reply with an empty payload, return null
            // before recCheck is consulted.
            if (rbC >= 0 && rbC < 8 )
            {
                EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(rev.ToArray()));
                return null;
            }

            if (recCheck)
                return recData;
       

            // This is reached when no frame passed both tests; recData is then null or the last
            // frame that failed its checksum.
            EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(recData));
            return null;
        }

        #region 外部呼叫
        /// <summary>
        /// 使用Hex數值格式去控制Ebike
        /// </summary>
        /// <param name="data">控制命令Hex格式</param>
        /// <param name="progress">進度回報</param>
        /// <param name="token">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        public async Task<byte[]> BafangControlBT(byte[] data, ProgressHandler progress, CancellationToken token)
        {

            // The public BT methods differ only in the FC and FCC enum values they pass; framing,
            // sending and reading are left to the shared helpers.
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BAFANGCONTROLBT_0x63, Manufacturer_EbikeFCC.Type_0x20, 0, data, progress, token);
        }

        /// <summary>
        /// 使用Hex數值格式去控制Ebike
        /// </summary>
        /// <param name="data">控制命令Hex格式</param>
        /// <param name="progress">進度回報</param>
        /// <param name="token">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        public async Task<byte[]> ToBafangControlBT(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // This differs from BafangControlBT only in sending FCC Type_0x30 instead of
            // Type_0x20.
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BAFANGCONTROLBT_0x63, Manufacturer_EbikeFCC.Type_0x30, 0, data, progress, token);
        }

        /// <summary>
        /// The exit calls send no data and use TransmitAndGetDataAsync, which takes neither a data
        /// array nor an id.
        /// </summary>
        public async Task<byte[]> ExitBafangControlBT( ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndGetDataAsync(Manufacturer_EbikeFC.PSP_BAFANGCONTROLBT_0x63, Manufacturer_EbikeFCC.Type_0x80, progress, token);
        }

        public async Task<byte[]> BafangControlBTData(byte id, byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // This is the only wrapper here that forwards a caller-supplied id; every other call
            // through TransmitAndCheckAckAsync passes 0.
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BAFANGCONTROLBT_0x63, Manufacturer_EbikeFCC.Type_0x81, id, data, progress, token);
        }

        public async Task<byte[]> BafangDisplayBT(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BAFANGDISPLAYBT_0x64, Manufacturer_EbikeFCC.Type_0x20, 0, data, progress, token);
        }

        /// <summary>
        /// 使用Hex數值格式去控制Ebike
        /// </summary>
        /// <param name="data">控制命令Hex格式</param>
        /// <param name="progress">進度回報</param>
        /// <param name="token">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        public async Task<byte[]> ToBafangDisplayBT(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            // This pairs with BafangDisplayBT in the same way ToBafangControlBT pairs with
            // BafangControlBT, differing only in FCC Type_0x30.
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BAFANGDISPLAYBT_0x64, Manufacturer_EbikeFCC.Type_0x30, 0, data, progress, token);
        }

        public async Task<byte[]> ExitBafangDisplayBT( ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndGetDataAsync(Manufacturer_EbikeFC.PSP_BAFANGDISPLAYBT_0x64, Manufacturer_EbikeFCC.Type_0x80, progress, token);
        }

        public async Task<byte[]> BafangDisplayBTData(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_BAFANGDISPLAYBT_0x64, Manufacturer_EbikeFCC.Type_0x81, 0, data, progress, token);
        }

        /// <summary>
        /// 使用Hex數值格式去控制Ebike
        /// </summary>
        /// <param name="progress">進度回報</param>
        /// <param name="token">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        public async Task<byte[]> ControlBT( ProgressHandler progress, CancellationToken token)
        {
            // ControlBT and DisplayBT send FCC Type_0x20 with no data through
            // TransmitAndGetDataAsync, whereas the Bafang variants send Type_0x20 with caller data
            // through TransmitAndCheckAckAsync.
            return await TransmitAndGetDataAsync(Manufacturer_EbikeFC.PSP_CONTROLBT_0x61, Manufacturer_EbikeFCC.Type_0x20, progress, token);
        }

        /// <summary>
        /// 使用Hex數值格式去控制Ebike
        /// </summary>
        /// <param name="data">控制命令Hex格式</param>
        /// <param name="progress">進度回報</param>
        /// <param name="token">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        public async Task<byte[]> ToControlBT(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_CONTROLBT_0x61, Manufacturer_EbikeFCC.Type_0x30, 0, data, progress, token);
        }

        public async Task<byte[]> ExitControlBT( ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndGetDataAsync(Manufacturer_EbikeFC.PSP_CONTROLBT_0x61, Manufacturer_EbikeFCC.Type_0x80, progress, token);
        }

        public async Task<byte[]> ControlBTData(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_CONTROLBT_0x61, Manufacturer_EbikeFCC.Type_0x81, 0, data, progress, token);
        }

        /// <summary>
        /// 使用Hex數值格式去控制Ebike
        /// </summary>
        /// <param name="progress">進度回報</param>
        /// <param name="token">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        public async Task<byte[]> DisplayBT( ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndGetDataAsync(Manufacturer_EbikeFC.PSP_DISPLAYBT_0x62, Manufacturer_EbikeFCC.Type_0x20, progress, token);
        }

        /// <summary>
        /// 使用Hex數值格式去控制Ebike
        /// </summary>
        /// <param name="data">控制命令Hex格式</param>
        /// <param name="progress">進度回報</param>
        /// <param name="token">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        public async Task<byte[]> ToDisplayBT(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_DISPLAYBT_0x62, Manufacturer_EbikeFCC.Type_0x30, 0, data, progress, token);
        }

        public async Task<byte[]> ExitDisplayBT( ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndGetDataAsync(Manufacturer_EbikeFC.PSP_DISPLAYBT_0x62, Manufacturer_EbikeFCC.Type_0x80, progress, token);
        }

        public async Task<byte[]> DisplayBTData(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await TransmitAndCheckAckAsync(Manufacturer_EbikeFC.PSP_DISPLAYBT_0x62, Manufacturer_EbikeFCC.Type_0x81, 0, data, progress, token);
        }
        #endregion

        #region CAN
        /// <summary>
        /// 送出CAN命令並讀取多筆回應
        /// </summary>
        /// <param name="FC">功能碼</param>
        /// <param name="FCC">子功能碼</param>
        /// <param name="data">命令内容</param>
        /// <param name="CANid">CAN ID</param>
        /// <param name="progress">進度回報</param>
        /// <param name="cancelToken">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        private async Task<List<byte[]>> TransmitAndCheckAckCAN1Async(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, byte[] data, byte[] CANid,  ProgressHandler progress, CancellationToken cancelToken)
        {

            // Runs the blocking serial exchange, including its Thread.Sleep waits, on a pool
            // thread so the awaiting caller is not blocked.
            return await Task.Run(() =>
            {
                return TransmitAndCheckAckCAN1(FC, FCC, data, CANid, progress, cancelToken);
            });
        }


        private List<byte[]> TransmitAndCheckAckCAN1(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, byte[] data, byte[] CANid,  ProgressHandler progress, CancellationToken cancelToken)
        {
            // The port is opened lazily on first use, and progress gets a 10/90 split only when an
            // open is needed.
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
            List<byte> sendHexData = new List<byte>();
            // Outgoing frames use 0x53 0x50 after the start byte, while the readers match replies
            // on 0x50 0x53.
            sendHexData.Add(0x3A);
            sendHexData.Add(0x53);
            sendHexData.Add(0x50);
            sendHexData.Add(Convert.ToByte(FC));
            sendHexData.Add(Convert.ToByte(FCC));

            // FCC Type_0x21 and Type_0x31 always get a two-byte length, even when the data fits in
            // one byte. BitConverter follows the machine's byte order, which is low byte first on
            // little-endian hosts, so 4 data bytes are sent as 04 00.
            if (FCC == Manufacturer_EbikeFCC.Type_0x21 || FCC == Manufacturer_EbikeFCC.Type_0x31)
            {
                sendHexData.AddRange(BitConverter.GetBytes((UInt16)data.Length));
            }
            else
            {
                // Other sub codes take their width from the size: 0 to 255 bytes use one length
                // byte, 256 to 65535 use two, and anything larger uses four.
                if (data.Length >= 0 && data.Length <= 255)
                    sendHexData.Add((byte)data.Length);
                else if (data.Length > 255 && data.Length <= 65535)
                    sendHexData.AddRange(BitConverter.GetBytes((UInt16)data.Length));
                else
                    sendHexData.AddRange(BitConverter.GetBytes(data.Length));
            }
            sendHexData.AddRange(data);

            byte[] join = null;
            // The checksum starts after the 0x3A start byte and spans every byte after it: the two
            // sync bytes, FC, FCC, the one-, two- or four-byte length and the data.
            join = new byte[sendHexData.Count - 1];
            Array.Copy(sendHexData.ToArray(), 1, join, 0, join.Length);
            string a = Util.CRCSUM(join, join.Length);

            // The checksum string is split into two hex pairs and appended second pair first; the
            // readers rebuild the string by reading the last byte first.
            sendHexData.AddRange(Util.HexStringToByteArray(a.Substring(2, 2) + a.Substring(0, 2)));

            EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));
            mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.ToArray().Length);
            Thread.Sleep(100);
            return ReadDataCAN1(sendHexData, CANid, progress, cancelToken);
        }


        /// <summary>
        /// Returns the data tails of the matching CAN replies. The result is an empty list when too
        /// few bytes arrived or the count frame reports zero items, and null when the second pass
        /// reaches the end of the buffer before the announced count is complete.
        /// </summary>
        private List<byte[]> ReadDataCAN1(List<byte> sendHexData, byte[] CANid, ProgressHandler progress, CancellationToken token)
        {
            byte[] recData = null;
            int bytes = 0;
            // retry ends up as the attempt number that found a match, or stays 1 when nothing
            // matched.
            int retry = 1;

            List<byte> rev = new List<byte>();
            List<byte[]> result = new List<byte[]>();

            // index and matched are set once, and after a match no further attempt starts, so rev
            // and bytes then hold the matched attempt's data.
            int index = 0;
            bool matched = false;

            //預設需要重試的次數
            for (int i = 1; i < 4; i++)
            {
                // There are up to three attempts, and each one starts from an empty buffer, so
                // bytes received in an earlier attempt are dropped.
                bytes = 0;
                rev = new List<byte>();

                //判斷沒有在等待時應送出命令等待回應
                for (int k = 1; k < 31; k++)
                {
                    // A cancelled token ends the wait with OperationCanceledException.
                    token.ThrowIfCancellationRequested();
                    // There are up to 30 polls per attempt, 100 ms apart, so an attempt with no
                    // match lasts roughly three seconds.
                    int rbC = mySerialPort.BytesToRead;
                    byte[] revb = new byte[rbC];
                    //可能一次沒收完，所以全部加起來
                    mySerialPort.Read(revb, 0, rbC);
                    EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(revb));
                    bytes = bytes + rbC;
                    rev.AddRange(revb);

                    //判斷回應起始值是否相同
                    for (int i1 = 0; i1 < bytes && !matched; i1++)
                    {
                        try
                        {
                            // Until a match, every poll rescans rev from offset 0. Besides the
                            // header tests used in ReadData1, the first four payload bytes at
                            // offsets 6 to 9 must equal CANid. No checksum is checked in this
                            // pass; the second pass does that.
                            if (rev[i1] == 0x3A && rev[i1 + 1] == 0x50 && rev[i1 + 2] == 0x53 && rev[i1 + 3] == sendHexData.ToArray()[3] && rev[i1 + 4] == sendHexData.ToArray()[4])//PS
                            {
                                if (bytes - i1 - 8 >= 0)
                                {
                                    if (bytes - i1 - 8 >= rev[i1 + 5])
                                    {
                                        if (rev[i1 + 6] == CANid[0] && rev[i1 + 7] == CANid[1] && rev[i1 + 8] == CANid[2] && rev[i1 + 9] == CANid[3])
                                        {
                                            // Keep the matched offset and the attempt number, then
                                            // end the attempts and the scan. Polling goes on until
                                            // a poll brings no more bytes, so the item frames that
                                            // follow a count frame are read too.
                                            index = i1;
                                            retry = i;
                                            i = 3;
                                            matched = true;
                                            i1 = bytes;
                                        }
                                    }
                                }
                            }
                        }
                        catch { i1 = bytes; }
                    }
                    // After a match, the first poll that brings nothing ends the polling and skips
                    // the wait.
                    if (matched && rbC == 0)
                        k = 31;
                    if (k < 31)
                        Thread.Sleep(100);

                }
                // Attempts 1 and 2 end with a resend when nothing matched, so together with the
                // caller's first send the command goes out at most three times. A match sets i to
                // 3, which skips this resend.
                if (i < 3)
                {
                    EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));
                    mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.Count);
                    Thread.Sleep(100);
                }

            }

            // before and after come to 100/0 for attempt 1, 50/50 for attempt 2 and 33/67 for
            // attempt 3.
            if (progress != null)
            {
                int before = 100 / retry;
                int after = 100 - before;
                progress.Split(before, after);
                progress.Report(" Retry: " + retry);
            }


            // Fewer than 13 bytes from the matched offset counts as no usable reply and yields an
            // empty list. Without any match index stays 0, so a short buffer also ends here. 13 is
            // the size of a frame with a 5-byte payload.
            if (bytes - index >= 0 && bytes - index < 13)
            {
                EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(rev.ToArray()));
                return result;
            }
            else
            {
                // count holds the number of item frames still expected: a count frame sets it and
                // each item frame lowers it by one.
                int count = 0;
                for (int i = index; i < bytes; i++)
                {
                    // The second pass starts at the first matched frame and walks forward byte by
                    // byte. A frame counts only if it is whole, its header echoes FC and FCC and its
                    // first four payload bytes equal CANid; one cut off by the end of the buffer is
                    // passed over.
                    if (i + 9 < bytes && bytes - i - 8 >= rev[i + 5] && rev[i] == 0x3A && rev[i + 1] == 0x50 && rev[i + 2] == 0x53 && rev[i + 3] == sendHexData.ToArray()[3] && rev[i + 4] == sendHexData.ToArray()[4] && rev[i + 6] == CANid[0] && rev[i + 7] == CANid[1] && rev[i + 8] == CANid[2] && rev[i + 9] == CANid[3])//PS
                    {

                        byte[] TrueData = new byte[rev[i + 5] + 8];
                        TrueData = rev.Skip(i).Take(TrueData.Length).ToArray();

                        recData = new byte[TrueData[5]];
                        // This is the same reversed-pair checksum comparison as in ReadData1, over
                        // offsets 1 to Length - 3 of the frame.
                        string c = TrueData[TrueData.Length - 1].ToString("X2") + TrueData[TrueData.Length - 2].ToString("X2");

                        byte[] d = new byte[TrueData.Length - 3];
                        Array.Copy(TrueData, 1, d, 0, d.Length);
                        string c1 = Util.CRCSUM(d, d.Length);

                        if (c != c1)
                        {
                            recData = TrueData;
                            if (i == bytes - 1)
                                return null;
                            continue;
                        }


                        if (TrueData[5] == 0)
                            recData = new byte[1];
                        else
                            Array.Copy(TrueData, 6, recData, 0, TrueData[5]);
                        EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(recData));

                        if (recData[0] == CANid[0] && recData[1] == CANid[1] && recData[2] == CANid[2] && recData[3] == CANid[3])
                        {

                            // The payload length tells the frame kind. A 6-byte payload is a count
                            // frame whose last byte gives the item count. 9- and 13-byte payloads
                            // are item frames, of which the last 4 or 8 bytes are kept. Other
                            // lengths are passed over. For example, a count frame ending in 02
                            // followed by two 9-byte item frames returns a list of two 4-byte
                            // arrays.
                            if (recData.Length == 6)
                            {
                                byte[] u = new byte[1];
                                System.Buffer.BlockCopy(recData, recData.Length - 1, u, 0, 1);
                                EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(u));

                                count = u[0];

                                // A count of zero returns the still-empty list at once, without
                                // reading further frames.
                                if (count == 0)
                                    return result;
                            }
                            else if (recData.Length == 9)
                            {
                                byte[] u = new byte[4];
                                System.Buffer.BlockCopy(recData, recData.Length - 4, u, 0, 4);
                                EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(u));
                                result.Add(u);
                                count--;

                                if (count == 0)
                                    return result;
                            }
                            else if (recData.Length == 13)
                            {
                                byte[] u = new byte[8];
                                System.Buffer.BlockCopy(recData, recData.Length - 8, u, 0, 8);
                                EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(u));
                                result.Add(u);
                                count--;

                                if (count == 0)
                                    return result;
                            }
                        }
                        else
                        {
                            EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(recData));
                            recData = null;
                            return result;
                        }
                    }

                    // Reaching the last offset before count drops to zero returns null rather than
                    // the partial list, so null and an empty list report different outcomes.
                    if (i == bytes - 1)
                        return null;
                }
                EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(recData));
                recData = null;
                return result;
            }

        }

        #region 外部呼叫
        /// <summary>
        /// 使用Hex數值格式去控制Ebike
        /// </summary>
        /// <param name="data">控制命令Hex格式</param>
        /// <param name="CANid">CAN ID</param>
        /// <param name="progress">進度回報</param>
        /// <param name="token">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        private async Task<List<byte[]>> Penetrate1Async(byte[] data, byte[] CANid, ProgressHandler progress, CancellationToken token)
        {
            // Sends the caller's data with FC Type_0xFE and FCC Type_0x21, so the length goes out
            // as two bytes, and gathers the multi-frame reply that carries CANid.
            return await Task.Run(() =>
            {
                return TransmitAndCheckAckCAN1(Manufacturer_EbikeFC.Type_0xFE, Manufacturer_EbikeFCC.Type_0x21, data, CANid, progress, token);
            });
        }

        /// <summary>
        /// Uses fixed command data and a fixed reply CAN ID; the result is the item list from
        /// ReadDataCAN1, which can be empty or null as explained there.
        /// </summary>
        public async Task<List<byte[]>> GetBatteryBindInfoAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                byte[] data = new byte[4];
                data[0] = 0x5C;
                data[1] = 0x00;
                data[2] = 0x00;
                data[3] = 0x05;
                byte[] CANid = new byte[4];
                CANid[0] = 0x20;
                CANid[1] = 0x01;
                CANid[2] = 0x00;
                CANid[3] = 0x06;
                return TransmitAndCheckAckCAN1(Manufacturer_EbikeFC.Type_0xFE, Manufacturer_EbikeFCC.Type_0x21, data, CANid, progress, token);
            });
        }

        /// <summary>
        /// Takes the single-reply path with FCC Type_0x30, so data of up to 255 bytes is sent with
        /// a one-byte length.
        /// </summary>
        public async Task<byte[]> SetBindSystemIDAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                byte[] CANid = new byte[4];
                CANid[0] = 0x06;
                CANid[1] = 0x00;
                CANid[2] = 0x00;
                CANid[3] = 0x20;
                return TransmitAndCheckAckCAN(Manufacturer_EbikeFC.Type_0xFE, Manufacturer_EbikeFCC.Type_0x30, data, CANid, progress, token);
            });
        }

        /// <summary>
        /// Same FC, FCC and CAN ID as SetBindSystemIDAsync; the two differ only in the data the
        /// caller passes.
        /// </summary>
        public async Task<byte[]> SetUnbindSystemIDAsync(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                byte[] CANid = new byte[4];
                CANid[0] = 0x06;
                CANid[1] = 0x00;
                CANid[2] = 0x00;
                CANid[3] = 0x20;
                return TransmitAndCheckAckCAN(Manufacturer_EbikeFC.Type_0xFE, Manufacturer_EbikeFCC.Type_0x30, data, CANid, progress, token);
            });
        }

        /// <summary>
        /// 送出CAN命令並讀取回應
        /// </summary>
        /// <param name="FC">功能碼</param>
        /// <param name="FCC">子功能碼</param>
        /// <param name="data">命令内容</param>
        /// <param name="CANid">CAN ID</param>
        /// <param name="progress">進度回報</param>
        /// <param name="cancelToken">執行緒作業強制搶斷參數</param>
        /// <returns></returns>
        private async Task<byte[]> TransmitAndCheckAckCANAsync(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, byte[] data, byte[] CANid, ProgressHandler progress, CancellationToken cancelToken)
        {

            // Same thread-pool wrapping as TransmitAndCheckAckCAN1Async, for the single-reply
            // path.
            return await Task.Run(() =>
            {
                return TransmitAndCheckAckCAN(FC, FCC, data, CANid, progress, cancelToken);
            });
        }

        /// <summary>
        /// Frames and sends exactly as TransmitAndCheckAckCAN1 does, except that the reply is
        /// handed to ReadDataCAN, which yields one byte array instead of a list.
        /// </summary>
        private byte[] TransmitAndCheckAckCAN(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, byte[] data, byte[] CANid, ProgressHandler progress, CancellationToken cancelToken)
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
            List<byte> sendHexData = new List<byte>();
            sendHexData.Add(0x3A);
            sendHexData.Add(0x53);
            sendHexData.Add(0x50);
            sendHexData.Add(Convert.ToByte(FC));
            sendHexData.Add(Convert.ToByte(FCC));

            if (FCC == Manufacturer_EbikeFCC.Type_0x21 || FCC == Manufacturer_EbikeFCC.Type_0x31)
            {
                sendHexData.AddRange(BitConverter.GetBytes((UInt16)data.Length));
            }
            else
            {
                if (data.Length >= 0 && data.Length <= 255)
                    sendHexData.Add((byte)data.Length);
                else if (data.Length > 255 && data.Length <= 65535)
                    sendHexData.AddRange(BitConverter.GetBytes((UInt16)data.Length));
                else
                    sendHexData.AddRange(BitConverter.GetBytes(data.Length));
            }
            sendHexData.AddRange(data);

            byte[] join = null;

            // The checksum span is the same as in TransmitAndCheckAckCAN1: every byte after the
            // start byte.
            join = new byte[sendHexData.Count - 1];
            Array.Copy(sendHexData.ToArray(), 1, join, 0, join.Length);

            string a = Util.CRCSUM(join, join.Length);

            sendHexData.AddRange(Util.HexStringToByteArray(a.Substring(2, 2) + a.Substring(0, 2)));

            EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));
            mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.ToArray().Length);
            Thread.Sleep(100);
            return ReadDataCAN(sendHexData, CANid, progress, cancelToken);
        }

        #endregion
        #endregion

        #endregion

    }
}
