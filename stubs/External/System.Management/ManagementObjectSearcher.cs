// Stand-in for Windows WMI (System.Management). Queries are answered from the "Wmi" section of the simulated
// platform file: the file that BRAVAREX_PLATFORM names, or arrowlake-s.json beside the program.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Text.RegularExpressions;

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);

        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Runs the query over the platform file's WMI classes.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = Select.Match(query.QueryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + query.QueryString);
            }

            using JsonDocument platform = JsonDocument.Parse(File.ReadAllText(PlatformFile.Path));
            if (!platform.RootElement.TryGetProperty("Wmi", out JsonElement wmi) || !wmi.TryGetProperty(match.Groups[1].Value, out JsonElement instances))
            {
                throw new ManagementException("Invalid class: " + match.Groups[1].Value);
            }

            var objects = new List<ManagementObject>();
            foreach (JsonElement instance in instances.EnumerateArray())
            {
                var properties = instance.EnumerateObject().ToDictionary(p => p.Name, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase);
                if (!match.Groups[2].Success || string.Equals(properties.GetValueOrDefault(match.Groups[2].Value)?.ToString(), match.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                {
                    objects.Add(new ManagementObject(properties));
                }
            }

            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }

        private static object ToValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Number:
                    return value.TryGetUInt32(out uint number) ? (object)number : value.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Null:
                    return null;
                default:
                    return value.GetString();
            }
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Where the simulated platform file is.
    /// </summary>
    public static class PlatformFile
    {
        public static string Path => Environment.GetEnvironmentVariable("BRAVAREX_PLATFORM") is string path && path.Length > 0
            ? path
            : System.IO.Path.Combine(AppContext.BaseDirectory, "arrowlake-s.json");
    }
}
