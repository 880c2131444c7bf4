namespace TorvaVex.Functions
{
    /// <summary>
    /// Programming commands of the riding-mode bootload (MainWindow.8): a command byte followed by
    /// the 24-bit start address, or the command byte alone.
    /// </summary>
    public static class FirmwareUpdate
    {
        /// <summary>Download of the data-base file (dynamic mode); the e-bike echoes the command.</summary>
        public enum commExt7 : byte { DownLoadDBfileCmd = 0x71 }

        /// <summary>Control mode: download of the code, then start of the application.</summary>
        public enum commExt6C : byte { DownloadNcodeCmd = 0x6C, DownLoadCarelevoAppl = 0x6D }

        /// <summary>Standard mode: download of the code, then start of the application.</summary>
        public enum commExt6CR : byte { DownloadNcodeCmd = 0x6E, DownLoadCarelevoAppl = 0x6F }

        /// <summary>
        /// The command in byte 0 of the parameter (whose byte 0 is left free for it), as the
        /// standard mode sends it by hand: { 0, 04, 00, 00 } gives { cmd, 04, 00, 00 }.
        /// </summary>
        public static byte[] MakeCrt5ProgrammingCommand(System.Enum command, byte[] parameter)
        {
            byte[] frame = (byte[])parameter.Clone();
            frame[0] = System.Convert.ToByte(command);
            return frame;
        }

        public static byte[] MakeCrt5ProgrammingCommand(System.Enum command)
        {
            return new byte[] { System.Convert.ToByte(command) };
        }
    }

    /// <summary>Sizes of the bootload transfer.</summary>
    public static class DataDrivenCommands
    {
        /// <summary>Longest answer read from the e-bike during a bootload.</summary>
        public const int MaxRespSizeRedCapable = 256;

        /// <summary>Block size of the last stage of a bootload.</summary>
        public const int EndOfProgAC_And500C = 128;
    }
}
