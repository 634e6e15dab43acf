/*
 * Shared set-up of the tests: each test gets a fresh folder for the WMI data file, the monitor's
 * files, the event log and INF files, and the settings beside the assembly. The registry is kept
 * in a folder of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.PnPDriver;
using IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// Parallel runs are disabled for the assembly because every test shares the fixed temp
    /// folders, the process environment variables and the settings file beside the assembly.
    /// </summary>
    public abstract class PnPDriverTestBase
    {
        /// <summary>
        /// Root keeps the registry across tests. Work is deleted and recreated for each test.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "pnpdriver-tests");
        protected static readonly string Work = Path.Combine(Root, "run");
        /// <summary>
        /// This is where the tests expect a monitor named PnPDriver to keep its baseline.json and
        /// entries folder, under the monitor.dataFolder that WriteSettings sets.
        /// </summary>
        protected static readonly string MonitorFolder = Path.Combine(Work, "data", "PnPDriver");

        /// <summary>
        /// Runs once, before any test. MONO_REGISTRY_PATH and MONO_EVENTLOG_TYPE point Mono's
        /// registry and event log at folders under Root and Work. WMI_DATA names the file that
        /// ManagementObjectSearcher reads.
        /// </summary>
        static PnPDriverTestBase()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Work, "eventlog"));
            Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(Work, "wmi.json"));
        }

        protected PnPDriverTestBase()
        {
            // Removing Work clears the previous test's WMI file, monitor files, state file and
            // event log.
            if (Directory.Exists(Work))
                Directory.Delete(Work, true);
            Directory.CreateDirectory(Work);
            // Every test starts with full collection; a test that wants delta collection calls
            // WriteSettings(true).
            WriteSettings(false);
        }

        /// <summary>
        /// TaConfigurationFile reads the file on each call, so a rewrite takes effect at the next
        /// read. The bool is written as True or False, which ReadBool's bool.TryParse accepts.
        /// </summary>
        protected static void WriteSettings(bool collectDeltaOnly)
        {
            File.WriteAllText(Path.Combine(TaConfigurationFile.AssemblyFolder, "TaConfiguration.config"),
                $"monitor.dataFolder={Path.Combine(Work, "data")}\nproviders.PnPDriver.collectDeltaOnly={collectDeltaOnly}\n");
        }

        protected static void WriteWmi(object[] drivers, params object[] entities)
        {
            // Produces an object with one list per WMI class, the shape that
            // ManagementObjectSearcher.Get looks up by class name.
            File.WriteAllText(Path.Combine(Work, "wmi.json"), JsonConvert.SerializeObject(new { Win32_PnPSignedDriver = drivers, Win32_PnPEntity = entities }));
        }

        /// <summary>
        /// DriverDate is a CIM datetime, 2020-01-02 03:04:05 at offset +000, which
        /// ManagementDateTimeConverter returns as that UTC moment converted to local time.
        /// </summary>
        protected static Dictionary<string, object> Driver(string deviceId, string provider = "Contoso")
        {
            return new Dictionary<string, object>
            {
                ["DeviceID"] = deviceId, ["Description"] = "Device " + deviceId, ["DriverProviderName"] = provider,
                ["DriverVersion"] = "1.0.0.1", ["DeviceClass"] = "NET", ["HardwareID"] = "HW_" + deviceId,
                ["DriverDate"] = "20200102030405.000000+000", ["InfName"] = "oem1.inf"
            };
        }

        /// <summary>
        /// The searcher keeps DeviceProperties apart as the data behind GetDeviceProperties.
        /// HardwareIds turns into a string array, so GetDeviceHardwareId gives hw_N for N, or
        /// hw_N;hw when all ids are asked for.
        /// </summary>
        protected static object Entity(string deviceId, string driverDate = "20210102030405.000000+000")
        {
            return new
            {
                DeviceID = deviceId,
                DeviceProperties = new Dictionary<string, object>
                {
                    ["DEVPKEY_Device_DeviceDesc"] = "Device " + deviceId, ["DEVPKEY_Device_DriverProvider"] = "Contoso",
                    ["DEVPKEY_Device_DriverVersion"] = "2.0.0.1", ["DEVPKEY_Device_Class"] = "Usb",
                    ["DEVPKEY_Device_HardwareIds"] = new[] { "hw_" + deviceId, "hw" }, ["DEVPKEY_Device_DriverDate"] = driverDate,
                    ["DEVPKEY_Device_DriverInfPath"] = "oem2.inf"
                }
            };
        }

        /// <summary>
        /// state.json lives in Work, so it lasts only for the current test; within that test a
        /// second Collect sees the snapshot that the first one wrote.
        /// </summary>
        protected static List<PnPDriverDataClass> Collect()
        {
            var collector = new ListCollector();
            new PnPDriverProvider().CollectNewDataClasses(new ProviderStateFile(Path.Combine(Work, "state.json")), collector);
            return collector.Records;
        }

        protected static List<PnPDriverDataClass> ReadBaseLine()
        {
            return new ProviderStateFile(Path.Combine(MonitorFolder, "baseline.json")).Read<PnPDriverDataClass>();
        }

        protected static List<PnPDriverDataClass> ReadEntries()
        {
            // Ordinal order of the file names follows the zero-padded UTC ticks that SaveEntry
            // puts first in each name, so entries come out oldest first.
            return Directory.GetFiles(Path.Combine(MonitorFolder, "entries")).OrderBy(file => file, StringComparer.Ordinal)
                .Select(file => JsonConvert.DeserializeObject<PnPDriverDataClass>(File.ReadAllText(file))).ToList();
        }

        protected static string[] Describe(IEnumerable<PnPDriverDataClass> records)
        {
            // Each record reads as its Detected value and its device id, such as "detected A".
            return records.Select(record => record.Detected + " " + record.DeviceID).ToArray();
        }

        private class ListCollector : IDataClassCollector
        {
            public readonly List<PnPDriverDataClass> Records = new List<PnPDriverDataClass>();
            /// <summary>
            /// The cast throws if the provider collects any other data class.
            /// </summary>
            public void Collect(DataClass dataClass) => Records.Add((PnPDriverDataClass)dataClass);
        }
    }
}
