using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex.Functions
{
    /// <summary>
    /// The serial port the program talks to the bike on, with its settings (from SysConfig.xml
    /// or the port window) and the kind of bike found on it. EbikeCommands and BatteryCommands
    /// run their frames over mySerialPort; the bootloader steps use SendData and ReceiveAsync.
    /// </summary>
    public class CommunicationPortFunctions
    {
        public enum PortTypes { Others, Bafang, Ananda }

        /// <summary>One-byte commands that stop or start the bike's own polling.</summary>
        public enum PollingCommand : byte { QuitPolling = 0x51 }

        public SerialPort mySerialPort = new SerialPort();
        public PortTypes PortType = PortTypes.Others;

        public string Port { get; set; }
        public int Baudrate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public int CellNr { get; set; }

        /// <summary>Raised with a running count each time bytes arrive in ReceiveAsync.</summary>
        public event EventHandler<int> OnAliveEvent;
        /// <summary>Raised with a text when the port opens, fails to open or closes.</summary>
        public event EventHandler<string> OnMessageEvent;

        private int aliveCounter;

        public bool IsOpen
        {
            get { return mySerialPort != null && mySerialPort.IsOpen; }
        }

        /// <summary>Opens the port with the current settings; an open port is left as it is.</summary>
        public void Open()
        {
            if (IsOpen)
                return;
            mySerialPort.PortName = Port;
            mySerialPort.BaudRate = Baudrate;
            mySerialPort.Parity = Parity;
            mySerialPort.DataBits = DataBits;
            mySerialPort.StopBits = StopBits;
            mySerialPort.Open();
            OnMessageEvent?.Invoke(this, "Open " + Port);
        }

        /// <summary>As Open(); err is "" on success, else the reason.</summary>
        public void Open(out string err)
        {
            err = "";
            try
            {
                Open();
            }
            catch (Exception ex)
            {
                err = ex.Message;
                OnMessageEvent?.Invoke(this, err);
            }
        }

        public void Close()
        {
            if (IsOpen)
                mySerialPort.Close();
            OnMessageEvent?.Invoke(this, "Close " + Port);
        }

        public void SendData(byte[] data)
        {
            Open();
            mySerialPort.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Waits up to 3 s for bytes and returns what arrived (at most maxSize bytes) once the
        /// line has been quiet for 100 ms, or null if nothing came.
        /// </summary>
        public async Task<byte[]> ReceiveAsync(int maxSize, CancellationToken token)
        {
            var received = new List<byte>();
            for (int quiet = 0, waited = 0; waited < 3000 && (received.Count == 0 || quiet < 100) && received.Count < maxSize; waited += 20)
            {
                token.ThrowIfCancellationRequested();
                int n = mySerialPort.BytesToRead;
                if (n > 0)
                {
                    var buffer = new byte[n];
                    n = mySerialPort.Read(buffer, 0, n);
                    received.AddRange(buffer.Take(n));
                    quiet = 0;
                    OnAliveEvent?.Invoke(this, ++aliveCounter);
                }
                else
                    quiet += 20;
                await Task.Delay(20, token);
            }
            return received.Count == 0 ? null : received.Take(maxSize).ToArray();
        }

        /// <summary>
        /// Sends the one-byte command until the bike answers, three times at most, and returns
        /// the answer or null. With discardInBuffer, bytes still waiting from the bike's own
        /// polling are dropped first.
        /// </summary>
        public async Task<byte[]> SendUntilAnswerAsync(PollingCommand command, int maxSize, CancellationToken token, bool discardInBuffer)
        {
            Open();
            if (discardInBuffer)
                mySerialPort.DiscardInBuffer();
            for (int attempt = 0; attempt < 3; attempt++)
            {
                SendData(new byte[] { (byte)command });
                var answer = await ReceiveAsync(maxSize, token);
                if (answer != null)
                    return answer;
            }
            return null;
        }
    }
}
