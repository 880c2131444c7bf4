// Stands in for the e-bike's battery, controller and display, and for the communication tool
// ("EN") they hang on, at the far end of the serial line the program drives with EbikeCommands
// and BatteryCommands. Devices listens on a pseudo-terminal (PortName, e.g. /dev/pts/3) and
// answers, from the state it keeps, the frames those classes send, laid out as their callers
// read the replies:
//   request 3A 53 50 FC FCC LEN DATA CRC   reply 3A 50 53 FC FCC LEN PAYLOAD CRC
//   pass-through 3A 40 4D 4C 3A 50 53 <part> <item>   (Ananda parts, reply FC 4C FCC 3A)
// LEN of a request is 1, 2 or 4 bytes (low first); the form whose CRC checks is taken. The CRC is
// CRC-16/MODBUS, low byte first, over every byte after the 3A up to the CRC, LEN and DATA
// included. Frames it does not know get no answer. The riding-mode bootload (MainWindow.8) goes as
// raw bytes: QuitPolling 51, a command 6C/6E/71 with a 3-byte address, then 128-byte blocks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public enum Bike { Bafang, Ananda }

    /// <summary>A part flashed page by page (IAP): the battery or the tool.</summary>
    public class FlashPart
    {
        public byte FW, HW;
        public bool InIap;
        public int Pages;
        public SortedDictionary<int, byte[]> ReceivedPages = new SortedDictionary<int, byte[]>();
        /// <summary>The pages joined, set by IAP_ACTIVE once every page came.</summary>
        public byte[] Image;
    }

    /// <summary>A bootloader over BT (FC 0x61 Ananda controller ... 0x64 Bafang display).</summary>
    public class BtFlash
    {
        public byte[] Header;
        public int Size;
        public ushort Crc;
        public SortedDictionary<int, byte[]> Blocks = new SortedDictionary<int, byte[]>();
        public byte[] Image { get { return Blocks.Values.SelectMany(b => b).ToArray(); } }
        public bool Finished;
    }

    public sealed class Devices : IDisposable
    {
        private readonly PseudoTerminal pty = new PseudoTerminal();
        private readonly Thread thread;
        private volatile bool stop;
        private readonly List<byte> input = new List<byte>();
        private readonly object gate = new object();

        public string PortName { get { return pty.SlavePath; } }

        public Bike Bike = Bike.Bafang;
        /// <summary>Nothing on the line answers.</summary>
        public bool Silent;
        /// <summary>Replies go out with a wrong CRC while set.</summary>
        public bool CorruptReplies;
        /// <summary>A reply of several frames goes out one frame at a time, this many ms apart.</summary>
        public int FrameGapMs;
        /// <summary>Battery commands answered with a single 00 (OK) get an empty payload while set.</summary>
        public bool EmptyAcks;
        /// <summary>The last request frame received.</summary>
        public byte[] LastRequest;

        // Battery (BMS) and tool
        public FlashPart Battery = new FlashPart { FW = 7, HW = 3 };
        public FlashPart Tool = new FlashPart { FW = 2, HW = 1 };
        private FlashPart iapTarget;
        public string BatterySN = "BT0123456789ABCD", HWType = "BPTSA1-01", FWType = "TLEAD1100", ManufactureName = "TORVA", PartNumber = "PN0001";
        public ushort[] CellMillivolts = { 3600, 3610, 3620, 3605, 3615, 3600, 3610, 3620, 3605, 3615 };
        public short TemperatureDeciKelvin = 2981, CurrentMilliamps = -1000;
        public byte RelativeSOC = 80, SOH = 95;
        public ushort FullChargeCapacity = 10000, DesignCapacity = 10400, CycleCount = 12, LastChargeInterval = 5, MaxChargeInterval = 30;
        /// <summary>Byte 1 alarm bits 0x01-0x40, byte 6 bit 0x04 a bad cell.</summary>
        public byte[] BMSStatus = new byte[7];
        /// <summary>CMD16 self-test flags (bytes 6, 7, 11, 13, 15).</summary>
        public byte[] SelfTest = new byte[16];
        /// <summary>Stored records by type (5 to 10), read by GetFirstUsedTime.</summary>
        public Dictionary<byte, List<byte[]>> Records = new Dictionary<byte, List<byte[]>>();
        /// <summary>SOC setting blocks by the FCC that wrote them.</summary>
        public Dictionary<byte, byte[]> EEV = new Dictionary<byte, byte[]> { { 0x51, new byte[14] }, { 0x53, new byte[12] }, { 0x55, new byte[4] }, { 0x57, new byte[2] } };
        public Dictionary<byte, bool> PreChargePorts = new Dictionary<byte, bool>();
        public int Resets;
        public byte ErrorB1, ErrorB4;
        /// <summary>Torque and cadence sensors (now, maximum), in hundredths.</summary>
        public ushort Torque = 1250, TorqueMax = 8000, Cadence = 7190, CadenceMax = 12000;
        /// <summary>Controller serials bound in the battery (4 bytes Ananda, 8 ASCII Bafang).</summary>
        public List<byte[]> BoundControllers = new List<byte[]>();
        public byte[] RTC = { 24, 5, 17, 5, 12, 30, 15 };

        // Controller and display
        public string BafangControllerSN = "CT123456", BafangFirmware = "CR10S250.V21";
        public byte[] AnandaControllerSN = { 0x12, 0x34, 0x56, 0x78 };
        public string AnandaControllerHW = "HW-AN01", AnandaControllerFW = "FWAN0203";
        /// <summary>The versions the parts give to their direct read (FC 0x18 / 0x20), on both bikes.</summary>
        public byte ControllerFW = 21, ControllerHW = 1, DisplayFW = 5, DisplayHW = 1;
        /// <summary>1 control, 2 standard, 3 dynamic.</summary>
        public byte RidingMode = 2;
        public byte ControllerFault, DisplayFault;
        public Dictionary<byte, BtFlash> BtFlashes = new Dictionary<byte, BtFlash>();
        /// <summary>The image of the last riding-mode bootload (raw bytes, no frames).</summary>
        public List<byte> SerialImage;
        private byte serialCommand;

        public Devices()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "DeviceStandIn" };
            thread.Start();
        }

        public void Dispose()
        {
            stop = true;
            thread.Join();
            pty.Dispose();
        }

        private void Run()
        {
            var lastFault = DateTime.MinValue;
            var lastByte = DateTime.Now;
            while (!stop)
            {
                var bytes = pty.Read(20);
                if (bytes.Length > 0) { input.AddRange(bytes); lastByte = DateTime.Now; }
                lock (gate)
                {
                    while (input.Count > 0 && Take()) { }
                    // A riding-mode bootload's short last block, or its end, shows by the line going quiet.
                    if (serialCommand != 0 && input.Count > 0 && (DateTime.Now - lastByte).TotalMilliseconds > 60) SerialQuiet();
                    // A head that never completes a frame is dropped once the line is quiet.
                    if (input.Count > 0 && (DateTime.Now - lastByte).TotalMilliseconds > 300) { input.RemoveAt(0); lastByte = DateTime.Now; }
                    // A faulted part keeps reporting its fault (ReadError listens for it).
                    if ((ControllerFault != 0 || DisplayFault != 0) && !Silent && (DateTime.Now - lastFault).TotalMilliseconds > 300)
                    {
                        lastFault = DateTime.Now;
                        if (ControllerFault != 0) Send(Frame(0x06, 0x21, new byte[] { 0x00, 0x00, 0x2E, 0x02, ControllerFault }));
                        if (DisplayFault != 0) Send(Frame(0x06, 0x21, new byte[] { 0x00, 0x00, 0x2E, 0x03, DisplayFault }));
                    }
                }
            }
        }

        /// <summary>Handles the frame at the head of the input; false when more bytes are needed.</summary>
        private bool Take()
        {
            var b = input;
            if (b[0] == 0x51 && b.Count == 1) { b.Clear(); Send(new byte[] { 0x00 }); return true; }   // QuitPolling
            if (serialCommand != 0)
            {
                if (b.Count < 128) return false;
                SerialBlock(128);
                return true;
            }
            if (b.Count == 4 && (b[0] == 0x6C || b[0] == 0x6E || b[0] == 0x71))
            {
                // Riding-mode bootload (control 6C, standard 6E, dynamic 71) at the address in bytes 1-3:
                // 71 is echoed, the others get OK; 128-byte blocks follow, each answered with OK.
                serialCommand = b[0];
                SerialImage = new List<byte>();
                b.Clear();
                Send(new[] { serialCommand == 0x71 ? serialCommand : (byte)0 });
                return true;
            }
            if (b[0] != 0x3A) { b.RemoveAt(0); return true; }
            if (b.Count < 5) return false;
            if (b[1] == 0x40 && b[2] == 0x4D && b[3] == 0x4C)
            {
                if (b[4] != 0x3A) { b.RemoveAt(0); return true; }
                if (b.Count < 9) return false;
                var inner = b.Skip(4).Take(5).ToArray();
                LastRequest = b.Take(9).ToArray();
                b.RemoveRange(0, 9);
                if (!Silent) Penetrate(inner[3], inner[4]);
                return true;
            }
            if (b[1] != 0x53 || b[2] != 0x50) { b.RemoveAt(0); return true; }
            bool waiting = false;
            foreach (int width in new[] { 1, 2, 4 })
            {
                if (b.Count < 6 + width) { waiting = true; continue; }
                long len = width == 1 ? b[5] : width == 2 ? b[5] | b[6] << 8 : BitConverter.ToUInt32(b.Skip(5).Take(4).ToArray(), 0);
                long total = 5 + width + len + 2;
                if (len > 70000) continue;
                if (b.Count < total) { waiting = true; continue; }
                var frame = b.Take((int)total).ToArray();
                if (Crc(frame.Skip(1).Take((int)total - 3).ToArray()) != (frame[total - 2] | frame[total - 1] << 8)) continue;
                b.RemoveRange(0, (int)total);
                LastRequest = frame;
                if (!Silent) Command(frame[3], frame[4], frame.Skip(5 + width).Take((int)len).ToArray());
                return true;
            }
            if (waiting) return false;
            b.RemoveAt(0);
            return true;
        }

        private void Command(byte fc, byte fcc, byte[] data)
        {
            if (fc == 0x10 || fc == 0x0E) BatteryCommand(fc, fcc, data);
            else if (fc == 0x06) Mitevik(fcc, data);
            else if (fc >= 0x61 && fc <= 0x64) Bootloader(fc, fcc, data);
            else if (fc == 0x18 && fcc == 0x51) Reply(fc, fcc, new byte[] { 0, ControllerFW, ControllerHW });
            else if (fc == 0x20 && fcc == 0x41) Reply(fc, fcc, new byte[] { 0, DisplayFW, DisplayHW });
            else if (fc == 0x50 && fcc == 0x0B && data.Length == 0 && Bike == Bike.Bafang)
                Reply(fc, fcc, Encoding.ASCII.GetBytes(BafangFirmware + "CSD"[RidingMode - 1]));
            else if (fc == 0x50 && fcc == 0x08)
                Reply(fc, fcc, new byte[] { RelativeSOC, ErrorB1 });
            else if (fc == 0x50 && fcc == 0x33)
                Reply(fc, fcc, BitConverter.GetBytes((short)(CurrentMilliamps / 10)).Concat(BitConverter.GetBytes((ushort)(PackMillivolts / 10))).Concat(new byte[] { 1, ErrorB4 }).ToArray());
            else if (fc == 0x50 && fcc == 0x34 && data.Length == 1 && (data[0] == 1 || data[0] == 2))
                Reply(fc, fcc, BitConverter.GetBytes(data[0] == 1 ? Torque : Cadence).Concat(BitConverter.GetBytes(data[0] == 1 ? TorqueMax : CadenceMax)).ToArray());
            else if (fc == 0x80 && fcc == 0x31)
            {
                // Unbind the controllers from the battery named by its serial.
                bool ours = Encoding.ASCII.GetString(data) == BatterySN;
                if (ours) BoundControllers.Clear();
                Reply(fc, fcc, new byte[] { (byte)(ours ? 0 : 1) });
            }
            else if (fc == 0xFE && fcc == 0x21 && data.SequenceEqual(new byte[] { 0x5C, 0x00, 0x00, 0x05 }))
            {
                // The binding list: a count frame, then one frame per serial, in one burst.
                var id = new byte[] { 0x20, 0x01, 0x00, 0x06 };
                var frames = Frame(fc, fcc, id.Concat(new byte[] { 0, (byte)BoundControllers.Count }).ToArray()).ToList();
                for (int i = 0; i < BoundControllers.Count; i++)
                    frames.AddRange(Frame(fc, fcc, id.Concat(new[] { (byte)(i + 1) }).Concat(BoundControllers[i]).ToArray()));
                SendFrames(frames.ToArray());
            }
            else if (fc == 0xFE && fcc == 0x30)
            {
                // Bind and unbind send the same frame: a bound serial is unbound, another one is
                // bound (at most 8); a single 00 unbinds all.
                byte status = 0;
                var bound = BoundControllers.FindIndex(s => s.SequenceEqual(data));
                if (data.Length == 1 && data[0] == 0) BoundControllers.Clear();
                else if (bound >= 0) BoundControllers.RemoveAt(bound);
                else if ((data.Length == 4 || data.Length == 8) && BoundControllers.Count < 8) BoundControllers.Add(data);
                else status = 1;
                Reply(fc, fcc, new byte[] { 0x06, 0x00, 0x00, 0x20, status, 0, 0, 0, 0, 0, 0, 0 });
            }
        }

        /// <summary>
        /// A quiet line during a riding-mode bootload: the start-application command (6D, 6F) or the
        /// next frame ends it and the controller runs the new mode; anything else is a short block.
        /// </summary>
        private void SerialQuiet()
        {
            bool frame = input.Count > 7 && input[0] == 0x3A && input[1] == 0x53 && input[2] == 0x50;
            if (frame || serialCommand != 0x71 && input[0] == serialCommand + 1 && input.Count <= 2)
            {
                RidingMode = (byte)(serialCommand == 0x6C ? 1 : serialCommand == 0x6E ? 2 : 3);
                serialCommand = 0;
                if (!frame) { input.Clear(); Send(new byte[] { 0 }); }
            }
            else SerialBlock(input.Count);
        }

        private void SerialBlock(int count)
        {
            SerialImage.AddRange(input.Take(count));
            input.RemoveRange(0, count);
            Send(new byte[] { 0 });
        }

        private ushort PackMillivolts { get { return (ushort)CellMillivolts.Sum(v => v); } }

        private void BatteryCommand(byte fc, byte fcc, byte[] data)
        {
            byte[] r = null;
            var part = fc == 0x0E ? Tool : Battery;
            switch (fcc)
            {
                case 0x01: case 0x41: r = new byte[] { 0, part.FW, part.HW }; break;
                case 0x02: r = Encoding.ASCII.GetBytes(HWType); break;
                case 0x03: r = Encoding.ASCII.GetBytes(FWType); break;
                case 0x04: r = Encoding.ASCII.GetBytes(BatterySN); break;
                case 0x05: r = Encoding.ASCII.GetBytes(ManufactureName); break;
                case 0x06: r = BMSStatus; break;
                case 0x08: r = BitConverter.GetBytes(TemperatureDeciKelvin); break;
                case 0x09: r = BitConverter.GetBytes(PackMillivolts); break;
                case 0x0A: r = BitConverter.GetBytes(CurrentMilliamps); break;
                case 0x0D: r = new[] { RelativeSOC }; break;
                case 0x0F: r = BitConverter.GetBytes((ushort)(FullChargeCapacity * RelativeSOC / 100)); break;
                case 0x10: r = BitConverter.GetBytes(FullChargeCapacity); break;
                case 0x11: r = CellMillivolts.Take(7).SelectMany(BitConverter.GetBytes).ToArray(); break;
                case 0x12: r = CellMillivolts.Skip(7).SelectMany(BitConverter.GetBytes).ToArray(); break;
                case 0x13: r = BitConverter.GetBytes(LastChargeInterval); break;
                case 0x14: r = BitConverter.GetBytes(MaxChargeInterval); break;
                case 0x15: r = new[] { SOH }; break;
                case 0x16: r = SelfTest; break;
                case 0x17: r = BitConverter.GetBytes(CycleCount); break;
                case 0x18: r = BitConverter.GetBytes(DesignCapacity); break;
                case 0x19:
                    // [type, number] -> [records stored, number, record...]; number 0 when absent.
                    List<byte[]> list;
                    if (data.Length != 2 || !Records.TryGetValue(data[0], out list)) break;
                    r = data[1] >= 1 && data[1] <= list.Count ? new[] { (byte)list.Count, data[1] }.Concat(list[data[1] - 1]).ToArray() : new byte[] { (byte)list.Count, 0 };
                    break;
                case 0x1A: r = BitConverter.GetBytes(PackMillivolts); break;
                case 0x1B: r = BitConverter.GetBytes(CurrentMilliamps); break;
                case 0x1C: r = BitConverter.GetBytes(FullChargeCapacity); break;
                case 0x1D: r = BitConverter.GetBytes((ushort)(FullChargeCapacity * RelativeSOC / 100)); break;
                case 0x1E: r = BitConverter.GetBytes(DesignCapacity); break;
                case 0x1F: r = new[] { RelativeSOC }; break;
                case 0x50: case 0x52: case 0x54: case 0x56:
                    EEV.TryGetValue((byte)(fcc + 1), out r); break;
                case 0x5B:
                    // The OCV block carries its own CRC, high byte first, in its last two bytes.
                    bool crcOk = data.Length > 2 && Crc(data.Take(data.Length - 2).ToArray()) == (data[data.Length - 2] << 8 | data[data.Length - 1]);
                    if (crcOk) EEV[fcc] = data;
                    r = new[] { (byte)(crcOk ? 0 : 1) };
                    break;
                case 0x51: case 0x53: case 0x55: case 0x57: case 0x59:
                    EEV[fcc] = data; r = new byte[] { 0 }; break;
                case 0x5C: PreChargePorts[data[0]] = data[1] != 0; r = new byte[] { 0 }; break;
                case 0x5D: Resets++; r = new byte[] { 0 }; break;
                case 0x5E:
                    if (data[0] == 0xB1) ErrorB1 = 0;
                    if (data[0] == 0xB4) ErrorB4 = 0;
                    r = new byte[] { 0 };
                    break;
                case 0x90: iapTarget = part; r = new byte[] { 0, (byte)(part.InIap ? 1 : 0) }; break;
                case 0x91: r = new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes(PartNumber)).ToArray(); break;
                case 0x92:
                    var target = iapTarget ?? Battery;
                    target.InIap = true;
                    target.Pages = data[0] | data[1] << 8;
                    target.ReceivedPages.Clear();
                    r = new byte[] { 0 };
                    break;
                case 0x93:
                    bool take = iapTarget != null && iapTarget.InIap && data.Length > 2;
                    if (take) iapTarget.ReceivedPages[data[0] | data[1] << 8] = data.Skip(2).ToArray();
                    r = new[] { (byte)(take ? 0 : 1) };
                    break;
                case 0x94:
                    bool complete = iapTarget != null && iapTarget.InIap && iapTarget.ReceivedPages.Count == iapTarget.Pages;
                    if (complete)
                    {
                        iapTarget.Image = iapTarget.ReceivedPages.Values.SelectMany(p => p).ToArray();
                        iapTarget.InIap = false;
                    }
                    r = new[] { (byte)(complete ? 0 : 1) };
                    break;
            }
            if (EmptyAcks && r != null && r.Length == 1 && r[0] == 0) Reply(fc, fcc, new byte[0]);
            else if (r != null && r.Length > 0) Reply(fc, fcc, r);
        }

        /// <summary>Bafang-bus frames passed through FC 06 (see EbikeCommands.4).</summary>
        private void Mitevik(byte fcc, byte[] data)
        {
            var reset0 = new byte[] { 0x02, 0x60, 0x2C, 0x04 };
            if (data.Length == 10 && Encoding.ASCII.GetString(data, 5, 3) == "usr")
            {
                // In/out of PSP mode: acknowledged by the part with a last byte 00.
                byte dst = data[1];
                if (dst == 0x04 || Bike == Bike.Bafang && (dst == 0x02 || dst == 0x03))
                    Send(Frame(0x06, fcc, new byte[] { 0x00, 0x00, 0x2E, dst, 0x00, 0x00 }));
            }
            else if (data.Length == 7 && Crc(data.Skip(1).Take(2).ToArray()) == (data[5] | data[6] << 8))
            {
                byte dst = data[1], index = data[3], sub = data[4];
                if (dst == 0x1F && index == 0x01 && sub == 0x07)
                    SendFrames(LongRead(fcc, new byte[] { 0x07, 0x60, 0x2C, 0x03 }, new byte[] { 0x00 }).Concat(LongRead(fcc, reset0, new byte[] { 0x00 })).ToArray());
                else if (dst == 0x02 && index == 0x60 && sub == 0x03 && Bike == Bike.Bafang)
                    SendFrames(LongRead(fcc, new byte[] { 0x03, 0x60, 0x2C, 0x02 }, Encoding.ASCII.GetBytes(BafangControllerSN)));
                else if (dst == 0x02 && index == 0x60 && sub == 0x0D)
                    SendFrames(LongRead(fcc, reset0, new byte[] { 0, 0, 0, 0, RidingMode, 0 }));
                else if (dst == 0x04 && (sub == 0x02 || sub == 0x04))
                    SendFrames(LongRead(fcc, reset0, Encoding.ASCII.GetBytes(BatterySN)));
            }
            else if (data.Length == 6)
            {
                // Debug info written: byte 4 is the riding mode.
                bool valid = data[4] >= 1 && data[4] <= 3;
                if (valid) RidingMode = data[4];
                SendFrames(LongRead(fcc, reset0, new[] { (byte)(valid ? 0 : 1) }));
            }
        }

        /// <summary>
        /// A multi-frame Bafang read: a start frame naming the byte count, frames of 8 bytes
        /// numbered from 0 (id 2D), and the end frame (id 2E) with the rest.
        /// </summary>
        private byte[] LongRead(byte fcc, byte[] id, byte[] content)
        {
            var frames = new List<byte>(Frame(0x06, fcc, id.Concat(new byte[] { 0, (byte)content.Length }).ToArray()));
            int last = Math.Max(1, (content.Length + 7) / 8);
            for (int seq = 0; seq < last; seq++)
            {
                var chunk = content.Skip(seq * 8).Take(seq < last - 1 ? 8 : content.Length - seq * 8);
                frames.AddRange(Frame(0x06, fcc, new byte[] { (byte)seq, 0x00, (byte)(seq < last - 1 ? 0x2D : 0x2E), id[3], 0 }.Concat(chunk).ToArray()));
            }
            return frames.ToArray();
        }

        /// <summary>Ananda parts behind the pass-through: reply = CAN id + 8 data bytes.</summary>
        private void Penetrate(byte part, byte item)
        {
            byte[] d = null;
            if (part == 0x41 && item == 0x16) d = RTC.Concat(new byte[] { 0 }).ToArray();
            else if (Bike == Bike.Ananda && part == 0x54 && item == 0xAA) d = new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 };
            else if (Bike == Bike.Ananda && part == 0x55)
            {
                if (item == 0xAA) d = new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 };
                else if (item == 0x05) d = new byte[4].Concat(AnandaControllerSN).ToArray();
                else if (item == 0x13) d = Encoding.ASCII.GetBytes(AnandaControllerHW.PadRight(8, '\0'));
                else if (item == 0x15) d = Encoding.ASCII.GetBytes(AnandaControllerFW.PadRight(8, '\0'));
                else if (item == 0x01) d = new byte[] { 0, 0, 0, 0, 0, (byte)(ControllerFault != 0 ? ControllerFault : DisplayFault != 0 ? 0x60 : 0), 0, 0 };
            }
            if (d != null) Reply(0x4C, 0x3A, new byte[] { part, 0x00, 0x00, 0x06 }.Concat(d.Take(8)).ToArray());
        }

        /// <summary>Firmware over BT: enter (20), size (30), numbered blocks (81), exit (80).</summary>
        private void Bootloader(byte fc, byte fcc, byte[] data)
        {
            BtFlash flash;
            BtFlashes.TryGetValue(fc, out flash);
            byte? r = null;
            if (fcc == 0x20) { BtFlashes[fc] = new BtFlash { Header = data }; r = 1; }
            else if (flash != null && fcc == 0x30)
            {
                // Ananda: size 3 bytes + CRC-16 2 bytes, low first; Bafang: the size as hex digits.
                if (fc <= 0x62 && data.Length == 5) { flash.Size = data[0] | data[1] << 8 | data[2] << 16; flash.Crc = (ushort)(data[3] | data[4] << 8); }
                else flash.Size = data.Aggregate(0, (n, x) => n << 8 | x);
                r = 1;
            }
            else if (flash != null && fcc == 0x81 && data.Length > 1) { flash.Blocks[data[0]] = data.Skip(1).ToArray(); r = data[0]; }
            else if (flash != null && fcc == 0x80)
            {
                var image = flash.Image;
                flash.Finished = image.Length == flash.Size && (fc > 0x62 || Crc(image) == flash.Crc);
                r = (byte)(flash.Finished ? 1 : 0);
            }
            if (r != null) Reply(fc, fcc, new[] { r.Value });
        }

        private void Reply(byte fc, byte fcc, byte[] payload)
        {
            Send(Frame(fc, fcc, payload));
        }

        private byte[] Frame(byte fc, byte fcc, byte[] payload)
        {
            var f = new List<byte> { 0x3A, 0x50, 0x53, fc, fcc, (byte)payload.Length };
            f.AddRange(payload);
            var crc = Crc(f.Skip(1).ToArray());
            if (CorruptReplies) crc ^= 0x5555;
            f.Add((byte)crc);
            f.Add((byte)(crc >> 8));
            return f.ToArray();
        }

        private void Send(byte[] bytes)
        {
            pty.Write(bytes);
        }

        /// <summary>Reply frames back to back, FrameGapMs apart.</summary>
        private void SendFrames(byte[] frames)
        {
            for (int at = 0; at < frames.Length; at += frames[at + 5] + 8)
            {
                if (at > 0) Thread.Sleep(FrameGapMs);
                Send(frames.Skip(at).Take(frames[at + 5] + 8).ToArray());
            }
        }

        /// <summary>CRC-16/MODBUS.</summary>
        private static ushort Crc(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var x in data)
            {
                crc ^= x;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
