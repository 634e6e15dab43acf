/*
 * Event ids that the plug-ins write to the Windows event log.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public enum WindowsEventCodes
    {
        PnPDriverCollectedListError,
        PnPDriverInitError
    }
}
