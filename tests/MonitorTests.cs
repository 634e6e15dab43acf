/*
 * The realtime monitoring of PnPDriverMonitor, with the baseline rules it rests on.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Example;
using IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class MonitorTests : PnPDriverTestBase
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own source and monitor
        /// after the base constructor has wiped the work folder.
        /// </summary>
        private readonly MonitorSource _source = new MonitorSource();
        private readonly PnPDriverMonitor _monitor = new PnPDriverMonitor();

        private void Publish(string eventType, string deviceId = null)
        {
            // A null deviceId gives a message with no WMI object, as timetriggered uses; otherwise
            // FindDevice looks the id up in the WMI data file. The fixed EventTime lets a test
            // check an entry's DateTime.
            _source.Publish(new PnPEntityModel { Message = deviceId == null ? null : Program.FindDevice(deviceId), EventType = eventType, EventTime = new DateTime(2026, 1, 2) });
        }

        [Fact]
        public void MonitorRecordsDetectedAndRemovedDevicesAndRefreshesTheBaselineAtCompletion()
        {
            // Drivers A and B make up the first snapshot; B and N exist as PnP entities only so
            // that the events can find them.
            WriteWmi(new object[] { Driver("A"), Driver("B") }, Entity("B"), Entity("N"));
            _monitor.Subscribe(_source);
            // Subscribing alone is expected to write the baseline from the signed drivers.
            Assert.Equal(new[] { "detected A", "detected B" }, Describe(ReadBaseLine()));

            Publish("detected", "N");
            Publish("removed", "B");
            _source.Complete();

            Assert.Equal(new[] { "detected N", "removed B" }, Describe(ReadEntries()));
            Assert.Equal(new DateTime(2026, 1, 2), ReadEntries()[0].DateTime);
            // After completion the expected baseline keeps A, drops the removed B and adds the
            // detected N.
            Assert.Equal(new[] { "detected A", "detected N" }, Describe(ReadBaseLine()));
        }

        [Fact]
        public void ADetectedDeviceWithoutADriverDateIsStillRecorded()
        {
            // N's driver date is null, so GetDeviceProperties finds the key with null data and
            // returns nothing for it.
            WriteWmi(new object[0], Entity("N", null));
            _monitor.Subscribe(_source);

            Publish("detected", "N");

            var entries = ReadEntries();
            Assert.Equal(new[] { "detected N" }, Describe(entries));
            Assert.Equal(DateTime.MinValue, entries[0].DriverDate);
        }

        [Fact]
        public void DriversGoneSinceTheLastBaselineAreStoredAsMissing()
        {
            WriteWmi(new object[] { Driver("A"), Driver("B") });
            // A separate monitor writes a baseline of A and B. The new WMI file then drops B
            // before the tested monitor subscribes.
            new PnPDriverMonitor().Subscribe(new MonitorSource());
            WriteWmi(new object[] { Driver("A") });

            _monitor.Subscribe(_source);

            Assert.Equal(new[] { "missing B" }, Describe(ReadEntries()));
            Assert.Equal(new[] { "detected A" }, Describe(ReadBaseLine()));
        }

        [Fact]
        public void TimeTriggeredRefreshesOnlyADirtySnapshotThatCancelDeleted()
        {
            WriteWmi(new object[] { Driver("A") }, Entity("N"));
            _monitor.Subscribe(_source);
            Publish("detected", "N");

            // The first timetriggered is expected to leave the baseline as it is, even though N
            // was detected.
            Publish("timetriggered");
            Assert.Equal(new[] { "detected A" }, Describe(ReadBaseLine()));

            _monitor.DeleteSnapshotOnTaskCancel();
            Assert.False(File.Exists(Path.Combine(MonitorFolder, "baseline.json")));

            // Only once cancel has deleted the baseline is the next timetriggered expected to
            // rebuild it, now with N as well.
            Publish("timetriggered");
            Assert.Equal(new[] { "detected A", "detected N" }, Describe(ReadBaseLine()));
        }

        [Fact]
        public void AMessageOfAnotherModelIsIgnored()
        {
            WriteWmi(new object[] { Driver("A") });
            _monitor.Subscribe(_source);

            // A bare MonitorModel is not a PnPEntityModel; the monitor is expected not even to
            // create the entries folder for it.
            _source.Publish(new MonitorModel());

            Assert.False(Directory.Exists(Path.Combine(MonitorFolder, "entries")));
        }
    }
}
