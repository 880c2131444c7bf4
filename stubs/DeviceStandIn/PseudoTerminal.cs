// Stands in for the serial cable: a Linux pseudo-terminal whose slave path (e.g. /dev/pts/3) a
// System.IO.Ports.SerialPort opens like a COM port, while DeviceStandIn reads and writes the
// master side. Bytes pass unchanged (raw mode).
using System;
using System.Runtime.InteropServices;

namespace DeviceStandIn
{
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 0x2, O_NOCTTY = 0x100, TCSANOW = 0;
        private const short POLLIN = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint n, int timeoutMs);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern int close(int fd);

        private int master;

        /// <summary>The path to give to SerialPort (CommunicationPortFunctions.Port).</summary>
        public string SlavePath { get; }

        public PseudoTerminal()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // Master and slave share one termios; raw mode passes every byte unchanged.
            var termios = new byte[256];
            tcgetattr(master, termios);
            cfmakeraw(termios);
            tcsetattr(master, TCSANOW, termios);
        }

        /// <summary>Bytes the program wrote, waiting up to timeoutMs; empty when none came.</summary>
        public byte[] Read(int timeoutMs)
        {
            var fds = new PollFd { fd = master, events = POLLIN };
            if (poll(ref fds, 1, timeoutMs) <= 0 || (fds.revents & POLLIN) == 0)
            {
                // No program has the slave open yet (hang-up): wait instead of spinning.
                if (fds.revents != 0) System.Threading.Thread.Sleep(timeoutMs);
                return new byte[0];
            }
            var buffer = new byte[4096];
            var n = read(master, buffer, buffer.Length);
            return n <= 0 ? new byte[0] : buffer[..(int)n];
        }

        public void Write(byte[] data)
        {
            write(master, data, data.Length);
        }

        public void Dispose()
        {
            if (master >= 0) close(master);
            master = -1;
        }
    }
}
