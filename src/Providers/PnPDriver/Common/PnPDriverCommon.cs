/*
 * Collects signed Plug and Play driver records from WMI, stores them as JSON through the
 * PnPMonitorHelper file helper, and compares successive snapshots to report drivers that have
 * disappeared. SaveBaseLine() reads the stored baseline, runs a fresh Win32_PnPSignedDriver query
 * through GetDriverDataClass, saves a "missing" entry for each old driver whose ID is absent from
 * the new set, and then stores the new set as the baseline. When WMI leaves a driver's version or
 * description empty, the code fills them from the driver's INF file, trying each folder in the
 * registry DevicePath value. The static _hash and _baseline fields change only when a non-empty
 * baseline is saved, and IsSnapshotDirty compares that hash with the file's current hash.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.PnPDriver;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver.Common
{
    internal static class PnPDriverCommon
    {
        public static string Name = "PnPDriver";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PnPDriverCommon));
        /// <summary>
        /// All reads and writes of entries and baselines go through this one helper, which is keyed
        /// by Name.
        /// </summary>
        internal static PnPMonitorHelper _filehelper = new PnPMonitorHelper(Name);

        /// <summary>
        /// This is the hash of the baseline file, taken right after the last successful save in
        /// this process. It is null until then, and IsSnapshotDirty treats null as an empty string.
        /// </summary>
        private static string _hash;
        private static List<PnPDriverDataClass> _baseline = new List<PnPDriverDataClass>();
        /// <summary>
        /// This holds the list last saved in this process, not what GetBaseLine reads from storage.
        /// </summary>
        public static List<PnPDriverDataClass> BASELINE => _baseline ?? new List<PnPDriverDataClass>();

        private const string RegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion";

        public const string DescKey = "DEVPKEY_Device_DeviceDesc";
        public const string ProviderKey = "DEVPKEY_Device_DriverProvider";
        public const string VersionKey = "DEVPKEY_Device_DriverVersion";
        public const string ClassKey = "DEVPKEY_Device_Class";
        public const string HardwareIDKey = "DEVPKEY_Device_HardwareIds";
        public const string DriverDateKey = "DEVPKEY_Device_DriverDate";
        public const string InfNameKey = "DEVPKEY_Device_DriverInfPath";
       
        /// <summary>
        /// A new array is built on every access, so a caller that changes it does not affect other
        /// callers.
        /// </summary>
        public static string[] Properties => new string[] { DescKey, ProviderKey, VersionKey, ClassKey, HardwareIDKey, DriverDateKey, InfNameKey };

        public static bool IsSnapshotDirty
        {
            get
            {
                // A missing file hash and a missing saved hash both become empty strings, so with
                // no file and no save yet the snapshot reads as clean. After a save, any later
                // change to the file makes it dirty.
                var currentHash = _filehelper.GetFileHash() ?? string.Empty;
                return (_hash ?? string.Empty) != currentHash;
            }
        }

        public static List<PnPDriverDataClass> GetEvents(bool forCollection = true)
        {
            var events = new List<PnPDriverDataClass>();
            LOG.Info("Getting entries from files");
            // forCollection is passed straight to the helper.
            var entries = _filehelper.GetEntries(forCollection);
            foreach (var entry in entries ?? Enumerable.Empty<string>())
            {
                try
                {
                    // Each entry is deserialized on its own, so a malformed entry is logged and
                    // skipped without losing the others.
                    events.Add(JsonConvert.DeserializeObject<PnPDriverDataClass>(entry));
                }
                catch (Exception e)
                {
                    LOG.Info($"skipping entry. Cause - {e.Message}");
                }
            }
            LOG.Debug($"#{events.Count} found");
            return events;
        }
        public static List<PnPDriverDataClass> GetDriverDataClass(ProviderDataQuery wmi)
        {
            LOG.Info("Regular collection call");
            // DateTime.MinValue acts as a sentinel that makes each record take DateTime.Now when
            // it is built.
            return GetDriverDataClass(wmi, DateTime.MinValue);
        }
        private static List<PnPDriverDataClass> GetDriverDataClass(ProviderDataQuery wmi, DateTime datetime)
        {
            var results = new List<PnPDriverDataClass>();
            LOG.Info("trying collection ...");
            try
            {
                // An exception from the enumeration itself ends the loop, but the outer catch
                // still returns the records gathered so far.
                while (wmi.MoveNext())
                {

                    try
                    {
                        // Rows with no provider, or with the text "Null" in any letter case, are
                        // skipped before any record is built.
                        var provider = wmi.ReadNullableString("DriverProviderName");
                        if (string.IsNullOrEmpty(provider) || "Null".Equals(provider, StringComparison.InvariantCultureIgnoreCase))
                            continue;
                        var driver = new PnPDriverDataClass()
                        {
                            Detected = "detected",
                            Description = wmi.ReadString("Description"),
                            DeviceID = wmi.ReadString("DeviceID"),
                            ProviderName = provider,
                            Version = wmi.ReadString("DriverVersion"),
                            DeviceClass = wmi.ReadString("DeviceClass"),
                            HardwareID = wmi.ReadString("HardwareID"),
                            DriverDate = wmi.ReadManagementDateTime("DriverDate"),
                            DriverINF = wmi.ReadString("InfName"),
                            DateTime = datetime == DateTime.MinValue ? DateTime.Now : datetime
                        };
                        // The INF fallback runs only when WMI gave an empty version or
                        // description. Any failure inside it leaves those fields empty but still
                        // adds the record.
                        if (string.IsNullOrEmpty(driver.Version) || string.IsNullOrEmpty(driver.Description))
                        {
                            //Parse form Inf ( Version string/ Driver Description)
                            try
                            {
                                string strInfName = wmi.ReadString("InfName");
                                // This throws if the registry read fails. The catch at the end of
                                // this block handles it, so no INF lookup happens for this record.
                                var devicePath = ReadDevicePaths();
                                var path = "";
                                if (devicePath != null)
                                {
                                    foreach (var _path in devicePath)
                                    {
                                        // For example, the folder "C:\Windows\INF" and InfName
                                        // "oem12.inf" give "C:\Windows\INF\oem12.inf". If InfName
                                        // is itself rooted, Path.Combine returns it unchanged.
                                        path = Path.Combine(_path, strInfName);
                                        try
                                        {
                                            // If the file cannot be opened, the error is logged
                                            // and the loop tries the next folder.
                                            using (var infReader = new SetupINFReader(path))
                                            {
                                                if (string.IsNullOrEmpty(driver.Version))
                                                {
                                                    try
                                                    {
                                                        // A read failure here leaves Version empty, but the
                                                        // description lookup still runs.
                                                        driver.Version = infReader.GetStringValue("Version", "DriverVer", 2);
                                                    }
                                                    catch (Exception e)
                                                    { LOG.Error("Inf read failure for version " + e.Message); }
                                                }
                                                if (string.IsNullOrEmpty(driver.Description))
                                                {
                                                    // This call sits outside the inner try. If it
                                                    // throws, the catch for the open error handles it
                                                    // and the loop moves on to the next folder without
                                                    // filling the description.
                                                    string strDeviceDescKey = GetRegDevicePnpDsc(driver.DeviceID);
                                                    try
                                                    {

                                                        // The key taken from the registry DeviceDesc is
                                                        // looked up in the INF [strings] section.
                                                        driver.Description = infReader.GetStringValue("strings", strDeviceDescKey, 1);
                                                    }
                                                    catch (Exception e) { LOG.Error("Inf read failure for description " + e.Message); }
                                                }
                                                // The first folder whose INF opens ends the search,
                                                // even if neither value was found there.
                                                break;
                                            }
                                        }
                                        catch (Exception e1) { LOG.Error("Inf open error " + e1.Message); }
                                    }
                                }
                            }
                            catch (Exception e) { LOG.Error("Inf name Fetch error " + e.Message); }
                        }
                        // The record is added whether or not the fallback filled the missing
                        // fields.
                        results.Add(driver);
                    }
                    catch (Exception e)
                    {
                        // A failure on one row drops only that row, and the enumeration continues.
                        LOG.Warn("Could not parse PnP Driver", e);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Info("Generic exception collecting PnPDriver class : " + e.Message);
            }
            LOG.Info($"Collected classes [{results.Count}]");
            return results;
        }
        /// <summary>
        /// The registry view matches the OS bitness, so a 32-bit process on 64-bit Windows still
        /// reads the 64-bit hive. The DevicePath value is split on semicolons, so "A;B" gives ["A",
        /// "B"]. Errors are logged and rethrown to the caller.
        /// </summary>
        public static string[] ReadDevicePaths()
        {
            try
            {
                Microsoft.Win32.RegistryKey key = null;
                if (Environment.Is64BitOperatingSystem)
                {
                    key = Microsoft.Win32.RegistryKey
                        .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                        .OpenSubKey(RegistryKey);
                }
                else
                {
                    key = Microsoft.Win32.RegistryKey
                        .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32)
                        .OpenSubKey(RegistryKey);
                }

                if (key == null)
                {
                    throw new Exception("Failed to open regsitery SOFTWARE\\Microsoft\\Windows\\CurrentVersion");
                }

                string strDevicePaths = Commons.Utils.RegistryUtils.ReadValue<string>(key, "DevicePath");
                // The key is closed before splitting, so the returned folders do not depend on the
                // open handle.
                key.Close();
                return strDevicePaths.Split(';');
            }
            catch (Exception e)
            {
                LOG.Error(e.Message, e);
                throw e;
            }
        }
        public static string GetRegDevicePnpDsc(string DeviceId)
        {
            try
            {
                if (string.IsNullOrEmpty(DeviceId))
                {
                    throw new Exception("DeviceId can not be NULL or Empty");
                }
                // The DeviceID is used directly as a relative subkey path under Enum, so any
                // backslashes in it create nested key levels.
                var regPath = @"SYSTEM\CurrentControlSet\Enum\" + DeviceId;
                Microsoft.Win32.RegistryKey key = null;
                if (Environment.Is64BitOperatingSystem)
                {
                    key = Microsoft.Win32.RegistryKey
                        .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                        .OpenSubKey(regPath);
                }
                else
                {
                    key = Microsoft.Win32.RegistryKey
                        .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32)
                        .OpenSubKey(regPath);
                }

                if (key == null)
                {
                    throw new Exception("Failed to open regsitery " + regPath);
                }
                string strDeviceDsc = Commons.Utils.RegistryUtils.ReadValue<string>(key, "DeviceDesc");
                key.Close();
                return strDeviceDsc.Split(';')[0].Split(',')[1].Trim('%');
            }
            catch (Exception e)
            {
                LOG.Error(e.Message, e);
                throw e;
            }
        }
        private static ProviderDataQuery GetWmiQuery()
        {
            // A new query object is built on each call, because GetDriverDataClass consumes the
            // enumeration through MoveNext.
            return new ProviderDataQuery("SELECT * FROM Win32_PnPSignedDriver");
        }

        /// <summary>
        /// A null driver is ignored. A serialization failure leaves the string empty, so nothing is
        /// written, and save errors are logged instead of thrown.
        /// </summary>
        public static void SaveRTEntry(PnPDriverDataClass driver)
        {
            if (driver != null)
            {
                LOG.Debug("try serialize ...");
                try
                {
                    var o = string.Empty;
                    try
                    {
                        o = JsonConvert.SerializeObject(driver);
                    }
                    catch (Exception e)
                    {
                        LOG.Info(e.Message ?? "");
                    }
                    LOG.Debug($"Serailization success = {!string.IsNullOrEmpty(o)}");
                    if (!string.IsNullOrEmpty(o))
                        _filehelper.SaveEntry(o);
                }
                catch (Exception e)
                {
                    LOG.Info("Failed to save entry : " + e.Message);
                }
            }
        }
        public static void SaveBaseLine()
        {
            LOG.Debug("Getting old snapshot");
            // The old snapshot is read before the new one is collected, so the comparison uses the
            // baseline as stored before this run.
            var earlierBaseline = GetBaseLine();
            LOG.Debug("Getting current snapshot");
            var currentBaseLine = GetDriverDataClass(GetWmiQuery());
            LOG.Info($"stat : [new/old][{currentBaseLine.Count}/{earlierBaseline.Count}]");

            foreach (var old in (earlierBaseline ?? Enumerable.Empty<PnPDriverDataClass>()))
            {
                // Drivers are matched only by ID, with a linear search of the new list for each
                // old entry.
                if (currentBaseLine.Find(n => n.ID == old.ID) == null)
                {
                    // The old record is changed in place and saved as an event. It is left out of
                    // the new baseline, so it is reported only in this comparison.
                    old.DateTime = DateTime.Now;
                    old.Detected = "missing";
                    LOG.Info("Found [" + old.ID + "] missing on comparison");
                    SaveRTEntry(old);
                }
            }
            // The new collection replaces the baseline, which is also what the next run compares
            // against.
            SaveBaseLine(currentBaseLine);
        }
        public static void SaveBaseLine(List<PnPDriverDataClass> baseLine)
        {
            // An empty collection, such as after a failed WMI query, leaves the stored baseline,
            // hash and cache untouched. The next comparison then still uses the older baseline.
            if (baseLine != null && baseLine.Count > 0)
            {
                LOG.Info($"saving {baseLine.Count} baseline");

                _filehelper.SaveBaseLine(baseLine);
                // The hash is taken after the write, so IsSnapshotDirty stays false until the file
                // changes again.
                _hash = _filehelper.GetFileHash();
                _baseline = baseLine;

            }
            else LOG.Info("Nothing to save");

        }
        public static List<PnPDriverDataClass> GetBaseLine()
        {
            // This reads from storage on each call and does not use the _baseline cache.
            return _filehelper.GetBaseLine<PnPDriverDataClass>();
        }
    }
}
