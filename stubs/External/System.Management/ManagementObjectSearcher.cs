// Stand-in for Windows WMI (System.Management). Queries are answered from the WMI classes that the simulated
// platform hands in (the "Wmi" section of its platform file).
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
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

        /// <summary>
        /// Gets or sets the machine's WMI classes: the instances of a class by its name (null for an unknown class),
        /// each a set of named properties.
        /// </summary>
        public static Func<string, IEnumerable<Dictionary<string, object>>> Classes { get; set; }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Runs the query over the machine's WMI classes.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = Select.Match(query.QueryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + query.QueryString);
            }

            IEnumerable<Dictionary<string, object>> instances = Classes?.Invoke(match.Groups[1].Value)
                ?? throw new ManagementException("Invalid class: " + match.Groups[1].Value);
            return new ManagementObjectCollection(instances
                .Select(properties => new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase))
                .Where(properties => !match.Groups[2].Success || string.Equals(properties.GetValueOrDefault(match.Groups[2].Value)?.ToString(), match.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                .Select(properties => new ManagementObject(properties))
                .ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
