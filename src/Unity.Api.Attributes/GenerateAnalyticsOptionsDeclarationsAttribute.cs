/*
 * Assembly-level attribute naming an option source assembly and a destination table type for
 * generated option declarations.
 */
using System;

namespace Unity.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class GenerateAnalyticsOptionsDeclarationsAttribute : Attribute
    {
        public GenerateAnalyticsOptionsDeclarationsAttribute(string optionSourceAssemblyName, Type destinationTableType) {}
    }
}
