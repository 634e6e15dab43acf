/*
 * The inventory collection of PnPDriverProvider, with the INF fallback, delta collection and the
 * failed query that the collection rests on.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.Example;
using IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// Tests how PnPDriverProvider collects its inventory, using the base class's WriteWmi,
    /// WriteSettings, Collect and Describe helpers over the Work folder. Each test writes WMI and
    /// setting fixtures, runs one or more collections and checks the records that come back. The
    /// tests cover provider filtering, realtime entries, filling in missing values from INF files,
    /// delta versus full collection, and the warning event when the query fails.
    /// </summary>
    public class ProviderTests : PnPDriverTestBase
    {
        [Fact]
        public void CollectionHandsOverTheDriversWithProvidersAndTheRealtimeEntries()
        {
            // B's provider is null and C's is the string "NULL", and neither appears in the
            // expected records. E is given only as an entity, not as a driver.
            WriteWmi(new object[] { Driver("A"), Driver("B", provider: null), Driver("C", provider: "NULL"), Driver("D") }, Entity("E"));
            var source = new MonitorSource();
            new PnPDriverMonitor().Subscribe(source);
            // E is published as a realtime event before collection, and it comes back as the third
            // record, after the inventory drivers.
            source.Publish(new PnPEntityModel { Message = Program.FindDevice("E"), EventType = "detected" });

            var records = Collect();

            Assert.Equal(new[] { "detected A", "detected D", "detected E" }, Describe(records));
            Assert.Equal(new[] { "Device A", "1.0.0.1", "NET", "HW_A", "oem1.inf" },
                new[] { records[0].Description, records[0].Version, records[0].DeviceClass, records[0].HardwareID, records[0].DriverINF });
            Assert.Equal(new[] { "Contoso", "2.0.0.1", "USB", "HW_E", "oem2.inf" },
                new[] { records[2].ProviderName, records[2].Version, records[2].DeviceClass, records[2].HardwareID, records[2].DriverINF });
            // A second collection does not repeat E, so a realtime entry is handed over only once.
            Assert.DoesNotContain(Collect(), record => record.DeviceID == "E");
        }

        [Fact]
        public void MissingVersionAndDescriptionComeFromTheInfOnTheDevicePath()
        {
            var driver = Driver(@"PCI\VEN_1234&DEV_5678\1");
            // A null version and an empty description make the provider fall back to the INF file.
            driver["DriverVersion"] = null;
            driver["Description"] = "";
            driver["InfName"] = "oem5.inf";
            WriteWmi(new object[] { driver });
            var infFolder = Directory.CreateDirectory(Path.Combine(Work, "inf")).FullName;
            // The 140 extra characters must come back unchanged in the record.
            var description = "Sample device " + new string('x', 140);
            File.WriteAllText(Path.Combine(infFolder, "oem5.inf"),
                $"[Version]\nSignature=\"$Windows NT$\"\nDriverVer = 01/02/2020,3.4.5.6 ; version\n[Strings]\nSample.DeviceDesc = \"{description}\"\n");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion"))
                key.SetValue("DevicePath", Path.Combine(Work, "nowhere") + ";" + infFolder);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI\VEN_1234&DEV_5678\1"))
                key.SetValue("DeviceDesc", "@oem5.inf,%sample.devicedesc%;Sample");

            var record = Assert.Single(Collect());

            Assert.Equal("3.4.5.6", record.Version);
            Assert.Equal(description, record.Description);
        }

        [Fact]
        public void DeltaCollectionSendsOnlyTheChangesAndFullCollectionEveryRecord()
        {
            WriteSettings(true);
            WriteWmi(new object[] { Driver("A"), Driver("B") });
            Assert.Equal(new[] { "detected A", "detected B" }, Describe(Collect()));
            // A second collection with unchanged data returns nothing.
            Assert.Empty(Collect());

            WriteWmi(new object[] { Driver("A"), Driver("C") });
            // B is gone and is reported as "missing", listed after the new "detected C".
            Assert.Equal(new[] { "detected C", "missing B" }, Describe(Collect()));

            WriteSettings(false);
            Assert.Equal(new[] { "detected A", "detected C" }, Describe(Collect()));
        }

        [Fact]
        public void AQueryThatCannotBeBuiltWritesTheWarningEventAndCollectsNothing()
        {
            // An empty JSON object leaves nothing to build a query from.
            File.WriteAllText(Path.Combine(Work, "wmi.json"), "{}");

            Assert.Empty(Collect());

            // This takes the newest Application log entry, which assumes nothing else writes to
            // the log during the test.
            var entry = new EventLog("Application").Entries.Cast<EventLogEntry>().Last();
            Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
            Assert.Equal((long)WindowsEventCodes.PnPDriverInitError, entry.InstanceId);
            Assert.StartsWith("Error while fetching values from WMI", entry.Message);
            Assert.False(File.Exists(Path.Combine(Work, "state.json")));
        }
    }
}
