using System;
using System.Xml;

namespace Config
{
    /// <summary>
    /// Settings of the host the program talks to, read once from SysConfig.xml beside the program.
    /// </summary>
    public static class GlobalConfig
    {
        public static HostConfig _HostConfig = new HostConfig();
    }

    public class HostConfig
    {
        public ServerPlatformConfigInfo _ServerPlatformConfigInfo = new ServerPlatformConfigInfo();
    }

    public class ServerPlatformConfigInfo
    {
        private string webServerIP;

        /// <summary>Address of the binding web service (tag WebServerIP).</summary>
        public string WebServerIP
        {
            get
            {
                if (webServerIP == null)
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(AppDomain.CurrentDomain.BaseDirectory + "SysConfig.xml");
                    webServerIP = xmlDoc.GetElementsByTagName("WebServerIP")[0].InnerText;
                }
                return webServerIP;
            }
        }
    }
}
