namespace TorvaVex
{
    public partial class BootLoader
    {
        /// <summary>
        /// Start address of the code a riding-mode bootload downloads (MainWindow.8 sends it as
        /// three bytes, 04 00 00, the address standard mode sends by hand).
        /// </summary>
        public int DlCodeAddresStart = 0x040000;
    }
}
