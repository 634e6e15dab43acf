/*
 * Reads the settings file TaConfiguration.config beside the assembly: one key=value a line. The
 * file is read on each call, so a change takes effect at the next read.
 */
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    public class TaConfigurationFile
    {
        public static readonly string AssemblyFolder = Path.GetDirectoryName(typeof(TaConfigurationFile).Assembly.Location);
        public static TaConfigurationFile Instance { get; } = new TaConfigurationFile();
        private readonly string _path = Path.Combine(AssemblyFolder, "TaConfiguration.config");

        /// <summary>
        /// Returns null for a key the file does not hold.
        /// </summary>
        public string ReadString(string key)
        {
            foreach (var line in File.ReadAllLines(_path))
            {
                var pair = line.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                    return pair[1].Trim();
            }
            return null;
        }

        public bool ReadBool(string key) => bool.TryParse(ReadString(key), out var value) && value;
    }
}
