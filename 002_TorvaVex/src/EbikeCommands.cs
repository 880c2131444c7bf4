/*
 * Builds request frames for an e-bike serial protocol, sends them over the port given to the
 * constructor, and polls that port for the matching reply. Each public command pins an FC/FCC pair
 * and payload and runs on the thread pool through Task.Run. It calls TransmitAndCheckAck for
 * requests with a payload, or TransmitAndGetData for empty-payload reads. Both open the port if it
 * is closed, write 3A 53 50 FC FCC length payload CRC, pause 100 ms and pass the frame to
 * ReadData. ReadData scans incoming bytes for a reply headed 3A 50 53 with the same FC and FCC,
 * checks its CRC, and resends the frame once if no valid reply arrives in time. The SerialPort is
 * the only state the methods share.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex
{
    public partial class EbikeCommands
    {
        /// <summary>
        /// Every command writes to and reads from this port. The transmit methods open it on first
        /// use, and nothing here closes it.
        /// </summary>
        private SerialPort mySerialPort;
        /// <summary>
        /// Only stores the port. Opening it is left to the first transmit call.
        /// </summary>
        public EbikeCommands(SerialPort serialport)
        {
            mySerialPort = serialport;
        }

        /// <summary>
        /// Sends a request with a payload and returns ReadData's result. That result is the reply
        /// payload, or a one-byte array holding 0 when the reply has an empty payload, or null when
        /// no valid reply arrived. The id is passed on to ReadData, where a nonzero value must
        /// match reply byte 6. Every caller shown passes 0.
        /// </summary>
        byte[] TransmitAndCheckAck(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, byte id, byte[] data, ProgressHandler progress, CancellationToken cancelToken)
        {
            if (!mySerialPort.IsOpen)
            {
                if (progress != null)
                {
                    // Progress is touched here only when this call has to open the port. A call on
                    // an already open port reports nothing until ReadData finishes.
                    progress.Split(10, 90);
                    progress.Report("SendData");
                }
                mySerialPort.Open();
            }

            EbikeCommands_Logger.Trace(FC.ToString() + FCC.ToString());
            List<byte> sendHexData = new List<byte>();
            // The request header is 3A 53 50. ReadData expects replies to start 3A 50 53, with the
            // middle two bytes swapped.
            sendHexData.Add(0x3A);
            sendHexData.Add(0x53);
            sendHexData.Add(0x50);
            sendHexData.Add(Convert.ToByte(FC));
            sendHexData.Add(Convert.ToByte(FCC));
            
            // For these four FCC values the length field is always two bytes, even for a tiny
            // payload. BitConverter uses the machine's byte order, so on a little-endian host a
            // one-byte payload gives 01 00.
            if (FCC == Manufacturer_EbikeFCC.Type_0x21 || FCC == Manufacturer_EbikeFCC.Type_0x31 || FCC == Manufacturer_EbikeFCC.Type_0x71 || FCC == Manufacturer_EbikeFCC.Type_0x81)
            {
                sendHexData.AddRange(BitConverter.GetBytes((UInt16)data.Length));
            }
            else
            {
                // For other FCCs the width of the length field follows the payload size. Up to 255
                // bytes gives one byte, so 300 bytes gives 2C 01 on a little-endian host. Up to
                // 65535 gives two bytes, and anything larger gives four. ReadData reads a reply's
                // length from byte 5 as a single byte only.
                if (data.Length >= 0 && data.Length <= 255)
                    sendHexData.Add((byte)data.Length);
                else if (data.Length > 255 && data.Length <= 65535)
                    sendHexData.AddRange(BitConverter.GetBytes((UInt16)data.Length));
                else
                    sendHexData.AddRange(BitConverter.GetBytes(data.Length));
            }
            
                       
            sendHexData.AddRange(data);

            byte[] crcsum = null;

            crcsum = new byte[sendHexData.Count - 1];

            // The CRC span starts after the leading 0x3A and holds every byte after it, a one-,
            // two- or four-byte length field included. For SetBatteryBind (FC 0x18, FCC 0x20,
            // payload 00) the frame is 3A 53 50 18 20 01 00, and the CRC covers the six bytes 53 50
            // 18 20 01 00; with FCC 0x31 and the same payload it covers 53 50 80 31 01 00 00.
            Array.Copy(sendHexData.ToArray(), 1, crcsum, 0, crcsum.Length);

            // The CRC comes back as a hex string. The code takes characters 2-3 and then 0-1, so
            // the string needs at least four characters and its second byte pair is sent first.
            // For example, "1A2B" is appended as 2B 1A. ReadData rebuilds the same string from a
            // reply's last two bytes with X2 formatting, so both sides compare like with like.
            String crc = Util.CRCSUM(crcsum, crcsum.Length);

            sendHexData.AddRange(Util.HexStringToByteArray(crc.Substring(2, 2) + crc.Substring(0, 2)));

            EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));

            // The whole frame is written in one call. ReadData writes the same list again if it
            // has to resend.
            mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.ToArray().Length);

            // This gives the device 100 ms to answer before ReadData starts polling.
            Thread.Sleep(100);

            // The full frame is passed, not just its payload, because ReadData reads the FC and
            // FCC back from bytes 3 and 4 to match the reply.
            return ReadData(id, sendHexData, progress, cancelToken);
        }

        /// <summary>
        /// Sends an 8-byte read request with no payload and returns the reply payload, or null. It
        /// passes id 0, so ReadData applies no byte-6 filter.
        /// </summary>
        byte[] TransmitAndGetData(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, ProgressHandler progress, CancellationToken cancelToken)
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
            EbikeCommands_Logger.Trace(FC.ToString());
            List<byte> sendHexData = new List<byte>();
            sendHexData.Add(0x3A);
            sendHexData.Add(0x53);
            sendHexData.Add(0x50);
            sendHexData.Add(Convert.ToByte(FC));
            sendHexData.Add(Convert.ToByte(FCC));
            // A length byte of 0 marks an empty payload, so the CRC follows directly.
            sendHexData.Add(0x00); 

            // Five bytes (53 50 FC FCC 00) go into the CRC, the same span TransmitAndCheckAck
            // derives from the frame length.
            byte[] crcsum = new byte[5];

            Array.Copy(sendHexData.ToArray(), 1, crcsum, 0, crcsum.Length);

            String CRC = Util.CRCSUM(crcsum, crcsum.Length);
            sendHexData.AddRange(Util.HexStringToByteArray(CRC.Substring(2, 2) + CRC.Substring(0, 2)));

            EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));

            mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.ToArray().Length);

            Thread.Sleep(100);

            return ReadData(0, sendHexData, progress, cancelToken);            

        }

        /// <summary>
        /// Polls the port for a reply to the frame in sendHexData and makes two attempts, resending
        /// the frame between them. It returns the reply payload, or {0} for an empty-payload reply.
        /// It returns null when no reply passed the CRC check, including when the only matching
        /// frame failed it.
        /// </summary>
        byte[] ReadData(byte id, List<byte> sendHexData, ProgressHandler progress,  CancellationToken token)
        {
            Boolean isGetData = false;
            byte[] ReceiveData = null;
            int receiveNR = 0;
            int count = 1;

            List<byte> ReceiveDataTotal = new List<byte>();

            // Byte 4 is the FCC. For these eight values an attempt polls up to 60 times, about 6
            // s. Every other FCC gets only 5 polls per attempt.
            if (sendHexData[4] == 32 || sendHexData[4] == 33 || sendHexData[4] == 49 || sendHexData[4] == 48 || sendHexData[4] == 112 || sendHexData[4] == 113 || sendHexData[4] == 129 || sendHexData[4] == 128)
            {
                // _retryNR takes the values 1 and 2. Only a failed first attempt leads to a
                // resend, because the resend below requires _retryNR < 2.
                for (int _retryNR = 1; _retryNR < 3; _retryNR++)
                {                    
                    // Counters and buffer start fresh on each attempt, so bytes from the first
                    // attempt are dropped. A late reply to the first send can still be matched in
                    // the second attempt, because both sends are identical.
                    receiveNR = 0;

                    ReceiveDataTotal = new List<byte>();

                    for (int _count = 1; _count < 61; _count++)
                    {
                        // A cancelled token ends the wait at once with OperationCanceledException;
                        // nothing more is read or resent.
                        token.ThrowIfCancellationRequested();
                        // Only bytes already buffered are taken, which may be none. Read is given
                        // exactly that count, so it does not wait for more.
                        var n = mySerialPort.BytesToRead;
                        byte[] readBuffer = new byte[n];
                        mySerialPort.Read(readBuffer, 0, n);
                        EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(readBuffer));

                        receiveNR = receiveNR + n;

                        ReceiveDataTotal.AddRange(readBuffer);
                        // Nothing is parsed until at least 8 bytes, a reply with an empty
                        // payload, have accumulated in this attempt.
                        if (receiveNR >= 8)
                        {
                            // Each offset is tried as a frame start. A header near the tail makes
                            // the indexer run past the end, which lands in the catch and ends this
                            // scan. The next poll then rescans from offset 0.
                            for (int i = 0; i < receiveNR; i++)
                            {
                                try
                                {
                                    // A match needs the swapped header 3A 50 53, the request's FC
                                    // and FCC, reply byte 6 equal to id when id is nonzero, and,
                                    // for FCC 0x81, reply byte 6 equal to request byte 7. For 0x81
                                    // the request carries a two-byte length, so byte 7 is the
                                    // first request payload byte.
                                    if (ReceiveDataTotal[i] == 0x3A && ReceiveDataTotal[i + 1] == 0x50 && ReceiveDataTotal[i + 2] == 0x53 && ReceiveDataTotal[i + 3] == sendHexData.ToArray()[3] && ReceiveDataTotal[i + 4] == sendHexData.ToArray()[4] &&  (id != 0 ? ReceiveDataTotal[i + 6] == id : true) && (sendHexData[4] == 0x81 ? ReceiveDataTotal[i + 6] == sendHexData[7] : true))
                                    {
                                        // Eight bytes from offset i cover the six header bytes and
                                        // the two CRC bytes.
                                        if (receiveNR - i - 8 >= 0)
                                        {
                                            // The frame needs 8 bytes plus the length byte at i+5.
                                            // A reply length of 3 needs 11 bytes from i, so a
                                            // partial reply waits for a later poll.
                                            if (receiveNR - i - 8 >= ReceiveDataTotal[i + 5])
                                            {
                                                byte[] ss = new byte[ReceiveDataTotal[i + 5] + 8];
                                                // The new array only fixes the length. Take replaces
                                                // it with exactly that many bytes, which the check
                                                // above guarantees are present.
                                                ss = ReceiveDataTotal.Skip(i).Take(ss.Length).ToArray();

                                                ReceiveData = new byte[(int)ss[5]];

                                                // The last byte comes first. Trailing bytes 2B 1A
                                                // give "1A2B", the order in which CRCSUM returned it
                                                // on the send side.
                                                String CRCCheck = ss[ss.Length - 1].ToString("X2") + ss[ss.Length - 2].ToString("X2");
                                                // The CRC span runs from byte 1 through the last
                                                // payload byte, leaving out the 3A and the two CRC
                                                // bytes. This mirrors how the request's CRC was
                                                // taken.
                                                byte[] otherData = new byte[ss.Length - 3];

                                                Array.Copy(ss, 1, otherData, 0, otherData.Length);

                                                String CRC = Util.CRCSUM(otherData, otherData.Length);
                                                if (CRCCheck != CRC)
                                                {
                                                    // A frame that fails the CRC is kept only for the
                                                    // error log. isGetData stays false, so scanning and
                                                    // polling go on, and a later valid frame can still
                                                    // win.
                                                    ReceiveData = ss;
                                                }
                                                else
                                                {
                                                    // An empty-payload reply becomes a one-byte zero
                                                    // array, so callers get a non-null result for a
                                                    // plain acknowledgement.
                                                    if (ss[5] == 0x00)
                                                    {
                                                        byte[] ACK = new Byte[1];
                                                        ReceiveData = ACK;
                                                    }
                                                    else
                                                        Array.Copy(ss, 6, ReceiveData, 0, (int)ss[5]);

                                                    EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(ReceiveData));

                                                    // These assignments end all three loops at once.
                                                    // count records which attempt succeeded, _retryNR =
                                                    // 2 ends the attempts and skips the resend, _count =
                                                    // 61 ends polling and its sleep, and i stops the
                                                    // scan.
                                                    isGetData = true;
                                                    count = _retryNR;
                                                    _retryNR = 2;
                                                    _count = 61;
                                                    i = receiveNR;
                                                }
                                            }
                                        }
                                        
                                    }
                                }
                                catch
                                {
                                    // Any exception, usually an index past the end of the buffered
                                    // bytes, stops this scan. Polling still continues.
                                    i = receiveNR;
                                }
                            }
                        }
                        // There is no sleep after the last poll, so an attempt takes about 59 ×
                        // 100 ms of waiting.
                        if (_count < 61) Thread.Sleep(100);
                    }



                    // The resend happens only after attempt 1 fails. The 100 ms pause matches the
                    // one after the first write.
                    if (_retryNR < 2)
                    {
                        EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));
                        mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.Count);
                        Thread.Sleep(100);

                    }
                }
            }
            else
            {
                // The short path: 5 polls, about 0.4 s of waiting per attempt, and two attempts.
                for (int _retryNR = 1; _retryNR < 3; _retryNR++)
                {
                    receiveNR = 0;

                    ReceiveDataTotal = new List<byte>();

                    for (int _count = 1; _count < 6; _count++)
                    {
                        token.ThrowIfCancellationRequested();
                        var n = mySerialPort.BytesToRead;
                        byte[] readBuffer = new byte[n];
                        mySerialPort.Read(readBuffer, 0, n);
                        EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(readBuffer));

                        receiveNR = receiveNR + n;

                        ReceiveDataTotal.AddRange(readBuffer);
                        if (receiveNR >= 8)
                        {
                            for (int i = 0; i < receiveNR; i++)
                            {
                                try
                                {
                                    // This path matches on header, FC and FCC only. The id and the
                                    // 0x81 echo check are not applied here.
                                    if (ReceiveDataTotal[i] == 0x3A && ReceiveDataTotal[i + 1] == 0x50 && ReceiveDataTotal[i + 2] == 0x53 && ReceiveDataTotal[i + 3] == sendHexData.ToArray()[3] && ReceiveDataTotal[i + 4] == sendHexData.ToArray()[4])
                                    {
                                        if (receiveNR - i - 8 >= 0)
                                        {
                                            if (receiveNR - i - 8 >= ReceiveDataTotal[i + 5])
                                            {
                                                byte[] ss = new byte[ReceiveDataTotal[i + 5] + 8];
                                                ss = ReceiveDataTotal.Skip(i).Take(ss.Length).ToArray();

                                                ReceiveData = new byte[(int)ss[5]];

                                                String CRCCheck = ss[ss.Length - 1].ToString("X2") + ss[ss.Length - 2].ToString("X2");
                                                byte[] otherData = new byte[ss.Length - 3];

                                                Array.Copy(ss, 1, otherData, 0, otherData.Length);

                                                String CRC = Util.CRCSUM(otherData, otherData.Length);
                                                if (CRCCheck != CRC)
                                                {

                                                    ReceiveData = ss;
                                                }
                                                else
                                                {
                                                    if (ss[5] == 0x00)
                                                    {
                                                        byte[] ACK = new Byte[1];
                                                        ReceiveData = ACK;
                                                    }
                                                    else
                                                        Array.Copy(ss, 6, ReceiveData, 0, (int)ss[5]);

                                                    EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(ReceiveData));

                                                    isGetData = true;
                                                    count = _retryNR;
                                                    _retryNR = 2;
                                                    // Setting _count to 6 ends polling in this shorter
                                                    // loop, just as 61 does in the longer one.
                                                    _count = 6;
                                                    i = receiveNR;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    i = receiveNR;
                                }
                            }
                        }
                        // There is no sleep after the fifth poll.
                        if (_count < 6) Thread.Sleep(100);
                    }


                    // As in the long path, only a failed first attempt is resent.
                    if (_retryNR < 2)
                    {
                        EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));
                        mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.Count);
                        Thread.Sleep(100);

                    }
                }
            }
          
            if (progress != null)
            {
                // count is 1 after a first-attempt success or a total failure, and 2 after a
                // second-attempt success. The split is therefore 100/0 or 50/50, and the report
                // names that attempt number.
                var value = 100 / count;
                var value2 = 100 - value;               
                progress.Split(value,value2);
                progress.Report(" Retry: "+count);
            }
            
            

            // receiveNR holds only the last attempt's byte count, so fewer than 8 bytes there
            // means no usable reply.
            if (receiveNR >= 0 && receiveNR < 8)
            {
                // The log holds only the final attempt's bytes, since each attempt replaces
                // ReceiveDataTotal.
                EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(ReceiveDataTotal.ToArray()));
                return null;
            }
            else
            if (isGetData)
                return ReceiveData;
            else
            {
                // Enough bytes arrived but none formed a valid reply. ReceiveData is the last
                // CRC-failed frame, or still null if no header ever matched.
                EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(ReceiveData));
                return null;
            }
        }

     

        /// <summary>
        /// Task.Run keeps the blocking port I/O and the sleeps off the caller's thread. The
        /// caller's bytes are sent unchanged as the payload.
        /// </summary>
        public async Task<byte[]> SetFrameNr(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0xAA, Manufacturer_EbikeFCC.AA_Write_FrameNumber, 0x00, data, progress, token);
            });
        }

        /// <summary>
        /// Empty-payload read. The reply payload, or null, goes straight back to the caller.
        /// </summary>
        public async Task<byte[]> GetRiding(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndGetData(Manufacturer_EbikeFC.Type_0x40, Manufacturer_EbikeFCC.Type_0x80, progress, token); ;
            });
        }

        /// <summary>
        /// Same FC as GetRiding, with a caller-supplied payload.
        /// </summary>
        public async Task<byte[]> SetRiding(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x40, Manufacturer_EbikeFCC.Type_0x90, 0x00, data, progress, token); ;
            });
        }

        /// <summary>
        /// Sends the one-byte payload 00 with a one-byte length field.
        /// </summary>
        public async Task<byte[]> SetBatteryBind(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x18, Manufacturer_EbikeFCC.Type_0x20, 0x00, new byte[] { 0x00 }, progress, token); ;
            });
        }

        /// <summary>
        /// Differs from SetBatteryBind only in its FCC.
        /// </summary>
        public async Task<byte[]> SetBatteryUnBind(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x18, Manufacturer_EbikeFCC.Type_0x30, 0x00, new byte[] { 0x00 }, progress, token); ;
            });
        }

        /// <summary>
        /// Type_0x21 is one of the FCCs that force a two-byte length field, whatever the size of
        /// data.
        /// </summary>
        public async Task<byte[]> SETBatteryBindControl(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x80, Manufacturer_EbikeFCC.Type_0x21, 0x00, data, progress, token); ;
            });
        }

        /// <summary>
        /// Type_0x31 also forces a two-byte length field. This is the frame the CRC example earlier
        /// in the file traces with payload 00.
        /// </summary>
        public async Task<byte[]> SETBatteryUnbindControl(byte[] data, ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x80, Manufacturer_EbikeFCC.Type_0x31, 0x00, data, progress, token); ;
            });
        }

        /// <summary>
        /// Same FC and FCC as SETBatteryUnbindControl, but with the payload fixed at {0x00}.
        /// </summary>
        public async Task<byte[]> SETBatterysUnbindControl(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x80, Manufacturer_EbikeFCC.Type_0x31, 0x00, new byte[] { 0x00 }, progress, token); ;
            });
        }

        /// <summary>
        /// Empty-payload read for Type_0x41 under FC Type_0x80. Three other getters use the same
        /// FCC with different FCs.
        /// </summary>
        public async Task<byte[]> GETBatteryBindingAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() => { return this.TransmitAndGetData(Manufacturer_EbikeFC.Type_0x80, Manufacturer_EbikeFCC.Type_0x41, progress, token); }); ;
        }

        public async Task<byte[]> GETBatteryAsync(ProgressHandler progress, CancellationToken token)
        {
            // The FC alone tells this request apart from the other Type_0x41 reads. ReadData
            // matches replies on both FC and FCC.
            return await Task.Run(() => { return this.TransmitAndGetData(Manufacturer_EbikeFC.Type_0x10, Manufacturer_EbikeFCC.Type_0x41, progress, token); });
        }

        public async Task<byte[]> GETControlAsync(ProgressHandler progress, CancellationToken token)
        {
            // Empty-payload read with FC Type_0x18 and FCC Type_0x51.
            return await Task.Run(() => { return this.TransmitAndGetData(Manufacturer_EbikeFC.Type_0x18, Manufacturer_EbikeFCC.Type_0x51, progress, token); });
        }

        public async Task<byte[]> GETDisplayAsync(ProgressHandler progress, CancellationToken token)
        {
            // Empty-payload read with FC Type_0x20 and FCC Type_0x41.
            return await Task.Run(() => { return this.TransmitAndGetData(Manufacturer_EbikeFC.Type_0x20, Manufacturer_EbikeFCC.Type_0x41, progress, token); });
        }

        public async Task<byte[]> ExitPSPAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                // Sends a one-byte 00 payload and returns ReadData's result.
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x80, Manufacturer_EbikeFCC.Type_0xF0, 0x00, new byte[] { 0x00 }, progress, token);
            });
        }

        public async Task<byte[]> DisplayADiagnosisAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                // The three display diagnosis commands share FC Type_0x20 and FCC Type_0xC1 and
                // differ only in the payload byte: 03 here, 05 and 0A below.
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x20, Manufacturer_EbikeFCC.Type_0xC1, 0x00, new byte[] { 0x03 }, progress, token);
            });
        }

        public async Task<byte[]> DisplayRDiagnosisAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x20, Manufacturer_EbikeFCC.Type_0xC1, 0x00, new byte[] { 0x05 }, progress, token);
            });
        }

        public async Task<byte[]> DisplayONDiagnosisAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x20, Manufacturer_EbikeFCC.Type_0xC1, 0x00, new byte[] { 0x0A }, progress, token);
            });
        }

        public async Task<byte[]> ControlDiagnosisAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                // Same FCC Type_0xC1 as the display diagnoses, but under FC Type_0x18 with payload
                // FF.
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x18, Manufacturer_EbikeFCC.Type_0xC1, 0x00, new byte[] { 0xFF }, progress, token);
            });
        }


        public async Task<byte[]> BrakeDiagnosisAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                // The four commands from here down to BatteryDiagnosisAsync share FC Type_0x18 and
                // FCC Type_0xF1. Only their single payload byte differs: 40, 5A, 80 and 90.
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x18, Manufacturer_EbikeFCC.Type_0xF1, 0x00, new byte[] { 0x40 }, progress, token);
            });
        }

        public async Task<byte[]> TurnDiagnosisAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x18, Manufacturer_EbikeFCC.Type_0xF1, 0x00, new byte[] { 0x5A }, progress, token);
            });
        }

        public async Task<byte[]> PowerSensorDiagnosisAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x18, Manufacturer_EbikeFCC.Type_0xF1, 0x00, new byte[] { 0x80 }, progress, token);
            });
        }

        public async Task<byte[]> BatteryDiagnosisAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x18, Manufacturer_EbikeFCC.Type_0xF1, 0x00, new byte[] { 0x90 }, progress, token);
            });
        }

        public async Task<byte[]> QuickDiagnosisAsync(ProgressHandler progress, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                // Uses FCC Type_0xF1 like the four above, but under FC Type_0x20 with payload FF.
                return this.TransmitAndCheckAck(Manufacturer_EbikeFC.Type_0x20, Manufacturer_EbikeFCC.Type_0xF1, 0x00, new byte[] { 0xFF }, progress, token);
            });
        }

        async Task<byte[]> TransmitAndCheckAckAsync1(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC,byte[] data, ProgressHandler progress, CancellationToken cancelToken)
        {
            // Runs TransmitAndCheckAck1 on the thread pool and hands back its result.
            return await Task.Run(() => TransmitAndCheckAck1(FC, FCC, data, progress, cancelToken));
        }

        /// <summary>
        /// Builds the frame as TransmitAndCheckAck does, with three differences. It takes no id, it
        /// never forces a two-byte length, and it starts reading through ReadData1 straight after
        /// the write, with no 100 ms pause.
        /// </summary>
        byte[] TransmitAndCheckAck1(Manufacturer_EbikeFC FC, Manufacturer_EbikeFCC FCC, byte[] data, ProgressHandler progress, CancellationToken cancelToken)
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


            // Width follows payload size only. A Type_0x21 request with a one-byte payload gets a
            // one-byte length field here, but two bytes in TransmitAndCheckAck.
            if (data.Length >= 0 && data.Length <= 255)
                sendHexData.Add((byte)data.Length);
            else if (data.Length > 255 && data.Length <= 65535)
                sendHexData.AddRange(BitConverter.GetBytes((UInt16)data.Length));
            else
                sendHexData.AddRange(BitConverter.GetBytes(data.Length));


            sendHexData.AddRange(data);

            byte[] crcsum = null;

            crcsum = new byte[sendHexData.Count - 1];

            Array.Copy(sendHexData.ToArray(), 1, crcsum, 0, crcsum.Length);

            String crc = Util.CRCSUM(crcsum, crcsum.Length);

            // Same CRC byte order as TransmitAndCheckAck: the second hex pair is appended first.
            sendHexData.AddRange(Util.HexStringToByteArray(crc.Substring(2, 2) + crc.Substring(0, 2)));

            EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));

            mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.ToArray().Length);

            // The full frame goes to ReadData1, which receives the FC and FCC in bytes 3 and 4.
            return ReadData1(sendHexData, progress, cancelToken);
        }
    }
}
