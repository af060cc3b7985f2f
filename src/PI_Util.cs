using System;
using System.Linq;

using OSIsoft.AF;
using OSIsoft.AF.PI;

namespace T.ProtocolDriver
{
    /// <summary>
    /// Station configuration and connections shared by both drivers. A station holds
    /// "IP;Port;ServerType;ServerName;AFDatabase"; ServerType 0 is an AF system, any other value a data server.
    /// </summary>
    public static class PI_Util
    {
        /// <summary>
        /// Missing fields read as empty text, a missing or non-numeric number as 0.
        /// </summary>
        public static void ParseConfiguration(string configuration, out string serverIP, out int port, out int serverType, out string serverName, out string afDatabase)
        {
            string[] fields = (configuration ?? "").Split(';');
            serverIP = Field(fields, 0);
            int.TryParse(Field(fields, 1), out port);
            int.TryParse(Field(fields, 2), out serverType);
            serverName = Field(fields, 3);
            afDatabase = Field(fields, 4);
        }

        private static string Field(string[] fields, int index)
        {
            return index < fields.Length ? fields[index] : "";
        }

        private static string ServerName(string configuration, out string afDatabase)
        {
            string serverIP;
            int port;
            int serverType;
            string serverName;
            ParseConfiguration(configuration, out serverIP, out port, out serverType, out serverName, out afDatabase);
            return serverName;
        }

        /// <summary>
        /// The data server named by the configuration, connected; null when no server has that name.
        /// </summary>
        public static PIServer ConnectWithPIServer(string configuration)
        {
            PIServer server = new PIServers()[ServerName(configuration, out _)];
            server?.Connect();
            return server;
        }

        /// <summary>
        /// The AF system named by the configuration, connected; null when no system has that name.
        /// </summary>
        public static PISystem ConnectWithPISystem(string configuration)
        {
            PISystem system = new PISystems()[ServerName(configuration, out _)];
            system?.Connect();
            return system;
        }

        /// <summary>
        /// The prefix that item addresses are appended to: \\system\database\ for an AF system,
        /// \\server\ for a data server.
        /// </summary>
        public static string GetServerNameAndDatabase(string configuration, object server)
        {
            string afDatabase;
            ServerName(configuration, out afDatabase);

            PISystem system = server as PISystem;
            if (system != null)
            {
                return @"\\" + system.Name + @"\" + afDatabase + @"\";
            }
            return @"\\" + (server as PIServer).Name + @"\";
        }

        /// <summary>
        /// An array becomes one text of its elements joined with ','; any other value is returned unchanged.
        /// </summary>
        public static object ConvertFromArray(object value)
        {
            Array array = value as Array;
            if (array == null)
            {
                return value;
            }
            return string.Join(",", array.Cast<object>());
        }
    }
}
