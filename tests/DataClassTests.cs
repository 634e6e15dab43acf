/*
 * The JSON form and the equality of PnPDriverDataClass, which the baseline, the entries and the
 * delta collection rest on.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.PnPDriver;
using Newtonsoft.Json;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class DataClassTests
    {
        [Fact]
        public void JsonKeepsTheDriverDateInTheClientFormatAndEqualityIgnoresTheEventTime()
        {
            // DriverDate holds whole seconds because the client format yyyy-MM-dd HH:mm:ss drops
            // anything finer, and a finer value would not survive the round trip.
            var record = new PnPDriverDataClass { Detected = "detected", DeviceID = "A", Version = "1.0", DriverDate = new DateTime(2020, 1, 2, 3, 4, 5), DateTime = DateTime.Now };

            var json = JsonConvert.SerializeObject(record);
            var copy = JsonConvert.DeserializeObject<PnPDriverDataClass>(json);
            // Moving only the copy's DateTime a day on checks that DateTime takes no part in
            // Equals or GetHashCode.
            copy.DateTime = DateTime.Now.AddDays(1);

            // The driver date is written under the JSON key "9" in the client's date format.
            Assert.Contains("\"9\":\"2020-01-02 03:04:05\"", json);
            Assert.True(record.Equals(copy));
            Assert.Equal(record.GetHashCode(), copy.GetHashCode());
            copy.DriverDate = copy.DriverDate.AddDays(1);
            Assert.False(record.Equals(copy));
            // Two records with every field unset must hash alike, so hashing must not fail on
            // unset fields.
            Assert.Equal(new PnPDriverDataClass().GetHashCode(), new PnPDriverDataClass().GetHashCode());
        }
    }
}
