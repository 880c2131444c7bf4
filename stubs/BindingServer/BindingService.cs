// Stands in for the binding/position web service the program's binding tab and battery-status map
// post to (MainWindow.4). It keeps, in memory, which controller each battery is bound to and the
// battery's last position, and answers each API as its caller reads the reply:
//   GetBindBatteryAndControlSN_API   "ClientSide_API"                  -> [{"BatteryManageSN":..,"ControlSN":<int>}]
//   BindBatteryAndControlSN_API      "BatteryManageSN:b;ControlSN:c&"  -> 成功 / 空 (an SN missing) / 失败
//   UnBindBatteryByBatteryManageSN_API "BatteryManageSN:b&"            -> 成功 / 空 (not bound)
//   UnBindBatteryByControlSN_API     "ControlSN:000000123&"            -> 成功 / 空 (not bound) / 失败
//   UnBindAllBatteryAndControl_API   "UnBindAllBC"                     -> 成功 / 空 (nothing bound)
//   GetBatteryPostion_API            "GetPostion"                      -> {"GPS-Lng-Lat":"lng,lat","BStation-Lng-Lat":..,"Mcc","Mnc","LacTac","CellId":"a,b"}
// A controller SN is a number (the program parses it with Convert.ToInt32 and sends it as nine
// digits); a battery is bound to one controller at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace BindingServer
{
    public class BindingService
    {
        public const string Success = "成功", Empty = "空", Failure = "失败";

        private readonly object gate = new object();
        // Battery SN -> controller SN, in the order bound.
        private readonly List<KeyValuePair<string, int>> bindings = new List<KeyValuePair<string, int>>();

        /// <summary>GPS fix as "lng,lat"; "" when the battery has none.</summary>
        public string GpsLngLat = "";
        /// <summary>Base-station fix as "lng,lat" with its cell data; "" when there is none.</summary>
        public string StationLngLat = "", Mcc = "", Mnc = "", LacTac = "", CellId = "";

        /// <summary>The reply to a request for api (the last part of the URL path) with this body.</summary>
        public string Answer(string api, string body)
        {
            lock (gate)
            {
                switch (api)
                {
                    case "GetBindBatteryAndControlSN_API":
                        if (body != "ClientSide_API")
                            return Failure;
                        return JsonSerializer.Serialize(bindings.Select(b => new { BatteryManageSN = b.Key, ControlSN = b.Value }));
                    case "BindBatteryAndControlSN_API":
                        return Bind(Fields(body));
                    case "UnBindBatteryByBatteryManageSN_API":
                        return Remove(b => b.Key == Field(Fields(body), "BatteryManageSN"));
                    case "UnBindBatteryByControlSN_API":
                        int control;
                        if (!TryControlSN(Field(Fields(body), "ControlSN"), out control))
                            return Failure;
                        return Remove(b => b.Value == control);
                    case "UnBindAllBatteryAndControl_API":
                        if (body != "UnBindAllBC")
                            return Failure;
                        return Remove(b => true);
                    case "GetBatteryPostion_API":
                        if (body != "GetPostion")
                            return Failure;
                        return JsonSerializer.Serialize(new Dictionary<string, string>
                        {
                            { "GPS-Lng-Lat", GpsLngLat }, { "BStation-Lng-Lat", StationLngLat },
                            { "Mcc", Mcc }, { "Mnc", Mnc }, { "LacTac", LacTac }, { "CellId", CellId }
                        });
                    default:
                        return null;
                }
            }
        }

        private string Bind(Dictionary<string, string> fields)
        {
            string battery = Field(fields, "BatteryManageSN"), controlText = Field(fields, "ControlSN");
            if (battery == "" || controlText == "")
                return Empty;
            int control;
            if (!TryControlSN(controlText, out control) || bindings.Any(b => b.Key == battery))
                return Failure;
            bindings.Add(new KeyValuePair<string, int>(battery, control));
            return Success;
        }

        private string Remove(Predicate<KeyValuePair<string, int>> match)
        {
            return bindings.RemoveAll(match) == 0 ? Empty : Success;
        }

        /// <summary>"Name:value;Name:value&amp;" as sent by the program (not URL-encoded).</summary>
        private static Dictionary<string, string> Fields(string body)
        {
            var fields = new Dictionary<string, string>();
            foreach (string part in body.TrimEnd('&').Split(';'))
            {
                int colon = part.IndexOf(':');
                if (colon > 0)
                    fields[part.Substring(0, colon).Trim()] = part.Substring(colon + 1).Trim();
            }
            return fields;
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : "";
        }

        private static bool TryControlSN(string text, out int control)
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out control);
        }
    }
}
