/*
 * Constants shared by the client's plug-ins.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    public static class TouchpointAnalyticsClientConstants
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss";
    }
}
