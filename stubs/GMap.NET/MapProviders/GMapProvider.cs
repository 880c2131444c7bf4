// Stand-in for GMap.NET's map providers: names the tile source; every provider uses the
// Web-Mercator projection of the control, and no tiles are loaded.
namespace GMap.NET.MapProviders
{
    public abstract class GMapProvider
    {
        public abstract string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class GoogleChinaMapProvider : GMapProvider
    {
        public static readonly GoogleChinaMapProvider Instance = new GoogleChinaMapProvider();

        private GoogleChinaMapProvider()
        {
        }

        public override string Name
        {
            get { return "GoogleChinaMap"; }
        }
    }
}
