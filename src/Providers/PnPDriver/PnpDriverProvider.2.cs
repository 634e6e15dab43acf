/*
 * Gathers Plug and Play signed driver records for the collector by combining a fresh WMI snapshot
 * with hot-plug events recorded earlier through PnPDriverCommon. CollectNewDataClasses builds the
 * query, loads the snapshot, reads the recorded events, saves the snapshot as the new baseline and
 * then passes both lists on for merging. If building the query fails, the run stops before any
 * data is read or saved, while a failure reading hot-plug events only drops those events.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.PnPDriver;
using IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver
{
    public class PnPDriverProvider : Commons.Provider
    {
        #region Private Members

        //register instance of logger
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PnPDriverProvider));
        /// <summary>
        /// Removes every occurrence of "Provider" from the type name, so PnPDriverProvider yields
        /// PnPDriver.
        /// </summary>
        internal static string ProviderName { get { return typeof(PnPDriverProvider).Name.Replace("Provider", string.Empty); } }

        #region Override Properties

        public override string Name
        {
            get { return PnPDriverCommon.Name; }
        }

        public override Type DataClassType
        {
            get { return typeof(PnPDriverDataClass); }
        }

        public override WindowsEventCodes DefaultErrorCode
        {
            get { return WindowsEventCodes.ErrorWhileGatheringPnPDriverInformation; }
        }

        #endregion

        #endregion
        /// <summary>
        /// returns query for data dump (including device removed event)
        /// </summary>
        /// <returns></returns>
        protected virtual ProviderDataQuery GetWmiQuery()
        {
            // Virtual so a derived provider can supply a different query; this one selects every
            // row of Win32_PnPSignedDriver.
            return new ProviderDataQuery("SELECT * FROM Win32_PnPSignedDriver");
        }

        ///<Summary>
        ///Gets the current data classes.
        ///This method collects all PNP Driver Information from the system.  
        ///</Summary>
        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            ProviderDataQuery query;
            try
            {
                // Only building the query is guarded here; if it fails, the error is logged,
                // written to the Windows event log as a warning, and collection ends.
                query = GetWmiQuery();
            }
            catch (Exception ex)
            {
                string message = "Error while fetching values from WMI: " + ex.Message;
                LOG.Warn(message, ex);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.WarningWhileGatheringPnPDriverInformation);
                return;
            }
            //load values in snapshot
            var classesFromBaseline = new List<PnPDriverDataClass>();
            LOG.Debug("Getting snapshot");
            // This call is not guarded, so an exception while reading the snapshot leaves
            // CollectNewDataClasses without saving or collecting anything.
            classesFromBaseline.AddRange(PnPDriverCommon.GetDriverDataClass(query));
            
            LOG.Debug(string.Format("Found [{0}] entreis from snapshot", classesFromBaseline.Count));

            //load values(realtime) from hot-plug(monitor)
            var classesFromRealtime = new List<PnPDriverDataClass>();

            try
            {
                // A read failure is logged and collection goes on with an empty hot-plug list.
                classesFromRealtime.AddRange(GetRealtimeDecoratedClasses());
            }
            catch (Exception ex)
            {
                LOG.Warn("hot-plug entries encountered " + ex.Message);
            }
            
            // The baseline saved next is built from the WMI snapshot alone; hot-plug entries reach
            // the collector only through the merge.
            LOG.Debug(string.Format("Found [{0}] hot-plug entries", classesFromRealtime.Count));
            //checkpoint - update the baseline file
            PnPDriverCommon.SaveBaseLine(classesFromBaseline);
            
            //update dataclasses to collector
            MergeAndCollectDataclasses(classesFromBaseline, classesFromRealtime, providerStateFile, dataClassCollector);


        }

        private List<PnPDriverDataClass> GetRealtimeDecoratedClasses()
        {
            LOG.Info("Gathering collected dataclass");
            // Returned as is because the monitor already filled each record's fields, event type
            // and time.
            List<PnPDriverDataClass> collectedEvents = PnPDriverCommon.GetEvents(true);
            LOG.Info(string.Format("{0} events were collected from files", collectedEvents.Count));

            //hot-plug events are already decorated in monitor model
            return collectedEvents;
        }
    }
}
