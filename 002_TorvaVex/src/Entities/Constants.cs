/*
 * Supplies the choice lists for serial port settings: the port names found on this machine, and
 * fixed lists for baud rate, parity, data bits and stop bits. Each method builds a new list on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace TorvaVex.Entities
{
    public static class Constants
    {
        public static List<string> GetAvailableComPorts()
        {
            var ports = new SortedList<int, string>();
            string[] names = SerialPort.GetPortNames();

            foreach (var name in names)
            {
                int id;
                // Names are ordered by their number, not as text, so COM1, COM10, COM2 come back
                // as COM1, COM2, COM10; a name whose remainder is not an integer is skipped.
                if(!int.TryParse(name.Replace("COM", ""), out id))
                {
                    continue;
                }
                // A port name the system reports twice is listed once.
                ports[id] = name;
            }

            return ports.Values.ToList();
        }

        public static List<string> GetAvailableUARTBaudrates()
        {
            return new List<string>()
            {
                "300",
                "600",
                "1200",
                "2400",
                "4800",
                "9600",
                "19200",
                "38400",
                "57600",
                "115200"
            };
        }

        /// <summary>
        /// These texts match member names of System.IO.Ports.Parity; Mark and Space are not
        /// offered.
        /// </summary>
        public static List<string> GetAvailableParity()
        {
            return new List<string>()
            {
                "None",
                "Odd",
                "Even"
            };
        }

        public static List<string> GetAvailableDataBits()
        {
            return new List<string>()
            {
                "6", "7", "8"
            };
        }

        /// <summary>
        /// These texts match member names of System.IO.Ports.StopBits; None is not offered.
        /// </summary>
        public static List<string> GetAvailableStopBits()
        {
            return new List<string>()
            {
                "One",
                "OnePointFive",
                "Two"
            };
        }
    }
}
