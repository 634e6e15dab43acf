/*
 * Stand-in for System.Management (WMI), which Mono does not implement; only the members that the
 * plug-ins and their host call. Queries of the form "SELECT * FROM <class>" are answered from the
 * JSON file that the environment variable WMI_DATA names: an object of WMI class names, each a list
 * of instances whose properties are name/value pairs (a list becomes a string array). An instance
 * may hold "DeviceProperties", DEVPKEY_* key -> data, which GetDeviceProperties returns.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName)
        {
            if (!_properties.TryGetValue(propertyName, out var value))
                throw new ManagementException("Not found: " + propertyName);
            return value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly Dictionary<string, object> _deviceProperties;

        internal ManagementObject(Dictionary<string, object> properties, Dictionary<string, object> deviceProperties) : base(properties)
        {
            _deviceProperties = deviceProperties;
        }

        /// <summary>
        /// GetDeviceProperties(string[] devicePropertyKeys, out deviceProperties): args[1] receives
        /// a KeyName/Data object for each asked key that the device has.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetDeviceProperties")
                throw new ManagementException("Method not found: " + methodName);
            args[1] = ((string[])args[0]).Where(_deviceProperties.ContainsKey)
                .Select(key => new ManagementBaseObject(new Dictionary<string, object> { { "KeyName", key }, { "Data", _deviceProperties[key] } }))
                .ToArray();
            return 0u;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObjectSearcher
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var query = Regex.Match(_queryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
                throw new ManagementException("Invalid query");
            var data = JObject.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("WMI_DATA")));
            if (!(data.GetValue(query.Groups[1].Value, StringComparison.OrdinalIgnoreCase) is JArray instances))
                throw new ManagementException("Invalid class");
            return new ManagementObjectCollection(instances.Cast<JObject>()
                .Select(instance => new ManagementObject(ToProperties(instance, "DeviceProperties"), ToProperties(instance["DeviceProperties"] as JObject, null)))
                .ToList());
        }

        private static Dictionary<string, object> ToProperties(JObject values, string skip)
        {
            return (values?.Properties() ?? Enumerable.Empty<JProperty>())
                .Where(property => property.Name != skip)
                .ToDictionary(property => property.Name, property => property.Value is JArray list ? list.ToObject<string[]>() : ((JValue)property.Value).Value);
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Parses a CIM datetime, yyyyMMddHHmmss.ffffff followed by the signed UTC offset in
        /// minutes, into local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            var time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offsetMinutes = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(time.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
