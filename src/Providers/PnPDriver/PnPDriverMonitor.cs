/*
 * Turns device add and remove events from the monitor into driver records and passes each one to
 * PnPDriverCommon.SaveRTEntry. AfterSubscribe saves a baseline and creates the list of records
 * detected during this run, so it must run before any message arrives. A removal looks the device
 * up first in that list, then in the baseline, and takes it out of whichever holds it. Timed
 * events and completion write the baseline together with the detected records as the new baseline,
 * then empty the list.
 */
using System;
using System.Collections.Generic;
using System.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.PnPDriver;
using IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver.Common;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver
{
    public sealed class PnPDriverMonitor : Subscriber
    {
        /// <summary>
        /// Holds the records detected since the last baseline save. It stays null until
        /// AfterSubscribe runs, and the other methods depend on it.
        /// </summary>
        private List<PnPDriverDataClass> _captured;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PnPDriverMonitor));
        public override string Name => PnPDriverCommon.Name;
        public override Type DataClassType => typeof(PnPDriverDataClass);
        public override Type MonitorModel => typeof(PnPEntityModel);
        public override void AfterSubscribe()
        {
            try
            {
                PnPDriverCommon.SaveBaseLine();
                _captured = new List<PnPDriverDataClass>();
            }
            catch (Exception ex)
            {
                // The failure is logged and rethrown with only the original message, so the
                // original exception is not attached to the new one.
                var msg = "error getting base line " + ex.Message;
                LOG.Warn(msg);
                throw new Exception(msg);
            }
        }
        public override void ProcessMessage(MonitorModel monitorMessage)
        {
            // Anything that is not a PnPEntityModel, null included, is logged and ignored.
            if (!(monitorMessage is PnPEntityModel model))
            {
                LOG.Debug("[" + monitorMessage?.GetType()?.Name + "] is not type of [" + typeof(PnPEntityModel).Name + "]. Skip ProcessMessage...!!");
                return;
            }

            // A non-null Message carries the device object and marks an add or remove event. A
            // null Message with event type "timetriggered" asks for a baseline refresh instead.
            if (model.Message != null)
            {
                PnPDriverDataClass dataClass = GetDriverDataClass(model);
                LOG.Info($"Got driver [{dataClass != null}]");
                PnPDriverCommon.SaveRTEntry(dataClass);
            }
            else if ("timetriggered" == model.EventType)
            {
                UpdateSnapshot();
            }
            else
            {
                LOG.Info("Unabale to procees received message");
            }
        }
        public override void OnCompleted()
        {
            UpdateSnapshot(true);
            base.OnCompleted();
        }
        private void UpdateSnapshot(bool forced = false)
        {
            try
            {
                bool snapshotDirty = PnPDriverCommon.IsSnapshotDirty;
                LOG.Info($"refreshing file {snapshotDirty}");
                // forced comes from OnCompleted, so the final refresh writes even when the
                // snapshot is not marked dirty.
                if (forced || snapshotDirty)
                {
                    // For example, a baseline of 40 records and 2 devices detected this run are
                    // saved as a 42-record baseline. The list is cleared only after the save
                    // succeeds, so a failed save keeps the records for the next attempt.
                    var newBaseline = new List<PnPDriverDataClass>();
                    newBaseline.AddRange(PnPDriverCommon.BASELINE);
                    newBaseline.AddRange(_captured);
                    PnPDriverCommon.SaveBaseLine(newBaseline);

                    _captured.Clear();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed refresh does not stop message
                // processing.
                LOG.Warn("Exception [" + ex.Message + "] updating snapshot");
            }
        }
        public PnPDriverDataClass GetDriverDataClass(PnPEntityModel model)
        {
            var deviceId = model.Message.GetPropertyValue("DeviceId").ToString();
            LOG.Debug("[" + Name + "] case " + model.EventType + " for " + deviceId);
            PnPDriverDataClass dataClass = null;
            // An empty device id yields null, and nothing is recorded.
            if (!string.IsNullOrEmpty(deviceId))
            {
                if (model.EventType == "detected")
                {
                    dataClass = this.GetDriverFromProperties(model.Message, deviceId);
                }
                else
                {
                    dataClass = this.GetDriverFromPool(deviceId);
                }

                // The record is stamped with the event's time and type. Only detected records
                // enter _captured, so a removed device is not kept for the next baseline.
                if (dataClass != null)
                {
                    dataClass.DateTime = model.EventTime;
                    dataClass.Detected = model.EventType;

                    if (model.EventType == "detected")
                        _captured.Add(dataClass);
                }
                else
                {
                    LOG.Info("Not Found [" + deviceId + "] case " + model.EventType);
                }
            }
            LOG.Debug($"Returning Success={dataClass != null}");
            return dataClass;
        }
        private PnPDriverDataClass GetDriverFromPool(string deviceId)
        {
            // FindLast picks the most recent entry when a device was detected more than once this
            // run.
            var driver = _captured.FindLast(captured => captured.ID == deviceId);

            if (driver != null)
            {
                _captured.Remove(driver);
                LOG.Debug("Found in csv");
            }
            else
            {
                driver = PnPDriverCommon.BASELINE.Find(bl => bl.ID == deviceId);
                if (driver != null)
                {
                    LOG.Debug("Found from snapshot");
                    PnPDriverCommon.BASELINE.Remove(driver);
                }
            }
            LOG.Info($"Found success [{driver != null}]");
            return driver;
        }
        private PnPDriverDataClass GetDriverFromProperties(ManagementBaseObject entity, string deviceId)
        {
            var propsDict = new Dictionary<string, object>();

            foreach (string p in PnPDriverCommon.Properties)
            {
                var tmpDict = PnPMonitorHelper.GetDeviceProperties(entity, p);
                if (tmpDict != null && tmpDict.Count > 0)
                {
                    propsDict.Add(p, tmpDict[p]);
                }
            }

            LOG.Info("Getting properties ...");

            if (propsDict.Count > 0)
            {
                var driverDate = this.GetPropertyOrDefault(propsDict, PnPDriverCommon.DriverDateKey);
                var driver = new PnPDriverDataClass()
                {
                    Description = this.GetPropertyOrDefault(propsDict, PnPDriverCommon.DescKey),
                    DeviceID = deviceId,
                    ProviderName = this.GetPropertyOrDefault(propsDict, PnPDriverCommon.ProviderKey),
                    Version = this.GetPropertyOrDefault(propsDict, PnPDriverCommon.VersionKey),
                    DeviceClass = this.GetPropertyOrDefault(propsDict, PnPDriverCommon.ClassKey),
                    HardwareID = this.GetPropertyOrDefault(propsDict, PnPDriverCommon.HardwareIDKey).ToUpper(),
                    DriverDate = string.IsNullOrEmpty(driverDate) ? DateTime.MinValue : ManagementDateTimeConverter.ToDateTime(driverDate),
                    DriverINF = this.GetPropertyOrDefault(propsDict, PnPDriverCommon.InfNameKey)
                };

                LOG.Debug("Succeess");
                return driver;
            }

            LOG.Info("Failure");
            return null;
        }
        /// <summary>
        /// A missing key returns an empty string. A key outside the listed names also returns an
        /// empty string, because no case sets result.
        /// </summary>
        private string GetPropertyOrDefault(Dictionary<string, object> properties, string key)
        {
            string result = string.Empty;
            if (properties.ContainsKey(key))
            {
                object v = properties[key];

                switch (key)
                {
                    case PnPDriverCommon.DescKey:
                    case PnPDriverCommon.ProviderKey:
                    case PnPDriverCommon.VersionKey:
                    case PnPDriverCommon.InfNameKey:
                    case PnPDriverCommon.DriverDateKey:
                        result = v.ToString() ?? string.Empty;
                        break;
                    // The device class is upper-cased; the other text properties are passed
                    // through unchanged.
                    case PnPDriverCommon.ClassKey:
                        result = v.ToString()?.ToUpper() ?? string.Empty;
                        break;
                    case PnPDriverCommon.HardwareIDKey:
                        // Hardware ids go through PnPMonitorHelper.GetDeviceHardwareId with false
                        // and are not converted with ToString.
                        result = PnPMonitorHelper.GetDeviceHardwareId(v, false);
                        break;
                }
            }
            LOG.Debug("got [" + key + "," + result + "]");
            return result;
        }
        public override void DeleteSnapshotOnTaskCancel()
        {
            // When the task is cancelled, the stored baseline file is deleted.
            PnPDriverCommon._filehelper.DeleteBaseLine();
        }
    }
}
