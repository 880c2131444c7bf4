/*
 * Holds a vehicle ID and a serial number for one test, starting at 0 and an empty string.
 */
using TorvaVex;
using NLog;
using System;
using System.Windows.Controls;

namespace TorvaVex
{
    class TestInfo
    {
        int vehiclesID;
        public TestInfo()
        {
            vehiclesID = 0;
            serialNumber = "";
		}

        public int VehiclesID
        {
            get { return vehiclesID; }
            set { vehiclesID = value; }
        }
        /// <summary>
        /// Only a positive ID counts; 0, the constructor's value, and negative IDs do not.
        /// </summary>
        public bool HasVehiclesID()
        {
            return (vehiclesID > 0);
        }

        private String serialNumber;

        public String SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }
    }
}
