/*
 * Base of the messages that the client's monitors receive.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels
{
    public class MonitorModel
    {
    }
}
