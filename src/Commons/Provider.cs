/*
 * Base class of the inventory providers. A provider gathers its records and hands them to the
 * collector through MergeAndCollectDataclasses, which also keeps the state file of the last run so
 * that only the changes can be sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public abstract class Provider
    {
        public abstract string Name { get; }
        public abstract Type DataClassType { get; }
        public abstract WindowsEventCodes DefaultErrorCode { get; }
        public abstract void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector);

        /// <summary>
        /// Without collectDeltaOnly every snapshot and realtime record is collected. With it, the
        /// realtime records, the snapshot records the state file does not hold, and the records of
        /// the state file gone from the snapshot, marked "missing", are collected. The snapshot then
        /// becomes the new state.
        /// </summary>
        protected void MergeAndCollectDataclasses<T>(List<T> snapshot, List<T> realtime, ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector, bool collectDeltaOnly) where T : DataClass
        {
            var collected = snapshot.Concat(realtime);
            if (collectDeltaOnly)
            {
                var lastState = providerStateFile.Read<T>();
                var missing = lastState.Where(old => !snapshot.Contains(old)).ToList();
                foreach (var old in missing.OfType<IDetectable>())
                    old.Detected = "missing";
                collected = realtime.Concat(snapshot.Where(current => !lastState.Contains(current))).Concat(missing);
            }
            foreach (var dataClass in collected)
                dataClassCollector.Collect(dataClass);

            providerStateFile.Write(snapshot);
        }
    }
}
