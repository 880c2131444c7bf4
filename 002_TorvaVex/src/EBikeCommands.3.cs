/*
 * Sends a five-byte command to a battery, controller or display, each with a four-byte CAN id from
 * Config, over the shared serial port, and reads back a framed reply. Each public method picks a
 * command and an id and hands them to PenetrateAsync. PenetrateAsync waits about a second on a
 * thread-pool task, puts a four-byte header in front of the command and calls ReadDataCAN.
 * ReadDataCAN opens mySerialPort if needed and alternates listening windows with sends of the
 * frame. It then takes the reply frame from the received bytes, checks its CRC with Util.CRCSUM
 * and its CAN id, and returns the data bytes, or null when any step fails.
 */
namespace TorvaVex
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Threading.Tasks;

    using System.Printing;
    using System.Windows.Documents;
    using System.Windows.Xps;
    using System.Drawing.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Xps.Packaging;

    using System.Threading;

    public partial class EbikeCommands
    {
        // CAN Read/Write

        private byte[] ReadDataCAN(List<byte> sendHexData, byte[] CANid, ProgressHandler progress, CancellationToken token)
        {
            // result holds the parsed data bytes, or on failure paths the bytes that are logged
            // before null is returned.
            byte[] result = null;

            // The port is opened on first use, as TransmitAndCheckAck does.
            if (!mySerialPort.IsOpen)
                mySerialPort.Open();

            // retry records the attempt, 1 to 3, in which a matching reply header was seen; it
            // stays 1 when none is, and it only feeds the progress split below.
            int retry = 1;

            // received counts the bytes read in the current attempt and stays equal to
            // buffer.Count, because both are reset together at the top of each attempt.
            int received = 0;

            List<byte> buffer = new List<byte>();

            // start is the index of the matched header in buffer; it stays 0 when nothing matches,
            // and the length test after the loops relies on that.
            int start = 0;
            int attempt = 1;
            // There are three attempts of up to twenty 100 ms polls each. The frame is sent only
            // at the end of attempts 1 and 2, so the first window hears only bytes already
            // waiting, and the reply to each send is read in the next attempt. With no match this
            // takes about 60 × 100 ms plus two 100 ms pauses after sending, roughly 6.2 s.
            for (; attempt < 4; attempt++)
            {
                // Starting each attempt with an empty buffer drops whatever arrived before the
                // last send, so leftover bytes from earlier traffic cannot be matched.
                received = 0;
                buffer = new List<byte>();

                int poll = 1;
                for (; poll < 21; poll++)
                {
                    // A cancelled token ends the wait with OperationCanceledException.
                    token.ThrowIfCancellationRequested();

                    // Reads only what is already waiting; zero bytes is a normal empty poll and
                    // just leads to the 100 ms sleep.
                    int available = this.mySerialPort.BytesToRead;
                    byte[] temp = new byte[available];
                    mySerialPort.Read(temp, 0, available);

                    // Logs on every poll, empty ones included.
                    EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(temp));

                    received += available;

                    buffer.AddRange(temp);
                    
                    // Each poll rescans the whole buffer from index 0, so a frame split across
                    // several reads is found once its last byte has arrived.
                    int index = 0;

                    while (index < received)
                    {
                        try
                        {
                            // A reply header is 0x3A 0x50 0x53 followed by bytes 3 and 4 of the
                            // sent frame. With PenetrateAsync's framing those two bytes are the
                            // last header byte 0x4C and the command's leading 0x3A. The header
                            // therefore does not depend on the group or sub-code, and replies are
                            // told apart only by the CAN id bytes at offsets 6 to 9.
                            if (buffer[index] == 0x3a && buffer[index + 1] == 0x50 && buffer[index + 2] == 0x53 && buffer[index + 3] == (sendHexData.ToArray())[3] && buffer[index + 4] == (sendHexData.ToArray())[4])
                            {
                                if (!((int)(received - index - 8) < 0))
                                {
                                    // Byte 5 is the data length, and the frame counts as complete
                                    // only when at least length + 8 bytes are present from the
                                    // header on; for example, a length of 12 needs received ≥
                                    // index + 20.
                                    if (!((int)(received - index - 8) < (int)buffer[index + 5]))
                                    {
                                        if (buffer[index + 6] == CANid[0] && buffer[index + 7] == CANid[1] && buffer[index + 8] == CANid[2] && buffer[index + 9] == CANid[3])
                                        {
                                            // Setting attempt to 3 and poll to 21 lets the loop
                                            // increments end both loops with no further send or
                                            // sleep, and index = received stops the scan.
                                            start = index;
                                            retry = attempt;
                                            attempt = 3;
                                            poll = 21;
                                            index = received;
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Reading past the end of buffer, for a header near its end, throws
                            // and lands here. Ending the scan leaves that header to be tried again
                            // on the next poll, once more bytes have arrived.
                            index = received;
                        }
                        index = index + 1;
                    }

                    // No sleep once a match has set poll to 21.
                    if (poll < 21)
                        Thread.Sleep(100);
                }

                // After a match attempt is 3, so no further send is made.
                if (attempt < 3)
                {
                    EbikeCommands_Logger.Trace("SendData:" + Util.ByteArrayToHexString(sendHexData.ToArray()));

                    // The whole frame is written, header included, and the loop then waits 100 ms
                    // before the next attempt starts polling.
                    mySerialPort.Write(sendHexData.ToArray(), 0, sendHexData.Count);
                    Thread.Sleep(100);
                }
            }

            if (progress != null)
            {
                // Integer division sets the shares: a match in attempt 1 gives 100 and 0, attempt
                // 2 gives 50 and 50, and attempt 3 gives 33 and 67.
                int firstShare = 100 / retry;
                int restShare = 100 - firstShare;

                progress.Split(new double[] { firstShare, restShare });
                progress.Report(" Retry: " + retry, null);
            }

            // Because start never exceeds received, this catches fewer than 13 bytes from the
            // matched header, or fewer than 13 bytes in all when nothing matched and start is 0.
            // Both cases log the raw buffer and give null. With no match but 13 or more bytes, the
            // scan below still runs from index 0 and applies the same header and id tests.
            if (received - start >= 0 && received - start < 13)
            {
                EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(buffer.ToArray()));
                return null;
            }
            else
            {
                // Walks forward from the matched header, and only the first header that fits is
                // taken and judged.
                int position = start;
                for (; position < received; position++)
                {
                    // A header too near the end of the buffer to hold a frame is passed over.
                    if (received - position - 8 >= 0 && buffer[position] == 0x3a && buffer[position + 1] == 0x50 && buffer[position + 2] == 0x53 && buffer[position + 3] == (sendHexData.ToArray())[3] && buffer[position + 4] == (sendHexData.ToArray())[4])
                    {

                        // A frame is data length + 8 bytes: three fixed header bytes, the two
                        // echoed bytes, the length byte, the data and two CRC bytes.
                        byte[] frame = new byte[buffer[position + 5] + 8];
                        frame = buffer.Skip(position).Take(frame.Length).ToArray();
                        result = new byte[frame[5]];

                        // The last byte goes first in the string. For example, trailing bytes 0x34
                        // 0x12 give "1234", which is compared with the string from Util.CRCSUM.
                        string receivedCrc = frame[frame.Length - 1].ToString("X2") + frame[frame.Length - 2].ToString("X2");

                        // The CRC covers everything after the leading 0x3A up to the two CRC
                        // bytes, which is length − 3 bytes from index 1. With 12 data bytes the
                        // frame is 20 bytes and the covered span is bytes 1 to 17.
                        byte[] payload = new byte[frame.Length - 3];
                        Array.Copy(frame, 1, payload, 0, payload.Length);

                        String crc = Util.CRCSUM(payload, payload.Length);
                        if (receivedCrc != crc)
                        {
                            // On a CRC mismatch the whole frame is kept only for the error log;
                            // position = received below then ends the scan, and null is returned.
                            result = frame;
                        }
                        else
                        {
                            // A zero data length yields the one-byte array {0x00} rather than an
                            // empty one.
                            if (frame[5] == 0)
                            {
                                byte[] empty = {
                                  0x0
                                 };
                                result = empty;
                            }
                            else
                                Array.Copy(frame, 6, result, 0, frame[5]);

                            EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(result));

                            // The data must begin with the expected CAN id. This repeats the
                            // polling test for the case where the polling loop found no match and
                            // the scan started at index 0.
                            if (result[0] == CANid[0] && result[1] == CANid[1] && result[2] == CANid[2] && result[3] == CANid[3])
                            {
                                // With eight or more data bytes only the last eight are returned;
                                // for example, 12 data bytes (4 id bytes + 8) give bytes 4 to 11.
                                // Shorter data is returned whole, id included.
                                if (result.Length >= 8)
                                {
                                    byte[] tail = new byte[8];
                                    Buffer.BlockCopy(result, result.Length - 8, tail, 0, 8);

                                    EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(tail));

                                    return tail;
                                }
                                else
                                {
                                    EbikeCommands_Logger.Trace("ReceiveData:" + Util.ByteArrayToHexString(result));

                                    return result;
                                }
                            }
                            else
                            {
                                // A frame with a valid CRC but another device's id is logged as an
                                // error and rejected.
                                EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(result));

                                result = null;

                                return result;
                            }
                        }
                        // Reached only after a CRC mismatch; it skips any later headers, so only
                        // the first fitting frame is judged.
                        position = received;
                    }

                    // When the scan reaches the last byte without taking a frame, the whole buffer
                    // is kept for the error log below.
                    if (position == received - 1)
                        result = buffer.ToArray();
                }

                // Every path that did not return data above ends here and returns null.
                EbikeCommands_Logger.Error("ReceiveData:" + Util.ByteArrayToHexString(result));

                result = null;
                return result;
            }
        }

        private Task<byte[]> PenetrateAsync(byte[] data, byte[] CANid, ProgressHandler progress, CancellationToken token)
        {

            // Neither Task.Run nor Task.Delay gets the token, so cancellation is first noticed at
            // ReadDataCAN's first poll, after the delay. Because the delegate is async, the
            // OperationCanceledException thrown there ends the returned task as canceled.
            return Task.Run(async delegate
            {
                // Each request waits a fixed 1 s and then blocks a further 50 ms before anything
                // is read or sent, on top of ReadDataCAN's own timing.
                await Task.Delay(1000);
                Thread.Sleep(50);
                // The header goes in front of the command, so bytes 3 and 4 of the sent frame,
                // which ReadDataCAN expects echoed in the reply, are header[3] and data[0].
                byte[] header = new byte[] { 0x3A, 0x40, 0x4D, 0x4C };
                byte[] _data = data;
                List<byte> frame = null;
                List<byte> sendList = null;
                frame = new List<byte>();
                frame.AddRange(header);
                frame.AddRange(_data);
                sendList = new List<byte>();
                sendList.AddRange(frame);
                byte[] response = null;
                // An empty report is made before the exchange; ReadDataCAN later splits the
                // handler and reports the retry count.
                if (progress != null)
                    progress.Report("");
                // One full ReadDataCAN exchange of up to three rounds; no reply gives null. The
                // token is checked at each of ReadDataCAN's polls.
                response = ReadDataCAN(sendList, CANid, progress, token);
                // Both non-null branches return the response unchanged, so the task yields either
                // null or ReadDataCAN's data bytes, at most eight of them.
                if (response == null)
                {
                    return null;
                }
                else if (response.Length < 13)
                {
                    return response;
                }
                else
                {
                    return response;
                }
            });

        }

        public Task<byte[]> GetBatteryTempAsync(ProgressHandler progress, CancellationToken token)
        {
            // Every command here is 0x3A 0x50 0x53, a group byte and a sub-code. The battery
            // queries use group 0x41 with Config.BatteryCANId, and their sub-codes run 0x00 to
            // 0x0A, 0x0D to 0x0F, and 0x13 to 0x16.
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x00 };
            byte[] _CANid = Config.BatteryCANId;
            return PenetrateAsync(command, _CANid, progress, token);
        }

        public Task<byte[]> GetBatteryMatchInfoAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x01 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetBatteryDataAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x02 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetCellVoltage1Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x03 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetCellVoltage2Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x04 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetCellVoltage3Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x05 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetCellVoltage4Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x06 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetVoltageCurrentAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x07 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetBatteryWarningAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x08 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetBatterySafeAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x09 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        /// <summary>
        /// Sub-code 0x0A; this is the last of the consecutive battery codes before the jump to
        /// 0x0D.
        /// </summary>
        public Task<byte[]> GetRedordDataAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x0A };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetSN1Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x0D };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetSN2Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x0E };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetSN3Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x0F };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetFWAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x13 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetHW1Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x14 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetHW2Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x15 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetRTCAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x41, 0x16 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetBatteryStatusAsync(ProgressHandler progress, CancellationToken token)
        {
            // Battery status uses group 0xAA with sub-code 0x00, still addressed to the battery
            // id.
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0xAA, 0x00 };
            byte[] canId = Config.BatteryCANId;
            return PenetrateAsync(command, canId, progress, token);
        }
        ////控制器
        public Task<byte[]> GetControlMatchAsync(ProgressHandler progress, CancellationToken token)
        {
            // Controller commands use group 0x55 with Config.ControlCANId; their sub-codes are
            // 0x00 to 0x06, then 0x10 and 0x13 to 0x16.
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x00 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlData2Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x01 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlData3Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x02 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlData4Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x03 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlData5Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x04 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlData6Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x05 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlData7Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x06 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlVersionAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x10 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlHW1Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x13 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlHW2Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x14 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlFW1Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x15 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetControlFW2Async(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0x16 };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }
        //显示仪
        public Task<byte[]> GetDisplayMatchInfoAsync(ProgressHandler progress, CancellationToken token)
        {
            // Display commands use group 0x54 with Config.DisplayCANId; their sub-codes are 0x00,
            // 0x01 and 0x10.
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x54, 0x00 };
            byte[] canId = Config.DisplayCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetDisplayDataAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x54, 0x01 };
            byte[] canId = Config.DisplayCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        public Task<byte[]> GetDisplayVersionAsync(ProgressHandler progress, CancellationToken token)
        {
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x54, 0x10 };
            byte[] canId = Config.DisplayCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        /// <summary>
        /// Goes through the same exchange as the queries, so the task gives null when the
        /// display sends no accepted reply.
        /// </summary>
        public Task<byte[]> DisplayInPSPModeAsync(ProgressHandler progress, CancellationToken token)
        {
            // Sub-code 0xAA in the display group; ControlInPSPModeAsync sends the same sub-code in
            // the controller group.
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x54, 0xAA };
            byte[] canId = Config.DisplayCANId;
            return PenetrateAsync(command, canId, progress, token);
        }

        /// <summary>
        /// Goes through the same exchange as the queries, so the task gives null when the
        /// controller sends no accepted reply.
        /// </summary>
        public Task<byte[]> ControlInPSPModeAsync(ProgressHandler progress, CancellationToken token)
        {
            // Like every command here, the reply is matched by the controller id rather than by
            // this sub-code.
            byte[] command = new byte[] { 0x3A, 0x50, 0x53, 0x55, 0xAA };
            byte[] canId = Config.ControlCANId;
            return PenetrateAsync(command, canId, progress, token);
        }
    }
}
