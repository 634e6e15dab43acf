/*
 * Keeps a monitor's files in a folder of its own, named after the monitor, under the folder that
 * the setting monitor.dataFolder names, else beside the assembly: the baseline (a JSON list) and
 * the realtime entries, one file each, until a collection takes them. Also reads device
 * properties of a Win32_PnPEntity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public class PnPMonitorHelper
    {
        private readonly string _folder;
        private string BaseLinePath => Path.Combine(_folder, "baseline.json");
        private string EntriesFolder => Directory.CreateDirectory(Path.Combine(_folder, "entries")).FullName;

        public PnPMonitorHelper(string name)
        {
            var root = TaConfigurationFile.Instance.ReadString("monitor.dataFolder");
            _folder = Path.Combine(string.IsNullOrEmpty(root) ? TaConfigurationFile.AssemblyFolder : root, name);
        }

        public void SaveBaseLine<T>(List<T> baseLine)
        {
            Directory.CreateDirectory(_folder);
            new ProviderStateFile(BaseLinePath).Write(baseLine);
        }

        public List<T> GetBaseLine<T>() => new ProviderStateFile(BaseLinePath).Read<T>();

        public void DeleteBaseLine() => File.Delete(BaseLinePath);

        /// <summary>
        /// The hash of the baseline file, or null when there is none.
        /// </summary>
        public string GetFileHash()
        {
            if (!File.Exists(BaseLinePath))
                return null;
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(BaseLinePath)));
        }

        public void SaveEntry(string entry)
        {
            File.WriteAllText(Path.Combine(EntriesFolder, $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}.json"), entry);
        }

        /// <summary>
        /// The stored entries, oldest first. For a collection they are removed as they are read, so
        /// the next collection does not send them again.
        /// </summary>
        public List<string> GetEntries(bool forCollection)
        {
            var entries = new List<string>();
            foreach (var file in Directory.GetFiles(EntriesFolder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                entries.Add(File.ReadAllText(file));
                if (forCollection)
                    File.Delete(file);
            }
            return entries;
        }

        /// <summary>
        /// Calls Win32_PnPEntity.GetDeviceProperties for one key; empty when the device has no such
        /// property.
        /// </summary>
        public static Dictionary<string, object> GetDeviceProperties(ManagementBaseObject entity, string key)
        {
            var args = new object[] { new[] { key }, null };
            ((ManagementObject)entity).InvokeMethod("GetDeviceProperties", args);
            var properties = new Dictionary<string, object>();
            foreach (var property in (ManagementBaseObject[])args[1] ?? new ManagementBaseObject[0])
            {
                if (key.Equals(property["KeyName"]) && property["Data"] != null)
                    properties[key] = property["Data"];
            }
            return properties;
        }

        /// <summary>
        /// The first hardware id, or with all every id joined by ';'.
        /// </summary>
        public static string GetDeviceHardwareId(object hardwareIds, bool all)
        {
            var ids = hardwareIds as string[] ?? new string[0];
            return all ? string.Join(";", ids) : ids.FirstOrDefault() ?? string.Empty;
        }
    }
}
