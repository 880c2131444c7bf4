// Stand-in for GMap.NET's map providers: every provider uses the Web-Mercator projection of the
// control, and no tiles are loaded.
namespace GMap.NET.MapProviders
{
    public abstract class GMapProvider
    {
    }

    public class GoogleChinaMapProvider : GMapProvider
    {
        public static readonly GoogleChinaMapProvider Instance = new GoogleChinaMapProvider();

        private GoogleChinaMapProvider()
        {
        }
    }
}
