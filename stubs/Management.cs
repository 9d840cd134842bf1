// Stand-in for Windows' WMI (System.Management), which does not run on Linux. It answers
// "SELECT * FROM <class> [WHERE <property> = '<value>']" at each Get() from the JSON file that the
// environment variable WMI_DATA_FILE names: an object from a WMI class name to an array of instances, each
// an object from property name to value. No file means no instances.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public sealed class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(@"^SELECT \* FROM (\w+)(?: WHERE (\w+) = '([^']*)')?$", RegexOptions.IgnoreCase);

        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public List<ManagementBaseObject> Get()
        {
            var query = QueryPattern.Match(_queryString);
            // This stub understands only this one query form and throws on any other; real WMI
            // accepts any WQL.
            if (!query.Success)
            {
                throw new ArgumentException($"Invalid query: {_queryString}");
            }

            var dataFile = Environment.GetEnvironmentVariable("WMI_DATA_FILE");
            if (string.IsNullOrEmpty(dataFile) || !File.Exists(dataFile))
            {
                return new List<ManagementBaseObject>();
            }

            var instances = JObject.Parse(File.ReadAllText(dataFile)).GetValue(query.Groups[1].Value, StringComparison.OrdinalIgnoreCase)?.Children<JObject>() ?? Enumerable.Empty<JObject>();
            return instances
                .Where(instance => !query.Groups[2].Success || string.Equals((string)instance.GetValue(query.Groups[2].Value, StringComparison.OrdinalIgnoreCase), query.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                .Select(instance => new ManagementBaseObject { Properties = instance.Properties().Select(property => new PropertyData { Name = property.Name, Value = property.Value.ToObject<object>() }).ToList() })
                .ToList();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        public List<PropertyData> Properties { get; set; }
    }

    public sealed class PropertyData
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
