/*
 * The records of a provider's last run, kept as a JSON list in a file the caller names. A file
 * that does not exist reads as an empty list.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class ProviderStateFile
    {
        private readonly string _path;

        public ProviderStateFile(string path)
        {
            _path = path;
        }

        public List<T> Read<T>()
        {
            return File.Exists(_path) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(_path)) : new List<T>();
        }

        public void Write<T>(List<T> records)
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(records));
        }
    }
}
