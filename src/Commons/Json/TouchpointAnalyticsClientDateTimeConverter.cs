/*
 * Writes and reads a DateTime in the client's date format.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Converters;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public class TouchpointAnalyticsClientDateTimeConverter : IsoDateTimeConverter
    {
        public TouchpointAnalyticsClientDateTimeConverter()
        {
            DateTimeFormat = TouchpointAnalyticsClientConstants.DateFormat;
        }
    }
}
