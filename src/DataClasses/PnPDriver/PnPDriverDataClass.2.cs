/*
 * Holds one Plug and Play driver record that is serialized to JSON under short numeric keys and
 * carries the event type and time that produced it. Equality and hashing use the identifying
 * strings, with equality also using the event time. Ordering uses only the event time, so records
 * sort chronologically. The monitor in this program fills these records from device properties and
 * finds them again by ID when a later event for the same device arrives.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.PnPDriver
{
    [DataClassKey("7.19")]
    public class PnPDriverDataClass : DataClass, IDetectable, IComparable
    {
        public override string ClassVersion
        {
            get { return "3.0"; }
        }

        public override DateTime DateTime { get; set; }

        /// <summary>
        /// Not serialized; an alias of DeviceID used to match a later event to an earlier record.
        /// </summary>
        [JsonIgnore]
        public string ID { get { return DeviceID; } }

        [JsonProperty("2")]
        public string Detected { get; set; }

        [JsonProperty("3")]
        public string Description { get; set; }

        [JsonProperty("4")]
        public string DeviceID { get; set; }

        [JsonProperty("5")]
        public string ProviderName { get; set; }

        [JsonProperty("6")]
        public string Version { get; set; }

        [JsonProperty("7")]
        public string DeviceClass { get; set; }

        [JsonProperty("8")]
        public string HardwareID { get; set; }


        /// <summary>
        /// This is the only property with a custom converter; the monitor sets DateTime.MinValue
        /// when the device reports no driver date.
        /// </summary>
        [JsonProperty("9")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime DriverDate { get; set; }

        [JsonProperty("10")]
        public string DriverINF { get; set; }

        public override string ToString()
        {
            return string.Format("Detected = {0}; Description = {1}; DeviceID = {2}; ProviderName = {3}; Version = {4}; DeviceClass = {5}; HardwareID = {6}",
                Detected, Description, DeviceID, ProviderName, Version, DeviceClass, HardwareID);
        }

        /// <summary>
        /// DriverDate and DriverINF are left out, so two records that differ only there compare
        /// equal.
        /// </summary>
        protected bool Equals(PnPDriverDataClass other)
        {
            return string.Equals(Detected, other.Detected)
                    && DateTime.Equals(DateTime, other.DateTime)
                    && string.Equals(Description, other.Description)
                    && string.Equals(DeviceID, other.DeviceID)
                    && string.Equals(ProviderName, other.ProviderName)
                    && string.Equals(Version, other.Version)
                    && string.Equals(DeviceClass, other.DeviceClass)
                    && string.Equals(HardwareID, other.HardwareID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The types must match exactly, so a subclass instance never equals a base instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((PnPDriverDataClass)obj);
        }

        /// <summary>
        /// Uses the same strings as Equals except DateTime, so equal records always hash alike.
        /// Each step multiplies by 397 and XORs in the next field's hash, with null adding 0.
        /// </summary>
        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap on overflow instead of throwing.
            unchecked
            {
                int hashCode = Detected != null ? Detected.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DeviceID != null ? DeviceID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ProviderName != null ? ProviderName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Version != null ? Version.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^
                        (DeviceClass!= null ? DeviceClass.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (HardwareID != null ? HardwareID.GetHashCode() : 0);
                return hashCode;
            }
        }

        public int CompareTo(PnPDriverDataClass obj)
        {
            return DateTime.CompareTo(obj.DateTime);
        }

        public  int CompareTo(object obj)
        {
            // Anything not exactly this type returns -1, so it sorts before this record; the check
            // calls GetType on the argument, so a null argument is not handled.
            if (obj.GetType() != typeof(PnPDriverDataClass))
                return -1;
            else
                return this.CompareTo((PnPDriverDataClass)obj);
        }
    }
}
