/*
 * The key under which the client files the records of a data class.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DataClassKeyAttribute : Attribute
    {
        public string Key { get; }

        public DataClassKeyAttribute(string key)
        {
            Key = key;
        }
    }
}
