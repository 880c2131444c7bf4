/*
 * These tests insert two vehicles directly and then use VehicleProcess_DB to mark the one with
 * controller SN "000000005" as bound. Every vehicle the provider lists is then updated to unbound,
 * one by one, by its controller SN.
 */
using System.Data.Common;
using DBLib;
using TorvaVex.DataCenter;
using TorvaVex.Service;
using Xunit;
using static TorvaVex.StringNumerical;

namespace TorvaVex.Tests
{
    public class VehicleStoreTests
    {
        /// <summary>
        /// The local vehicles as the web binding (MainWindow.4) marks them: one bound by its
        /// controller SN in nine digits, then all unbound through the provider.
        /// </summary>
        [Fact]
        public void MarksVehiclesBoundAndUnboundByControllerSN()
        {
            using (new TestDatabase())
            {
                using (DbConnection connection = DbBasis.PrimaryDB.BaseDbConnection.GetNewConnection())
                {
                    connection.Open();
                    DbCommand command = connection.CreateCommand();
                    command.CommandText = "INSERT INTO VEHICLE (Control_SN, Battery_Bind_State) VALUES ('000000005', 1), ('000000006', 1)";
                    command.ExecuteNonQuery();
                }
                string bound = "`Battery_Bind_State`=" + SqlValue((int)CommonHelper.VehicleBindingState.Bind);
                string controlSN = 5.ToString("d9");
                Assert.Single(VehicleProcess_DB.QueryDbVehicle("Control_SN=" + SqlValue(controlSN)));
                // UpdateDbVehicle returns the number of changed rows: one here.
                Assert.Equal(1, VehicleProcess_DB.UpdateDbVehicle("`Control_SN`=" + SqlValue(controlSN), false, bound));
                Assert.Equal("000000005", Assert.Single(VehicleProcess_DB.QueryDbVehicle(bound)).ControlSn);

                foreach (var vehicle in VehicleDataProvider.Instance().Vehicles)
                    VehicleProcess_DB.UpdateDbVehicle("`Control_SN`=" + SqlValue(vehicle.ControlSn), false,
                        "`Battery_Bind_State`=" + SqlValue((int)CommonHelper.VehicleBindingState.DisBind));
                // After the loop, no row matches the bound condition.
                Assert.Empty(VehicleProcess_DB.QueryDbVehicle(bound));

                // A failing update is logged and changes nothing.
                Assert.Equal(0, VehicleProcess_DB.UpdateDbVehicle("`No_Such_Column`=1", false, bound));
            }
        }
    }
}
