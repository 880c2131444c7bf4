using System;
using System.Xml;

namespace DBLib
{
    /// <summary>
    /// Reads the settings of one database from SysConfig.xml next to the executable.
    /// </summary>
    public class DatabaseConnection
    {
        /// <summary>
        /// The access object of the database the program works with.
        /// </summary>
        public static VehiclesDBAccess MainDBAccess;

        public DbConnectionInfo ConnectionInfo;

        /// <summary>
        /// Takes the i-th element named name (e.g. "MainDataBase") with its DbType, UrlOrPath,
        /// DatabaseName, User and Password.
        /// </summary>
        public DatabaseConnection(int i, string name)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(AppDomain.CurrentDomain.BaseDirectory + "SysConfig.xml");
            XmlNode node = xmlDoc.GetElementsByTagName(name)[i];
            ConnectionInfo = new DbConnectionInfo
            {
                DbType = (BatteryDbTypes)Enum.Parse(typeof(BatteryDbTypes), node["DbType"].InnerText),
                UrlOrPath = node["UrlOrPath"].InnerText,
                DatabaseName = node["DatabaseName"].InnerText,
                User = node["User"].InnerText,
                Password = node["Password"].InnerText
            };
        }
    }
}
