/*
 * Declares a field-level analytics marker that takes a documentation string and, optionally, an
 * AnalyticsDataType of Direct or ListCount.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class AnalyticsAttribute : Attribute
    {
        public AnalyticsAttribute(string documentation) {}
        public AnalyticsAttribute(string documentation, AnalyticsDataType analyticsDataType) {}
    }

    public enum AnalyticsDataType
    {
        Direct,
        ListCount
    }
}
