/*
 * Collects the full inventory of signed plug-and-play drivers. It runs a WMI query over
 * Win32_PnPSignedDriver and reads the real-time records kept from monitor events. It then saves
 * the query result as the new baseline and passes both lists to the base class merge. A
 * configuration flag chooses between sending every record or only the changes. If building the
 * query fails, the run logs the error, writes a warning event and collects nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.PnPDriver;
using IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver.Common;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver
{
    public class PnPDriverProvider : Provider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PnPDriverProvider));
        /// <summary>
        /// Removing "Provider" from the type name gives "PnPDriver".
        /// </summary>
        internal static string ProviderName => typeof(PnPDriverProvider).Name.Replace("Provider", string.Empty);
        public override string Name => PnPDriverCommon.Name;
        public override Type DataClassType => typeof(PnPDriverDataClass);
        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.PnPDriverCollectedListError;
        /// <summary>
        /// The method is virtual, so a subclass can supply a different query.
        /// </summary>
        protected virtual ProviderDataQuery GetWmiQuery()
        {
            return new ProviderDataQuery("SELECT * FROM Win32_PnPSignedDriver");
        }
        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            ProviderDataQuery query;
            try
            {
                query = GetWmiQuery();
            }
            catch (Exception ex)
            {
                var message = $"Error while fetching values from WMI: {ex.Message}";
                LOG.Warn(message, ex);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.PnPDriverInitError);
                return;
            }

            var newDriverList = new List<PnPDriverDataClass>();

            LOG.Debug("Getting snapshot");
            newDriverList.AddRange(PnPDriverCommon.GetDriverDataClass(query));
            LOG.Debug($"Found [{newDriverList.Count}] entreis from snapshot");

            var realtimeList = new List<PnPDriverDataClass>();
            // A failure reading the stored real-time records is logged, and the run goes on with
            // the query results alone.
            try
            {
                realtimeList.AddRange(GetRealtimeDecoratedClasses());
            }
            catch (Exception ex)
            {
                LOG.Warn("hot-plug entries encountered " + ex.Message);
            }

            LOG.Debug($"Found [{realtimeList.Count}] hot-plug entries");

            PnPDriverCommon.SaveBaseLine(newDriverList);

            var collectDeltaOnly = TaConfigurationFile.Instance.ReadBool($"providers.{Name}.collectDeltaOnly");

            MergeAndCollectDataclasses<PnPDriverDataClass>(newDriverList, realtimeList, providerStateFile, dataClassCollector, collectDeltaOnly);
        }
        /// <summary>
        /// This methods gathers real-time entrnes collected in files but not sent
        /// </summary>
        /// <returns>List of <see cref="PnPDriverDataClass"/></returns>
        private List<PnPDriverDataClass> GetRealtimeDecoratedClasses()
        {
            LOG.Info("Gathering collected dataclass");
            // The records come from files written as monitor events arrived but not yet sent.
            var fromFiles = PnPDriverCommon.GetEvents(true);
            LOG.Info($"{fromFiles.Count} events were collected from files");
            return fromFiles;
        }
    }
}
