using System.Windows.Controls;

namespace TorvaVex
{
    /// <summary>
    /// The map tab's tool bar: shows the base station a battery was located by.
    /// </summary>
    public class PhysicWorldToolBar : UserControl
    {
        private readonly TextBlock stationInfo = new TextBlock();

        public PhysicWorldToolBar()
        {
            Content = stationInfo;
        }

        public void SetFancyStationInfo(double mcc, double mnc, double lacTac, double cellId, double cellId1, double lng, double lat)
        {
            stationInfo.Text = string.Format("MCC {0} MNC {1} LAC/TAC {2} Cell {3},{4} ({5:0.######}, {6:0.######})", mcc, mnc, lacTac, cellId, cellId1, lng, lat);
        }
    }
}
