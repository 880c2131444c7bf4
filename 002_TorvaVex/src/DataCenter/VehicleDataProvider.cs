using System.Collections.Generic;
using TorvaVex.Model;
using TorvaVex.Service;

namespace TorvaVex.DataCenter
{
    /// <summary>
    /// The one provider of the local vehicles; Vehicles reads them from the store on each call.
    /// </summary>
    public class VehicleDataProvider
    {
        private static VehicleDataProvider instance;

        public static VehicleDataProvider Instance()
        {
            if (instance == null)
                instance = new VehicleDataProvider();
            return instance;
        }

        public List<Vehicle> Vehicles
        {
            get { return VehicleProcess_DB.QueryDbVehicle(null); }
        }
    }
}
