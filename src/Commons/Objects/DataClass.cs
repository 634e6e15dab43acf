/*
 * Base of the records handed to the client: a version of the record's layout and the time the
 * record stands for.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public abstract class DataClass
    {
        public abstract string ClassVersion { get; }
        public abstract DateTime DateTime { get; set; }
    }
}
