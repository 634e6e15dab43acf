/*
 * Typed reads of registry values. A value that does not exist reads as the type's default.
 */
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class RegistryUtils
    {
        public static T ReadValue<T>(RegistryKey key, string name)
        {
            return (T)key.GetValue(name, default(T));
        }
    }
}
