using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.PnPDriver;
using IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver.Common;
using log4net;
using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Service.EventMonitor;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver
{
    /// <summary>
    /// Records devices detected while running in _captured and writes them, together with the
    /// baseline, back to the snapshot file.
    /// </summary>
    public class PnPDriverMonitor : Subscriber<PnPEntityModel>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PnPDriverMonitor));

        private List<PnPDriverDataClass> _captured;

        /// <summary>
        /// name of monitor used to filter events for this monitor
        /// </summary>
        public override string Name
        {
            get { return PnPDriverCommon.Name; }
        }

        /// <summary>
        /// get a list of devices detected from wmi (this is a snapshot up to latest monitor start)
        /// dump these as the 'baseline' in snapshot file
        /// </summary>
        public override void AfterSubscribe()
        {
            try
            {
                // The baseline is saved before _captured is created. If saving fails, _captured
                // stays null and the error is rethrown carrying only its message.
                PnPDriverCommon.SaveBaseLine();
                _captured = new List<PnPDriverDataClass>();
            }
            catch (Exception ex)
            {
                string reason = "error getting base line " + ex.Message;
                LOG.Warn(reason);
                throw new Exception(reason);
            }
        }

        /// <summary>
        /// process message received from pnp monitor
        /// </summary>
        /// <param name="msg"></param>
        public override void ProcessMessage(PnPEntityModel msg)
        {
            //msg.Message will be null in the event of system going into standby or lock
            //this is a trigger for a snapshot file update

            if (msg.Message != null)
            {
                //Get Driver data class from message object
                PnPDriverDataClass match = GetDriverDataClass(msg);

                LOG.Info(string.Format("Got driver [{0}]", null != match));

                //update single entry realtime file. 
                //since each entry for realtime dataclass will be a set of one event with type 'insert' or 'remove'
                PnPDriverCommon.SaveRTEntry(match);
            }
            else if ("timetriggered" == msg.EventType)
            {
                // Only writes when the snapshot is dirty.
                UpdateSnapshot();
            }
            else
            {
                LOG.Info("Unabale to procees received message");
            }
        }

        public override void OnCompleted()
        {
            // Forces a final write so captured detections are kept even when the snapshot is not
            // dirty. This runs before the base completion.
            UpdateSnapshot(true);
            base.OnCompleted();
        }

        private void UpdateSnapshot(bool forced = false)
        {
            try
            {
                var isDirty = PnPDriverCommon.IsSnapshotDirty;
                LOG.Info(string.Format("refreshing file {0}", isDirty));
                //update snapshot file if its been some time since the last update was done
                //snapshot update trigger is mostly used for  when display is locked or in time trigering mode
                if (forced || isDirty)
                {
                    // Baseline records come first, then captures. Captures are cleared only after
                    // a successful save, so a failed save keeps them for the next attempt.
                    List<PnPDriverDataClass> drivers = new List<PnPDriverDataClass>();
                    drivers.AddRange(PnPDriverCommon.BASELINE);
                    drivers.AddRange(_captured);
                    //dump known devices to baseline file
                    PnPDriverCommon.SaveBaseLine(drivers);
                    _captured.Clear();
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Exception [" + ex.Message + "] updating snapshot");
            }
        }


        /// <summary>
        /// decorate enitity
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public PnPDriverDataClass GetDriverDataClass(PnPEntityModel model)
        {
            string deviceId = model.Message.GetPropertyValue("DeviceId").ToString();
            LOG.Debug("[" + Name + "] case " + model.EventType + " for " + deviceId);
            PnPDriverDataClass driver = null;
            if (!string.IsNullOrEmpty(deviceId))
            {
                // A detection builds a new record from the event's properties. Any other event
                // type reuses a recorded one, which is taken out of its pool.
                if (model.EventType == "detected")
                {
                    driver = GetDriverFromProperties(model.Message, deviceId);
                }
                else
                {
                    driver = GetDriverFromPool(deviceId);
                }

                if (driver != null)
                {
                    // For pooled records this stamps the event time and type onto the object
                    // removed from the pool.
                    driver.DateTime = model.EventTime;
                    driver.Detected = model.EventType;
                    //add to csv to keep track of the detected devices
                    if (model.EventType == "detected")
                    {
                        // Only detections are pooled, so a later removal of the same device is
                        // found here first.
                        _captured.Add(driver);
                    }
                }
                else
                {
                    LOG.Info("Not Found [" + deviceId + "] case " + model.EventType);
                }
            }

            LOG.Debug(string.Format("Returning Success={0}", driver != null));
            return driver;
        }


        /// <summary>
        /// get driver object from file or baseline based on given device id
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        private PnPDriverDataClass GetDriverFromPool(string deviceId)
        {
            // Takes the most recent capture for the device. Removing it keeps the removed device
            // out of the next snapshot write.
            PnPDriverDataClass driver = _captured.FindLast(captured => captured.ID == deviceId);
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
                    // Removing from BASELINE drops the device from the next merged snapshot.
                    PnPDriverCommon.BASELINE.Remove(driver);
                }
            }
            LOG.Info(string.Format("Found success [{0}]", driver != null));
            return driver;
        }

        /// <summary>
        /// decorate Driver IDentification Data from driver if prop exist
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        private PnPDriverDataClass GetDriverFromProperties(ManagementBaseObject entity, string deviceId)
        {
            // Keeps only the properties the entity actually has. If none are present, no record is
            // built.
            var properties = new Dictionary<string, object>();
            foreach (var key in PnPDriverCommon.Properties)
            {
                var pair = PnPMonitorHelper.GetDeviceProperties(entity, key);
                if (null != pair && pair.Count > 0)
                {
                    properties.Add(key, pair[key]);
                }
            }

            LOG.Info("Getting properties ...");
            if (properties != null && properties.Count > 0)
            {
                PnPDriverDataClass driver = new PnPDriverDataClass();
                driver.Description = GetPropertyOrDefault(properties, "DEVPKEY_Device_DeviceDesc");
                driver.DeviceID = deviceId;
                driver.ProviderName = GetPropertyOrDefault(properties, "DEVPKEY_Device_DriverProvider");
                driver.Version = GetPropertyOrDefault(properties, "DEVPKEY_Device_DriverVersion");
                driver.DeviceClass = GetPropertyOrDefault(properties, "DEVPKEY_Device_Class");
                // Missing values come back as an empty string, so ToUpper never sees null here.
                driver.HardwareID = GetPropertyOrDefault(properties, "DEVPKEY_Device_HardwareIds").ToUpper();
                string driverDate = GetPropertyOrDefault(properties, "DEVPKEY_Device_DriverDate");
                driver.DriverDate = string.IsNullOrEmpty(driverDate) ? DateTime.MinValue : ManagementDateTimeConverter.ToDateTime(driverDate);
                driver.DriverINF = GetPropertyOrDefault(properties, "DEVPKEY_Device_DriverInfPath");
                LOG.Debug("Succeess");
                return driver;
            }
            else
            {
                LOG.Info("Failure");
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string for a missing key and for any key the switch does not list.
        /// </summary>
        private string GetPropertyOrDefault(Dictionary<string, object> properties, string key)
        {
            string value = string.Empty;
            if (properties.ContainsKey(key))
            {
                var raw = properties[key];
                switch (key)
                {
                    case "DEVPKEY_Device_DeviceDesc":
                    case "DEVPKEY_Device_DriverProvider":
                    case "DEVPKEY_Device_DriverVersion":
                    case "DEVPKEY_Device_DriverInfPath":
                    case "DEVPKEY_Device_DriverDate":
                        value = raw.ToString() ?? string.Empty;
                        break;
                    case "DEVPKEY_Device_Class":
                        // Device classes are upper-cased so they compare without regard to case.
                        value = raw.ToString()?.ToUpper() ?? string.Empty;
                        break;
                    case "DEVPKEY_Device_HardwareIds":
                        value = PnPMonitorHelper.GetDeviceHardwareId(raw);
                        break;
                }
            }
            LOG.Debug("got [" + key + "," + value + "]");
            return value;
        }
    }
}
