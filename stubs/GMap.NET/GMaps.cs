// Stand-in for GMap.NET's GMaps manager and AccessMode: the process-wide tile access mode.
// No tiles are fetched here, so the mode is only kept for whoever reads it.
namespace GMap.NET
{
    public enum AccessMode
    {
        ServerAndCache,
        CacheOnly,
    }

    public class GMaps
    {
        public static readonly GMaps Instance = new GMaps();

        public AccessMode Mode { get; set; } = AccessMode.ServerAndCache;
    }
}
