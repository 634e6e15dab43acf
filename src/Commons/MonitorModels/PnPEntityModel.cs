/*
 * A plug-and-play device event: the Win32_PnPEntity object in Message, and EventType "detected" or
 * "removed"; or, with no Message, "timetriggered" to refresh the monitor's snapshot.
 */
using System;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels
{
    public class PnPEntityModel : MonitorModel
    {
        public ManagementBaseObject Message { get; set; }
        public string EventType { get; set; }
        public DateTime EventTime { get; set; }
    }
}
