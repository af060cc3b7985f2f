// Small working replacement of the OSIsoft AF SDK and of the PI servers behind it, in memory, for one process.
// The AF SDK and a PI server can't be had here: these are just the members that src/ calls. The servers'
// content is servers.txt in the program's folder, read once: one object a line, its full path and optionally
// " = " and a value; a value that is the full path of another line is read from and written to that line's
// object (an attribute backed by a PI point). A server whose lines hold '|' is an AF system, any other a data server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Time;

namespace OSIsoft.AF
{
    /// <summary>
    /// One object of the servers: the values written to it, or the object it takes its value from.
    /// </summary>
    internal class PIData
    {
        private static readonly Dictionary<string, PIData> Objects = new Dictionary<string, PIData>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, AFServer> Servers = new Dictionary<string, AFServer>(StringComparer.OrdinalIgnoreCase);

        internal string Path;
        internal PIData Source;
        private readonly List<AFValue> values = new List<AFValue>();

        static PIData()
        {
            foreach (string line in File.ReadAllLines(System.IO.Path.Combine(AppContext.BaseDirectory, "servers.txt")))
            {
                if (!line.StartsWith(@"\\"))
                {
                    continue;
                }
                string[] parts = line.Split(" = ", 2);
                PIData data = new PIData { Path = parts[0].Trim() };
                data.values.Add(new AFValue(parts.Length > 1 ? Parse(parts[1].Trim()) : null));
                Objects[data.Path] = data;
            }

            foreach (PIData data in Objects.Values)
            {
                string source = data.values[0].Value as string;
                if (source != null && Objects.ContainsKey(source))
                {
                    data.Source = Objects[source];
                }
            }

            foreach (IGrouping<string, string> server in Objects.Keys.GroupBy(ServerName, StringComparer.OrdinalIgnoreCase))
            {
                Servers[server.Key] = server.Any(path => path.Contains('|')) ? new PISystem(server.Key) : new PIServer(server.Key);
            }
        }

        private static object Parse(string text)
        {
            double number;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            return text;
        }

        internal static string ServerName(string path)
        {
            return path.Substring(2).Split('\\')[0];
        }

        internal static AFServer Server(string name)
        {
            AFServer server;
            Servers.TryGetValue(name ?? "", out server);
            return server;
        }

        internal static PIData Find(string path)
        {
            PIData data;
            Objects.TryGetValue(path, out data);
            return data;
        }

        /// <summary>
        /// The latest value by time; of values with the same time, the last written.
        /// </summary>
        internal AFValue Value()
        {
            return Source != null ? Source.Value() : values.OrderBy(value => value.Timestamp.UtcTime).Last();
        }

        internal void Add(AFValue value)
        {
            (Source ?? this).values.Add(value);
        }
    }

    /// <summary>
    /// A server known by name, shared by every caller in the process.
    /// </summary>
    public abstract class AFServer
    {
        protected AFServer(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public AFConnectionInfo ConnectionInfo { get; } = new AFConnectionInfo();

        public void Connect()
        {
            ConnectionInfo.IsConnected = true;
        }

        public void Disconnect()
        {
            ConnectionInfo.IsConnected = false;
        }
    }

    public class AFConnectionInfo
    {
        public bool IsConnected { get; internal set; }
    }

    public class PISystem : AFServer
    {
        internal PISystem(string name) : base(name)
        {
        }
    }

    public class PISystems
    {
        public PISystem this[string name]
        {
            get
            {
                return PIData.Server(name) as PISystem;
            }
        }
    }

    public static class AFObject
    {
        /// <summary>
        /// The AF attribute at a full path (\\system\database\element|attribute), any other object of the servers
        /// (such as an element) as it is, or null.
        /// </summary>
        public static object FindObject(string path)
        {
            PIData data = PIData.Find(path);
            return data != null && path.Contains('|') ? new AFAttribute(data) : data;
        }
    }
}

namespace OSIsoft.AF.Time
{
    public class AFTime
    {
        public AFTime(DateTime time)
        {
            UtcTime = time.ToUniversalTime();
        }

        public DateTime UtcTime { get; }
    }
}

namespace OSIsoft.AF.Asset
{
    public class AFValue
    {
        public AFValue(object value) : this(value, DateTime.UtcNow)
        {
        }

        public AFValue(object value, DateTime timestamp)
        {
            Value = value;
            Timestamp = new AFTime(timestamp);
        }

        public object Value { get; }
        public AFTime Timestamp { get; }

        public bool IsGood
        {
            get
            {
                return Value != null;
            }
        }
    }

    public class AFValues : List<AFValue>
    {
    }

    public class AFAttribute
    {
        private readonly PIData data;

        internal AFAttribute(PIData data)
        {
            this.data = data;
        }

        /// <summary>
        /// The PI point the attribute's value comes from, or null when it holds its own value.
        /// </summary>
        public PIPoint PIPoint
        {
            get
            {
                return data.Source == null ? null : new PIPoint(PIData.Server(PIData.ServerName(data.Source.Path)) as PIServer, data.Source);
            }
        }

        internal AFValue GetValue()
        {
            return data.Value();
        }

        public void SetValue(AFValue value)
        {
            data.Add(value);
        }
    }

    public class AFAttributeList : List<AFAttribute>
    {
        public AFValues GetValue()
        {
            AFValues values = new AFValues();
            values.AddRange(this.Select(attribute => attribute.GetValue()));
            return values;
        }
    }
}

namespace OSIsoft.AF.Data
{
    public enum AFUpdateOption
    {
        Insert
    }

    public class AFListResults<TObject, TResult>
    {
        public IList<TResult> Results { get; } = new List<TResult>();
        public IDictionary<TObject, Exception> Errors { get; } = new Dictionary<TObject, Exception>();

        public bool HasErrors
        {
            get
            {
                return Errors.Count > 0;
            }
        }

        public TResult this[int index]
        {
            get
            {
                return Results[index];
            }
        }
    }
}

namespace OSIsoft.AF.PI
{
    public class PIServer : AFServer
    {
        internal PIServer(string name) : base(name)
        {
        }
    }

    public class PIServers
    {
        public PIServer this[string name]
        {
            get
            {
                return PIData.Server(name) as PIServer;
            }
        }
    }

    public class PIPoint
    {
        private readonly PIServer server;
        private readonly PIData data;

        internal PIPoint(PIServer server, PIData data)
        {
            this.server = server;
            this.data = data;
        }

        public static PIPoint FindPIPoint(PIServer server, string name)
        {
            PIData data = PIData.Find(@"\\" + server.Name + @"\" + name);
            return data == null ? null : new PIPoint(server, data);
        }

        public static bool TryFindPIPoint(PIServer server, string name, out PIPoint point)
        {
            point = FindPIPoint(server, name);
            return point != null;
        }

        public void UpdateValue(AFValue value, AFUpdateOption option)
        {
            data.Add(value);
        }

        /// <summary>
        /// The current value, or an error when the point's server is not connected.
        /// </summary>
        internal void ReadInto(AFListResults<PIPoint, AFValue> results)
        {
            if (server.ConnectionInfo.IsConnected)
            {
                results.Results.Add(data.Value());
            }
            else
            {
                results.Errors[this] = new InvalidOperationException("Not connected to " + server.Name);
            }
        }
    }

    public class PIPointList : List<PIPoint>
    {
        public AFListResults<PIPoint, AFValue> CurrentValue()
        {
            AFListResults<PIPoint, AFValue> results = new AFListResults<PIPoint, AFValue>();
            foreach (PIPoint point in this)
            {
                point.ReadInto(results);
            }
            return results;
        }
    }
}
