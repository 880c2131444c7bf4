using System;
using System.Collections.Generic;
using System.Data.Common;
using DBLib;
using TorvaVex;
using static DBLib.DataSets.BaseTables;

namespace Firmware
{
    /// <summary>
    /// Reads the programmer and firmware files that AddBootloaderToDB stores in PROGFILES.
    /// </summary>
    public class Firmware
    {
        /// <summary>
        /// All files of one type, oldest first, unzipped. Empty when there are none or the
        /// database cannot be read.
        /// </summary>
        public static List<FirmwareData> GetFirmwareData(FirmwareType type)
        {
            List<FirmwareData> list = new List<FirmwareData>();
            try
            {
                BaseDbConnection baseDbConnection = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection connection = baseDbConnection.GetNewConnection())
                {
                    DbDataAdapter adapter = baseDbConnection.GetDataAdapter("SELECT * FROM PROGFILES WHERE FIRMWARETYPE = @FIRMWARETYPE ORDER BY MAPID", connection);
                    DbParameter parameter = adapter.SelectCommand.CreateParameter();
                    parameter.ParameterName = "FIRMWARETYPE";
                    parameter.Value = Enum.GetName(typeof(FirmwareType), type);
                    adapter.SelectCommand.Parameters.Add(parameter);
                    PROGFILESDataTable table = new PROGFILESDataTable();
                    adapter.Fill(table);
                    foreach (PROGFILESRow row in table.Rows)
                    {
                        list.Add(new FirmwareData
                        {
                            ProgFileName = row.PROGFILENAME,
                            FirmwareVersion = row.FIRMWAREVERSION,
                            HardwareVersion = row.HARDWAREVERSION,
                            ProgrammerFileAsbyteArray = ZipUnzip.GetBytesFromZipedBytes(row.BINTEXT)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
            }
            return list;
        }

        /// <summary>
        /// The newest file of the type whose name holds hardwareKey as a whole "_"-separated part
        /// (SR20 takes "SR20_V12_V3", not "SR20-shimano_V5_V2"; "" takes the newest of the type);
        /// null when there is none.
        /// </summary>
        public static FirmwareData GetFirmwareData(FirmwareType type, string hardwareKey)
        {
            return GetFirmwareData(type).FindLast(f => hardwareKey == "" || Array.IndexOf(f.ProgFileName.Split('_'), hardwareKey) >= 0);
        }
    }

    /// <summary>
    /// One PROGFILES row: the file name, the versions taken from it and the file's bytes.
    /// </summary>
    public class FirmwareData
    {
        public string ProgFileName { get; set; }
        public byte[] ProgrammerFileAsbyteArray { get; set; }
        /// <summary>
        /// E.g. "V12"; LoginWindow drops the first character and parses the rest as a byte.
        /// </summary>
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
    }
}
