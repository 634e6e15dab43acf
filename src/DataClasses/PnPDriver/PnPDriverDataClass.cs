/*
 * Defines the record for one plug-and-play driver, written to JSON under numeric property names.
 * Equals compares the nine driver fields and GetHashCode hashes seven of them. CompareTo orders
 * records by the record's DateTime alone. DateTime is not part of equality, so two readings of the
 * same driver taken at different times still compare equal.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.PnPDriver
{
    [DataClassKey("7.19")]
    public class PnPDriverDataClass : DataClass, IDetectable, IComparable
    {
        public override string ClassVersion => "3.0";
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// ID is the same value as DeviceID and is left out of the JSON; the monitor matches
        /// removed devices to stored records by this value.
        /// </summary>
        [JsonIgnore]
        public string ID => DeviceID;

        [JsonProperty(PropertyName = "2")]
        public string Detected { get; set; }

        [JsonProperty(PropertyName = "3")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "4")]
        public string DeviceID { get; set; }

        [JsonProperty(PropertyName = "5")]
        public string ProviderName { get; set; }

        [JsonProperty(PropertyName = "6")]
        public string Version { get; set; }

        [JsonProperty(PropertyName = "7")]
        public string DeviceClass { get; set; }

        [JsonProperty(PropertyName = "8")]
        public string HardwareID { get; set; }

        /// <summary>
        /// DriverDate is written through the project's own date converter instead of Newtonsoft's
        /// default date handling.
        /// </summary>
        [JsonProperty(PropertyName = "9")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime DriverDate { get; set; }

        [JsonProperty(PropertyName = "10")]
        public string DriverINF { get; set; }

        public override string ToString()
        {
            return $"Detected = {Detected}; Description = {Description}; DeviceID = {DeviceID}; ProviderName = {ProviderName}; Version = {Version}; DeviceClass = {DeviceClass}; HardwareID = {HardwareID}";
        }

        /// <summary>
        /// DriverDate is compared after both sides are formatted with the shared date format, so
        /// only what that format keeps counts. The event time in DateTime is ignored on purpose, so
        /// a driver detected twice yields equal records.
        /// </summary>
        protected bool Equals(PnPDriverDataClass other)
        {
            return string.Equals(Detected, other.Detected) && string.Equals(Description, other.Description) && string.Equals(DeviceID, other.DeviceID) && string.Equals(ProviderName, other.ProviderName) && string.Equals(Version, other.Version) && string.Equals(DeviceClass, other.DeviceClass) && string.Equals(HardwareID, other.HardwareID) && string.Equals(DriverDate.ToString(TouchpointAnalyticsClientConstants.DateFormat), other.DriverDate.ToString(TouchpointAnalyticsClientConstants.DateFormat)) && string.Equals(DriverINF, other.DriverINF);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // This is an exact runtime type check, so an instance of a subclass never equals a
            // plain PnPDriverDataClass, even with identical fields.
            if (obj.GetType() != GetType())
                return false;

            return Equals((PnPDriverDataClass)obj);
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running hash by 397 and XORs in the next field's hash, and
            // unchecked lets the product wrap instead of throwing. A null field adds 0. DriverDate
            // and DriverINF are left out, which still agrees with Equals because equal records
            // share the seven hashed fields.
            unchecked
            {
                var hashCode = Detected != null ? Detected.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DeviceID != null ? DeviceID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ProviderName != null ? ProviderName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Version != null ? Version.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DeviceClass != null ? DeviceClass.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (HardwareID != null ? HardwareID.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// The order follows the event time only, so CompareTo can return 0 for two records that
        /// Equals reports as different.
        /// </summary>
        public int CompareTo(PnPDriverDataClass obj)
        {
            return DateTime.CompareTo(obj.DateTime);
        }

        public int CompareTo(object obj)
        {
            // Any object of another type, a subclass included, is reported as sorting before this
            // record.
            if (obj.GetType() != typeof(PnPDriverDataClass)) return -1;

            return CompareTo((PnPDriverDataClass)obj);
        }
    }
}
