/*
 * Assembly-level attribute naming an option source assembly, plus destination and data table
 * types, for generated options assignment.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class GenerateAnalyticsOptionsAssignmentAttribute : Attribute
    {
        public GenerateAnalyticsOptionsAssignmentAttribute(string optionSourceAssemblyName, Type destinationTableType, Type dataTableType) {}
    }
}
