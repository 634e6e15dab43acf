/*
 * Runs a WMI query when it is built, so a query that cannot run throws here, and then reads the
 * properties of one result at a time.
 */
using System;
using System.Collections;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class ProviderDataQuery
    {
        private readonly IEnumerator _results;

        public ProviderDataQuery(string wql)
        {
            _results = new ManagementObjectSearcher(wql).Get().GetEnumerator();
        }

        public bool MoveNext() => _results.MoveNext();

        private object Read(string name) => ((ManagementBaseObject)_results.Current).GetPropertyValue(name);

        /// <summary>
        /// A null value reads as an empty string.
        /// </summary>
        public string ReadString(string name) => Convert.ToString(Read(name));

        public string ReadNullableString(string name) => Read(name)?.ToString();

        /// <summary>
        /// Converts a CIM datetime; a null or empty value reads as DateTime.MinValue.
        /// </summary>
        public DateTime ReadManagementDateTime(string name)
        {
            var value = ReadNullableString(name);
            return string.IsNullOrEmpty(value) ? DateTime.MinValue : ManagementDateTimeConverter.ToDateTime(value);
        }
    }
}
