// Stands in for the host of the binding/position web service: an HttpListener on
// http://<WebServerIP>:8080/, WebServerIP read from the SysConfig.xml the program reads (copied
// beside this server), passing each request to BindingService until the process is stopped.
// Options set the battery's position: --gps LNG,LAT and --station LNG,LAT,MCC,MNC,LACTAC,CELL1,CELL2.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace BindingServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var service = new BindingService();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string[] values = args[i + 1].Split(',');
                if (args[i] == "--gps")
                    service.GpsLngLat = args[i + 1];
                else if (args[i] == "--station" && values.Length == 7)
                {
                    service.StationLngLat = values[0] + "," + values[1];
                    service.Mcc = values[2];
                    service.Mnc = values[3];
                    service.LacTac = values[4];
                    service.CellId = values[5] + "," + values[6];
                }
                else
                    throw new ArgumentException("unknown option " + args[i]);
            }

            var config = new XmlDocument();
            config.Load(Path.Combine(AppContext.BaseDirectory, "SysConfig.xml"));
            string prefix = "http://" + config.GetElementsByTagName("WebServerIP")[0].InnerText + ":8080/";

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("BindingServer listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string api = context.Request.Url.Segments.Last().Trim('/');
                string reply = service.Answer(api, body);
                Console.WriteLine(api + " " + body + " -> " + (reply ?? "404"));
                if (reply == null)
                    context.Response.StatusCode = 404;
                byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
